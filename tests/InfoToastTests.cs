/*
 * InfoToast's jobs, through Toast as its Main calls it, in this process: the toast stand-in reads
 * the answers from standard input and prints the toast. Platform 4's key is used, which no plug-in
 * test's host writes, since the pipe client's stand-in leaves the keys that Toast writes open, and
 * Mono then keeps its own copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using InfoToast;
using Xunit;

namespace Tests
{
    public class InfoToastTests
    {
        private const int Platform = 4;
        /// <summary>
        /// Taken from Toast's own key table at index Platform, the same platform that Show hands
        /// Toast, so the tests read and write the key Toast uses.
        /// </summary>
        private static readonly string ToastKey = Toast.sBatteryModeKeyName_LM[Platform];

        /// <summary>
        /// Answers the toasts one line at a time, and records ToastAICharger each time it is asked.
        /// </summary>
        private sealed class Answers : TextReader
        {
            public readonly List<string> ValuesAsked = new List<string>();
            private readonly Queue<string> _lines;

            public Answers(params string[] lines)
            {
                _lines = new Queue<string>(lines);
            }

            /// <summary>
            /// Each call takes one answer from the queue, in order, whichever toast asks for it.
            /// </summary>
            public override string ReadLine()
            {
                // The value is recorded before the answer is returned, so ValuesAsked[i] is what
                // Toast had stored when it asked for answer i. In the Yes test it reads "waiting"
                // before the first answer and "balanced" before "gotit".
                ValuesAsked.Add(TestRegistry.Read(ToastKey, "ToastAICharger"));
                return _lines.Count > 0 ? _lines.Dequeue() : null;
            }
        }

        /// <summary>
        /// Every test starts from ToastAICharger = "waiting", so a later "close_toast" or
        /// "pelravel-bc" can only come from the toast under test.
        /// </summary>
        public InfoToastTests()
        {
            TestRegistry.Reset();
            TestRegistry.Write(ToastKey, "ToastAICharger", "waiting");
        }

        /// <summary>
        /// Swaps the console's input and output for the call and gives back everything printed.
        /// </summary>
        private static string Show(Toast.BatteryModeNumber mode, Answers answers)
        {
            TextReader input = Console.In;
            TextWriter output = Console.Out;
            StringWriter shown = new StringWriter();
            Console.SetIn(answers);
            Console.SetOut(shown);
            try
            {
                // UI_Platform is set before each call, as Main does before showing the toast.
                Toast.UI_Platform = Platform;
                Toast.ShowAIChargerToast_PELRAVELCenterPro(mode);
            }
            finally
            {
                Console.SetIn(input);
                Console.SetOut(output);
            }
            return shown.ToString();
        }

        [Fact]
        public void YesWritesTheModeAndShowsGotItWhichCloses()
        {
            // Two answers for two toasts: "balanced" answers the suggestion, and "gotit" answers
            // the confirmation that follows it.
            Answers answers = new Answers("balanced", "gotit");
            string sShown = Show(Toast.BatteryModeNumber.Balanced, answers);

            Assert.Contains("Based on your usage, the Balanced charge mode, which charges the battery to 80%, is suggested.", sShown);
            Assert.Contains("[Yes] -> balanced", sShown);
            Assert.Contains("The Balanced charge mode is now set.", sShown);
            Assert.Equal(new[] { "waiting", "balanced" }, answers.ValuesAsked);
            Assert.Equal("close_toast", TestRegistry.Read(ToastKey, "ToastAICharger"));
        }

        [Fact]
        public void NoCloses()
        {
            Show(Toast.BatteryModeNumber.Battery, new Answers("no"));

            Assert.Equal("close_toast", TestRegistry.Read(ToastKey, "ToastAICharger"));
        }

        [Fact]
        public void ClickOnTheBodyAsksForTheCentre()
        {
            Show(Toast.BatteryModeNumber.Mobility, new Answers(""));

            Assert.Equal("pelravel-bc", TestRegistry.Read(ToastKey, "ToastAICharger"));
        }

        [Fact]
        public void SuggestionClosesWhenDismissedOrOnItsSecondDismissalAfterATimeOutAndGotItOnItsFirst()
        {
            Show(Toast.BatteryModeNumber.Balanced, new Answers("dismiss"));
            Assert.Equal("close_toast", TestRegistry.Read(ToastKey, "ToastAICharger"));

            // Reset before each round, so a round's "close_toast" can't be left over from the
            // round before.
            TestRegistry.Write(ToastKey, "ToastAICharger", "waiting");
            Answers answers = new Answers("timeout", "dismiss");
            Show(Toast.BatteryModeNumber.Balanced, answers);
            Assert.Equal(new[] { "waiting", "waiting" }, answers.ValuesAsked);
            Assert.Equal("close_toast", TestRegistry.Read(ToastKey, "ToastAICharger"));

            TestRegistry.Write(ToastKey, "ToastAICharger", "waiting");
            // "battery" presses Yes, so it is a second toast, the confirmation, that reads
            // "dismiss".
            answers = new Answers("battery", "dismiss");
            Show(Toast.BatteryModeNumber.Battery, answers);
            Assert.Equal(new[] { "waiting", "battery" }, answers.ValuesAsked);
            Assert.Equal("close_toast", TestRegistry.Read(ToastKey, "ToastAICharger"));
        }

        /// <summary>
        /// "1036" parses as a number and gives French; "fr" doesn't parse as a number and gives
        /// English.
        /// </summary>
        [Theory]
        [InlineData("1036", "[Oui] -> mobility", "D'après votre utilisation, le mode de charge Mobilité optimale, qui charge la batterie jusqu'à 100 %, est recommandé.")]
        [InlineData("fr", "[Yes] -> mobility", "Based on your usage, the Best for Mobility charge mode")]
        public void ToastSpeaksTheLanguageOfUILCIDAndEnglishForNoNumber(string sUILCID, string sButton, string sMessage)
        {
            TestRegistry.Write(ToastKey, "UILCID", sUILCID);
            string sShown = Show(Toast.BatteryModeNumber.Mobility, new Answers("no"));

            Assert.Contains(sButton, sShown);
            Assert.Contains(sMessage, sShown);
        }

        [Theory]
        [InlineData((int)Toast.BatteryModeNumber.Unknown)]
        [InlineData((int)Toast.BatteryModeNumber.AI)]
        public void UnknownAndAIShowNothing(int iMode)
        {
            // Nothing is printed and the answers are never read, so ValuesAsked stays empty.
            Answers answers = new Answers("balanced");
            Assert.Equal("", Show((Toast.BatteryModeNumber)iMode, answers));
            Assert.Empty(answers.ValuesAsked);
        }
    }
}
