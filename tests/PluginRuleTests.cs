/*
 * The rules the plug-in's jobs rest on: the EC read-modify-write on both access routes, the usage
 * counters' day windows and reply, the AI charging period's condition and the threshold's parse.
 */
using System;
using API_Dynamic;
using MSIWMIACPI2;
using NamedPipeClientLib;
using Xunit;

namespace Tests
{
    public class PluginRuleTests
    {
        public PluginRuleTests()
        {
            TestRegistry.Reset();
        }

        [Theory]
        [InlineData("2")]
        [InlineData("1")]
        public void ChargeModeWriteKeepsBit7OnBothAccessRoutes(string sWmiMajorVersion)
        {
            // The WMIACPI_MAJOR_VERSION value selects which EC access route is used, and the
            // theory runs both "2" and "1".
            Environment.SetEnvironmentVariable("WMIACPI_MAJOR_VERSION", sWmiMajorVersion);
            try
            {
                // Both routes are seeded with bit 7 set and 100 in the low bits, so whichever
                // route the monitor reads starts from the same byte.
                new WmiAcpiLib2().InvokeWmiMethod(WmiAcpiLib2.Methods.Set_Data, 0xD7, new byte[] { 0x80 + 100 });
                NativeNamedPipeClient.WriteMemory(0xFC0008EF, 0x80 + 100);
                PerformanceMonitor monitor = new PerformanceMonitor();

                Assert.True(monitor.WriteECBatteryMode(BatteryMode.BestForBattery));
                // The expected 0x80 + 60 means bit 7 is kept and only the mode value, 60 (3C),
                // replaces the rest.
                Assert.Equal(0x80u + 60, monitor.ReadECBatteryMemory());
            }
            finally
            {
                // The variable is cleared even on failure so that it does not change the route for
                // later tests.
                Environment.SetEnvironmentVariable("WMIACPI_MAJOR_VERSION", null);
            }
        }

        [Theory]
        [InlineData(0, 0x01, "5", 0)]
        [InlineData(40, 0x01, "0", 0)]
        [InlineData(30, 0x00, "5", 1)]
        public void UsageCounterIsSentOnlyOnALaterDayWithin30DaysAndClearedOnlyOnReply01(int iDaysAgo, byte bReply, string sCountAfter, int iSent)
        {
            TestRegistry.Write(TestRegistry.BatteryKey, "StatisticalDate", DateTime.Today.AddDays(-iDaysAgo).ToString("yyyy/MM/dd"));
            TestRegistry.Write(TestRegistry.BatteryKey, "StatisticalCount", "5");
            using (StatisticsService service = new StatisticsService(bReply))
            {
                PluginHost host = new PluginHost();
                host.Start();
                host.WaitUntilStored();
                host.Finish();
                Assert.Equal(iSent, service.Received.Count);
            }
            Assert.Equal(sCountAfter, TestRegistry.Read(TestRegistry.BatteryKey, "StatisticalCount"));
            // Past 30 days the window restarts today.
            string sDateAfter = DateTime.Today.AddDays(iDaysAgo > 30 ? 0 : -iDaysAgo).ToString("yyyy/MM/dd");
            Assert.Equal(sDateAfter, TestRegistry.Read(TestRegistry.BatteryKey, "StatisticalDate"));
        }

        [Theory]
        [InlineData(3, 10, true)]
        [InlineData(0, 20, true)]
        [InlineData(3, 20, false)]
        public void NoToastBeforeThePeriodEndsOutsideAIModeOrWithoutDCv2(int iBatteryMode, int iDaysAgo, bool bDcv2Running)
        {
            // Each case changes one argument of the "show_toast" case (3, 20, true): fewer days,
            // mode 0 or no DCv2.
            Assert.Equal("waiting", PluginHost.ToastAfterAIPeriod(iBatteryMode, iDaysAgo, bDcv2Running));
        }

        [Fact]
        public void ThresholdThatIsNoNumberCountsAsZero()
        {
            // A value that is not a number counts as zero, so no notifier call happens and the
            // value is left as "yes" rather than reset to "0".
            TestRegistry.Write(TestRegistry.NBKey, "AIChargerEnabledLongerThanThreshhold", "yes");
            PluginHost host = new PluginHost();
            host.Start();
            host.WaitForTimerPass();
            host.Finish();

            Assert.Empty(host.NotifierCalls());
            Assert.Equal("yes", TestRegistry.Read(TestRegistry.NBKey, "AIChargerEnabledLongerThanThreshhold"));
        }
    }
}
