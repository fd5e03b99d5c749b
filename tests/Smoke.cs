using Xunit;
public class Smoke { [Fact] public void One() { Assert.Equal(2, 1 + 1); } }
