/*
 * Runs the battery plug-in as its host does: the example host in a process of its own, with the
 * settings the README gives (MONO_IOMAP=all, the tests' registry), a folder of its own as working
 * directory and Path_DC_Root, and there a notifier that records its arguments in notifier.log.
 * Commands are sent one line at a time and each reply is awaited.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Tests
{
    sealed class PluginHost
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "battery-tests-" + Guid.NewGuid().ToString("N"));
        private readonly List<string> _lines = new List<string>();
        private Process _process;

        /// <summary>
        /// Under Mono the plug-in opens its log C:\ProgramData\...\SystemDiagnosis_Log.txt as the
        /// relative C:/ProgramData/..., a folder its own CreateDirectory doesn't make.
        /// </summary>
        public string LogFile
        {
            get { return Path.Combine(Folder, "C:/ProgramData/PELRAVEL/NoteBook/SystemDiagnosis/SystemDiagnosis_Log.txt"); }
        }

        public string Output
        {
            get { lock (_lines) { return string.Join("\n", _lines); } }
        }

        public PluginHost()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
            WriteScript(Path.Combine(Folder, "PELRAVEL.NotifyServer.exe"), Path.Combine(Folder, "notifier.log"));
        }

        /// <summary>
        /// A shell script that appends its arguments to sRecordFile.
        /// </summary>
        public static void WriteScript(string sPath, string sRecordFile)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(sPath));
            File.WriteAllText(sPath, "#!/bin/sh\necho \"$*\" >> '" + sRecordFile + "'\n");
            Process.Start("chmod", "+x '" + sPath + "'").WaitForExit();
        }

        /// <summary>
        /// Starts the host and waits until MainEntry has answered and the perf thread has made its
        /// monitor (100 ms later).
        /// </summary>
        public void Start()
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("mono", "'" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExampleHost.exe") + "' '" + Folder + "'")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = Folder
            };
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = TestRegistry.StorePath;
            _process = Process.Start(startInfo);
            _process.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (_lines) { _lines.Add(e.Data); } };
            _process.ErrorDataReceived += (sender, e) => { if (e.Data != null) lock (_lines) { _lines.Add(e.Data); } };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            WaitFor(() => Output.Contains("MainEntry -> "), "MainEntry");
            Thread.Sleep(300);
        }

        /// <summary>
        /// Waits until the timer thread's first pass has ended.
        /// </summary>
        public void WaitForTimerPass()
        {
            WaitFor(() => ReadLog().Contains("CheckAIChargerPeriod enter"), "the timer pass");
        }

        /// <summary>
        /// Waits until what the plug-in wrote, at start or since, is stored: Mono stores a changed
        /// key 3 s after the change, and at exit only now and then. Until then another process
        /// doesn't see the write, and its own write to the key would be overwritten.
        /// </summary>
        public void WaitUntilStored()
        {
            WaitForTimerPass();
            Thread.Sleep(3500);
        }

        /// <summary>
        /// Sends one command and returns the reply as the host prints it: hex bytes, and the text
        /// in quotes when it is printable.
        /// </summary>
        public string Send(string sCommand)
        {
            int iReplies = Replies().Length;
            _process.StandardInput.WriteLine(sCommand);
            _process.StandardInput.Flush();
            WaitFor(() => Replies().Length > iReplies, "a reply to " + sCommand);
            string sReply = Replies()[iReplies];
            Assert.DoesNotContain(" threw ", sReply);
            return sReply.Substring(sReply.IndexOf(" -> ") + 4);
        }

        /// <summary>
        /// Ends the input, so the host calls Release and exits; returns its exit code.
        /// </summary>
        public int Finish()
        {
            _process.StandardInput.Close();
            Assert.True(_process.WaitForExit(30000), "the host did not exit");
            _process.WaitForExit();
            return _process.ExitCode;
        }

        public string[] NotifierCalls()
        {
            string sFile = Path.Combine(Folder, "notifier.log");
            return File.Exists(sFile) ? File.ReadAllLines(sFile) : new string[0];
        }

        public string ReadLog()
        {
            return File.Exists(LogFile) ? File.ReadAllText(LogFile) : "";
        }

        private string[] Replies()
        {
            lock (_lines)
            {
                return _lines.Where(sLine => sLine.Contains(" -> ") || sLine.Contains(" threw ")).Skip(1).ToArray();
            }
        }

        /// <summary>
        /// Runs a host with BatteryMode, an AIChargerEnableDate iDaysAgo days back and, when asked,
        /// a DCv2 process, and reads ToastAICharger once the host's writes are stored.
        /// </summary>
        public static string ToastAfterAIPeriod(int iBatteryMode, int iDaysAgo, bool bDcv2Running)
        {
            TestRegistry.Write(TestRegistry.BatteryKey, "BatteryMode", iBatteryMode);
            TestRegistry.Write(TestRegistry.BatteryKey, "AIChargerEnableDate", DateTime.Today.AddDays(-iDaysAgo).ToString("yyyy/MM/dd"));
            using (bDcv2Running ? new Dcv2() : null)
            {
                PluginHost host = new PluginHost();
                host.Start();
                host.WaitUntilStored();
                host.Finish();
            }
            return TestRegistry.Read(TestRegistry.BatteryKey, "ToastAICharger");
        }

        public static void WaitFor(Func<bool> condition, string sWhat, int iSeconds = 20)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed.TotalSeconds < iSeconds, "timed out waiting for " + sWhat);
                Thread.Sleep(100);
            }
        }
    }
}
