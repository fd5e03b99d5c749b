/*
 * One test a job of the battery plug-in, driven through the example host as the control centre
 * drives it: MainEntry, then text commands, then Release.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class PluginJobTests
    {
        /// <summary>
        /// xUnit builds a new instance of this class for every test, so this constructor runs
        /// before each one and every test starts without the Battery Optimizer and NB keys and
        /// without the Run value that TestRegistry.Reset deletes.
        /// </summary>
        public PluginJobTests()
        {
            TestRegistry.Reset();
        }

        [Fact]
        public void StartResetsTheToastRemovesTheHotfixValueAndCreatesTheValues()
        {
            // The Run value is seeded before the host starts so the test can check that starting
            // the plug-in deletes it.
            TestRegistry.Write(TestRegistry.RunKey, "PELRAVEL_AI_Battery", "hotfix.exe");
            PluginHost host = new PluginHost();
            TestRegistry.Write(TestRegistry.BatteryKey, "ToastAICharger", "pelravel-bc");

            // Start, WaitUntilStored and Finish are called in this order so the host has written
            // its values before it ends and before the registry is read.
            host.Start();
            host.WaitUntilStored();
            // Finish has to return 0 for a run that ends normally.
            Assert.Equal(0, host.Finish());

            Assert.Contains("MainEntry -> 1007", host.Output);
            Assert.Equal("waiting", TestRegistry.Read(TestRegistry.BatteryKey, "ToastAICharger"));
            Assert.Null(TestRegistry.Read(TestRegistry.RunKey, "PELRAVEL_AI_Battery"));
            // With no earlier values, start-up writes the defaults "0", "0", "14" and, under the
            // NB key, "0".
            Assert.Equal("0", TestRegistry.Read(TestRegistry.BatteryKey, "BatteryMode"));
            Assert.Equal("0", TestRegistry.Read(TestRegistry.BatteryKey, "AIChargerEnableDate"));
            Assert.Equal("14", TestRegistry.Read(TestRegistry.BatteryKey, "DaysForAnalysisData"));
            Assert.Equal("0", TestRegistry.Read(TestRegistry.NBKey, "AIChargerEnabledLongerThanThreshhold"));
            // Written before the threads start: a line that two threads log at once can be lost.
            Assert.Contains(",API_NB_Battery,Log,ProcessMain,API_NB_Battery Optimizer version : ", host.ReadLog());
        }

        [Fact]
        public void GetTimeTicksCountsTheTimerPasses()
        {
            PluginHost host = new PluginHost();
            host.Start();
            host.WaitForTimerPass();

            // After one awaited timer pass, the quoted count in the reply is "1".
            Assert.Equal("31 \"1\"", host.Send("GetTimeTicks"));
            host.Finish();
        }

        [Fact]
        public void ChargeModeCommandsWriteTheECByteThatReadECBatteryMemoryAnswers()
        {
            PluginHost host = new PluginHost();
            host.Start();

            // Every ReadECBatteryMemory reply is four hex bytes, and only the first one changes
            // between the three modes.
            Assert.Equal("00-00-00-00", host.Send("ReadECBatteryMemory"));
            Assert.Equal("01", host.Send("WriteECBatteryModeBestMobility"));
            // 64, 50 and 3C are hex for 100, 80 and 60, so each mode command leaves its own
            // first-byte value, and ReadECBatteryMemory reads that value back.
            Assert.Equal("64-00-00-00", host.Send("ReadECBatteryMemory"));
            Assert.Equal("01", host.Send("WriteECBatteryModeBalanced"));
            Assert.Equal("50-00-00-00", host.Send("ReadECBatteryMemory"));
            Assert.Equal("01", host.Send("WriteECBatteryModeBestBattery"));
            Assert.Equal("3C-00-00-00", host.Send("ReadECBatteryMemory"));
            host.Finish();
        }

        [Fact]
        public void CallBatteryCalibrationStartsTheProgramWithTheLanguage()
        {
            PluginHost host = new PluginHost();
            // With Mono's empty ProgramFilesX86 the plug-in's path is \PELRAVEL\Battery Calibration\...
            bool bCreated = !Directory.Exists("/PELRAVEL");
            // A script is written at the path the plug-in starts, and it writes into
            // calibration.log inside the host's folder.
            PluginHost.WriteScript("/PELRAVEL/Battery Calibration/PELRAVELBatteryCalibration.exe", Path.Combine(host.Folder, "calibration.log"));
            try
            {
                host.Start();
                Assert.Equal("01", host.Send("CallBatteryCalibration"));
                // The calibration program runs as a separate process, so its log can appear after
                // CallBatteryCalibration has answered.
                PluginHost.WaitFor(() => File.Exists(Path.Combine(host.Folder, "calibration.log")), "the calibration program");
                host.WaitUntilStored();
                host.Finish();

                // The calibration program must have been given the same language value that the
                // plug-in stores as UILCID.
                Assert.Equal(new[] { "1033" }, File.ReadAllLines(Path.Combine(host.Folder, "calibration.log")));
                Assert.Equal("1033", TestRegistry.Read(TestRegistry.BatteryKey, "UILCID"));
            }
            finally
            {
                File.Delete("/PELRAVEL/Battery Calibration/PELRAVELBatteryCalibration.exe");
                if (bCreated)
                {
                    Directory.Delete("/PELRAVEL", true);
                }
            }
        }

        [Fact]
        public void UsageCountersOfAnEarlierDayAreSentAndCleared()
        {
            // The registry keeps the date as yyyy/MM/dd, and three days back is a later day that
            // still falls inside the 30-day window the rule tests check.
            TestRegistry.Write(TestRegistry.BatteryKey, "StatisticalDate", DateTime.Today.AddDays(-3).ToString("yyyy/MM/dd"));
            TestRegistry.Write(TestRegistry.BatteryKey, "StatisticalCount", "5");
            TestRegistry.Write(TestRegistry.BatteryKey, "SubmenuClickCount", "2");
            // A reply of 0x01 is the only reply that clears the counters (see
            // UsageCounterIsSentOnlyOnALaterDayWithin30DaysAndClearedOnlyOnReply01), so this test
            // expects both counters reset.
            using (StatisticsService service = new StatisticsService(0x01))
            {
                PluginHost host = new PluginHost();
                host.Start();
                host.WaitUntilStored();
                host.Finish();

                // One message is sent per non-zero counter: StatisticalCount goes under code 7a
                // and SubmenuClickCount under P012.
                Assert.Equal(2, service.Received.Count);
                // Each message starts with the same eight fixed bytes, and StatisticsService.Text
                // skips them to reach the JSON.
                Assert.Equal(new byte[] { 0x05, 0x03, 0x01, 0x08, 0x00, 0x00, 0x08, 0x02 }, service.Received[0].Take(8));
                // The JSON carries the day without slashes, unlike the registry.
                string sDay = DateTime.Today.AddDays(-3).ToString("yyyyMMdd");
                Assert.Contains("{\"Code\":\"7a\",\"Data\":\"5\",\"Date\":\"" + sDay + "\"", service.Text(0));
                Assert.Contains("{\"Code\":\"P012\",\"Data\":\"2\",\"Date\":\"" + sDay + "\"", service.Text(1));
            }
            // These checks come after the using block has stopped the listener, when the host has
            // already ended and stored its results.
            Assert.Equal("0", TestRegistry.Read(TestRegistry.BatteryKey, "StatisticalCount"));
            Assert.Equal("0", TestRegistry.Read(TestRegistry.BatteryKey, "SubmenuClickCount"));
            Assert.Equal(DateTime.Today.ToString("yyyy/MM/dd"), TestRegistry.Read(TestRegistry.BatteryKey, "StatisticalDate"));
        }

        [Fact]
        public void AnAIChargingPeriodThatRanOutShowsTheToast()
        {
            // Each rule-test case of NoToastBeforeThePeriodEndsOutsideAIModeOrWithoutDCv2 changes
            // exactly one of these three arguments and gets "waiting", so mode 3, 20 days and DCv2
            // running are all needed for "show_toast".
            Assert.Equal("show_toast", PluginHost.ToastAfterAIPeriod(3, 20, true));
        }

        [Fact]
        public void ThresholdSetAtStartOrWhileRunningStartsTheNotifierOnce()
        {
            TestRegistry.Write(TestRegistry.NBKey, "AIChargerEnabledLongerThanThreshhold", "1");
            PluginHost host = new PluginHost();
            host.Start();
            host.WaitUntilStored();
            // The threshold value set before start gives one ShowUI call, and the value is then
            // reset to "0", which keeps it from firing again.
            Assert.Equal(new[] { "ShowUI pelravel-bc:system_diagnosis" }, host.NotifierCalls());
            Assert.Equal("0", TestRegistry.Read(TestRegistry.NBKey, "AIChargerEnabledLongerThanThreshhold"));

            // Setting the value again while the host runs must be noticed, giving a second call
            // and a second reset.
            TestRegistry.Write(TestRegistry.NBKey, "AIChargerEnabledLongerThanThreshhold", "1");
            PluginHost.WaitFor(() => host.NotifierCalls().Length == 2, "the notifier");
            PluginHost.WaitFor(() => TestRegistry.Read(TestRegistry.NBKey, "AIChargerEnabledLongerThanThreshhold") == "0", "the reset");
            host.Finish();
            // After Finish the count is still 2, so each setting gives one call.
            Assert.Equal(2, host.NotifierCalls().Length);
        }

        [Fact]
        public void ClickOnTheToastBodyStartsTheNotifierAndClosesTheToast()
        {
            PluginHost host = new PluginHost();
            host.Start();
            host.WaitUntilStored();

            // Another answer is not the trigger.
            TestRegistry.Write(TestRegistry.BatteryKey, "ToastAICharger", "balanced");
            // The absence of a call cannot be awaited, so the plug-in gets a fixed 1.5 s to react
            // to "balanced" before the check.
            System.Threading.Thread.Sleep(1500);
            Assert.Empty(host.NotifierCalls());

            // InfoToast.exe is started under mono with its own arguments, and its standard input
            // is redirected so the test can act on it.
            Process toast = Process.Start(new ProcessStartInfo("mono", "'" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InfoToast.exe") + "' 3 Balanced")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
            // The empty line on standard input is what this test sends as the click on the toast
            // body.
            toast.StandardInput.WriteLine("");
            Assert.True(toast.WaitForExit(20000));

            PluginHost.WaitFor(() => host.NotifierCalls().Length == 1, "the notifier");
            // After the click, the plug-in sets ToastAICharger to close_toast.
            PluginHost.WaitFor(() => TestRegistry.Read(TestRegistry.BatteryKey, "ToastAICharger") == "close_toast", "close_toast");
            host.Finish();
            Assert.Equal(new[] { "ShowUI pelravel-bc:system_diagnosis" }, host.NotifierCalls());
        }

        [Fact]
        public void BatteryModeAndEnableDateChangesReachThePlugin()
        {
            PluginHost host = new PluginHost();
            host.Start();
            host.WaitUntilStored();

            TestRegistry.Write(TestRegistry.BatteryKey, "AIChargerEnableDate", "2026/01/02");
            PluginHost.WaitFor(() => host.ReadLog().Contains("Reg_AIChargerEnableDate_EventWatcher_EventArrived,AIChargerEnableDate : 2026/01/02"), "the enable date");
            // BatteryMode is written as an integer, not a string, and the battery-mode watcher's
            // log line shows the enable date written just before it.
            TestRegistry.Write(TestRegistry.BatteryKey, "BatteryMode", 3);
            PluginHost.WaitFor(() => host.ReadLog().Contains("Reg_BatteryMode_EventWatcher_EventArrived,AIChargerEnableDate : 2026/01/02"), "the battery mode");
            host.Finish();
        }

        [Fact]
        public void EmptyUnknownAndVersionInputsAnswerZero()
        {
            PluginHost host = new PluginHost();
            host.Start();

            // An empty command, an unknown command, and the same control-byte prefix followed by a
            // version or by other text all answer "00".
            Assert.Equal("00", host.Send(""));
            Assert.Equal("00", host.Send("NoSuchCommand"));
            Assert.Equal("00", host.Send("\u0005\u0003\u0001\u0008\u0007\0\0\u00061.2.3"));
            Assert.Equal("00", host.Send("\u0005\u0003\u0001\u0008\u0007\0\0\u0006not a version"));
            host.Finish();
        }

        [Fact]
        public void ReleaseEndsTheHostCleanly()
        {
            PluginHost host = new PluginHost();
            host.Start();
            host.WaitForTimerPass();

            // A clean release means Finish returns 0 and nothing in the host's output contains
            // "Exception".
            Assert.Equal(0, host.Finish());
            Assert.DoesNotContain("Exception", host.Output);
        }
    }
}
