/*
 * Sets up and watches the battery-mode registry values, counts how long the smart-charging
 * analysis has run, reports usage counters and wraps a native SSD library. Process_Main starts a
 * timer thread and a performance-monitor thread. The timer thread runs every eight hours: it makes
 * sure the registry values exist, starts WMI RegistryValueChangeEvent watchers on them, and sets
 * the ToastAICharger flag or launches the notifier when the period or threshold says so. The
 * cached registry strings and the threshold number are shared between that thread and the WMI
 * handler threads, which update them when the registry changes. The SSD_ wrappers call the native
 * functions only after SSD_InitDLL (or loadSSDLibDepends) has set ssdLibLoadInitialized.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Linq;

using CS_CommonAPI;
using CS_CommonAPI.Manager;
using NamedPipeClientLib;
using Microsoft.Win32;
using System.Management;

using PelravelClientService;

namespace API_Dynamic
{
    public class C_Battery
    {
        /// <summary>
        /// Key under HKLM that every battery value is read from and written to here. Most WMI
        /// watchers build their KeyPath from Path_Reg_Root + "\\Component\\" + sRegistryNodeName
        /// instead, so they only see writes made here if both paths name the same key.
        /// </summary>
        public static string sBatteryModeKeyName_LM = "SOFTWARE\\WOW6432Node\\PELRAVEL\\One Dragon Center\\Component\\Battery Optimizer";

        /// <summary>
        /// Last path segment that the BatteryMode and AIChargerEnableDate watcher queries add to
        /// Path_Reg_Root.
        /// </summary>
        public static string sRegistryNodeName = "Battery Optimizer";
        /// <summary>
        /// Key that holds AIChargerEnabledLongerThanThreshhold for reads and writes. Its watcher
        /// watches Path_Reg_Root + "\\NB", so the same pairing rule as above applies.
        /// </summary>
        public static string sCenterNBKeyName_LM = @"SOFTWARE\WOW6432Node\PELRAVEL\One Dragon Center\NB";

        /// <summary>
        /// Static retry counter shared by loadSSDLib and loadSSDLibStordiag. It goes back to 0 on
        /// success or once the retry limit is reached.
        /// </summary>
        private static int tryErrorTimes = 0;

        /// <summary>
        /// Becomes true only when InitDLL or Stordiag_Init returns true. Every SSD_ wrapper checks
        /// it first and returns 0 or "" instead of calling native code.
        /// </summary>
        public bool ssdLibLoadInitialized = false;
        /// <summary>
        /// Records which init path loaded the library. SSD_GetLifeCycle uses it to choose between
        /// GetLifeCycle and GetHealthyStatus.
        /// </summary>
        private SSDLibraryLoadMethod ssdLibraryLoadMethod = SSDLibraryLoadMethod.NotLoad;
        /// <summary>
        /// Compared against 15 (Stordiag switch, health call) and 14 (drive map) to decide which
        /// native calls may be used.
        /// </summary>
        private int iSSDVersion = 0;

        /// <summary>
        /// The three watchers below are created at most once each while their field is null, and
        /// are stopped and nulled again by StopWatcher.
        /// </summary>
        private ManagementEventWatcher Reg_AIChargerEnableDate_Watcher;
        private ManagementEventWatcher Reg_BatteryMode_Watcher;
        private ManagementEventWatcher Reg_AIChargerEnabledLongerThanThreshhold_Watcher;
        /// <summary>
        /// Started once by Process_Main, and stopped by StopWatcher with the three above.
        /// </summary>
        private ManagementEventWatcher Reg_ToastAICharger_Watcher;

        /// <summary>
        /// The three strings are cached registry text. An empty value makes CreateRegForAIBattery
        /// reload all of them, and the WMI handlers overwrite them from their own threads.
        /// </summary>
        private string BatteryMode = "";
        private string AIChargerEnableDate = "";
        private string DaysForAnalysisData = "";
        /// <summary>
        /// -1 means not yet loaded from the registry. A value of 1 makes CheckAIChargerPeriod
        /// launch the notifier and reset the value to 0.
        /// </summary>
        private int AIChargerEnabledLongerThanThreshhold = -1;
        /// <summary>
        /// Held by CheckAIChargerPeriod, so the timer thread and the threshold watcher's thread
        /// don't both act on the same 1.
        /// </summary>
        private readonly object _checkAIChargerPeriodLock = new object();

        /// <summary>
        /// All imports come from one native library. Out strings are marshaled as BSTR into managed
        /// strings.
        /// </summary>
        [DllImport(".\\API_SSD Doctor.dll")]
        public static extern bool InitDLL();

        [DllImport(".\\API_SSD Doctor.dll")]
        public static extern bool ReleaseDLL();

        [DllImport(".\\API_SSD Doctor.dll")]
        public static extern int GetDiskCount();

        /// <summary>
        /// Returns a comma-separated list of model names, as parsed in loadSSDLibDepends.
        /// </summary>
        [DllImport(".\\API_SSD Doctor.dll")]
        public static extern void GetModel([MarshalAs(UnmanagedType.BStr)] out string modelname);

        [DllImport(".\\API_SSD Doctor.dll")]
        public static extern void GetTemperature([MarshalAs(UnmanagedType.BStr)] out string temperature);

        [DllImport(".\\API_SSD Doctor.dll")]
        public static extern void GetLifeCycle([MarshalAs(UnmanagedType.BStr)] out string lifecycle);

        [DllImport(".\\API_SSD Doctor.dll")]
        public static extern void GetTotalDiskSize([MarshalAs(UnmanagedType.BStr)] out string totalDiskSize);

        [DllImport(".\\API_SSD Doctor.dll")]
        public static extern void GetFreeDiskSize([MarshalAs(UnmanagedType.BStr)] out string usedDiskSize);

        [DllImport(".\\API_SSD Doctor.dll")]
        public static extern void GetDriveMap([MarshalAs(UnmanagedType.BStr)] out string sDriveMap);

        /// <summary>
        /// Alternative initialisation. It takes the directory path, with a trailing backslash,
        /// where the library's files sit.
        /// </summary>
        [DllImport(".\\API_SSD Doctor.dll")]
        public static extern bool Stordiag_Init([MarshalAs(UnmanagedType.BStr)] string path);
        /// <summary>
        /// Replaces GetLifeCycle when the library was not loaded through SMART and iSSDVersion is
        /// at least 15.
        /// </summary>
        [DllImport(".\\API_SSD Doctor.dll")]
        public static extern void GetHealthyStatus([MarshalAs(UnmanagedType.BStr)] out string healthyStatus);

        [DllImport(".\\API_SSD Doctor.dll")]
        public static extern void GetInterface([MarshalAs(UnmanagedType.BStr)] out string _interface);

        /// <summary>
        /// One usage record, sent as JSON under the data-contract names shown. Date is the day as
        /// yyyyMMdd, Ticks is the same midnight as DateTime ticks, Code labels the counter, and
        /// Data is the count as text.
        /// </summary>
        [DataContract]
        public class CodeData
        {
            [DataMember(Name = "Date")]
            public string Date { get; set; }

            [DataMember(Name = "Ticks")]
            public Int64 Ticks { get; set; }

            [DataMember(Name = "Code")]
            public string Code { get; set; }

            [DataMember(Name = "Data")]
            public string Data { get; set; }
        }
        /// <summary>
        /// The records of the message being sent. Each send clears it before adding its record, so
        /// a record goes out only in its own message.
        /// </summary>
        private List<CodeData> L_CodeData = new List<CodeData>();
        #region Process

        /// <summary>
        /// Runs ProcessTimer, which loops until DataCenter.Running is false or the platform check
        /// stops it.
        /// </summary>
        internal Thread Thread_Timer;
        internal int CurCounts = 0;

        /// <summary>
        /// Runs ProcessPerfMonUpdating, which owns creating _perfMon.
        /// </summary>
        internal Thread Thread_GetPerfMon;
        internal PerformanceMonitor _perfMon;
        /// <summary>
        /// Set true before the perf thread starts, so that thread's first pass builds and
        /// initialises _perfMon.
        /// </summary>
        internal bool _isInitPerfMon;
        /// <summary>
        /// Setting this true asks the perf thread to refresh _perfMonData. The thread clears it
        /// when the refresh is done, so a caller can poll it to know the data is fresh.
        /// </summary>
        internal bool _isUpdatingPerfMon;
        internal string _perfMonData = "";

        /// <summary>
        /// Holds the result of GetECBatteryMemoryValue, which stores the value here instead of
        /// returning it.
        /// </summary>
        internal uint _ECBatteryMemoryValue;

        /// <summary>
        /// Holds whether the last WriteECBatteryMode call succeeded, which callers read after the
        /// call.
        /// </summary>
        internal bool _ECBatteryModeWriteSuccess;

        /// <summary>
        /// External entry point. It only delegates to ProcessMain.
        /// </summary>
        internal void Process_Main()
        {
            ProcessMain();
        }

        private void ProcessMain()
        {


            // Reads the file version of the DLL next to the executing assembly, for the log.
            // FileVersionInfo.GetVersionInfo throws if that file is missing, and then none of the
            // later steps run.
            String version = FileVersionInfo.GetVersionInfo(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\API_NB_Battery Optimizer.dll").FileVersion;
            PluginClass.WriteLog("API_NB_Battery", "Log", MethodBase.GetCurrentMethod().Name, "API_NB_Battery Optimizer version : " + version);

            // The timer thread is started first. A new Thread is a foreground thread by default,
            // so it keeps running until its loop exits.
            Thread_Timer = new Thread(ProcessTimer);
            Thread_Timer.Start();

            // process perfmon updating
            _isInitPerfMon = true;
            // Started after _isInitPerfMon is set, so the thread sees the init request on its
            // first pass.
            Thread_GetPerfMon = new Thread(this.ProcessPerfMonUpdating);
            Thread_GetPerfMon.Start();

            // The order matters. Leftover hotfix entries are removed, ToastAICharger is reset to
            // "waiting", and only then is its watcher started, so the reset write does not fire
            // the toast handler.
            RemoveHotfixFilesAndRegistry();
            this.ProcessRegistryToastAICharger();
            this.MonitorRegistryToastAICharger();


            writeLog("API level Process_Main");

            // Both counters are processed on the calling thread after the worker threads have
            // started. Each step swallows its own errors.
            ProcessStatisticData(StatisticData.BatteryModeChangeCount);
            ProcessStatisticData(StatisticData.SubmenuClickCount);
        }

        /// <summary>
        /// Routes each statistic kind to its processing method. Kinds not listed are ignored.
        /// </summary>
        private void ProcessStatisticData(StatisticData statisticData)
        {
            switch (statisticData)
            {
                case StatisticData.BatteryModeChangeCount:
                    ProcessStatisticBatteryModeChangeCount();
                    break;
                case StatisticData.SubmenuClickCount:
                    ProcessStatisticSubmenuClickCount();
                    break;
            }
        }

        /// <summary>
        /// Reads StatisticalDate and StatisticalCount through NativeNamedPipeClient and creates
        /// them with defaults if missing. It sends the count once a later day arrives, unless more
        /// than 30 days have passed, in which case date and count are reset without sending.
        /// Example: a stored date 30 days back gives today &gt; date+30 as false, so the count is
        /// sent. A date 31 days back resets it.
        /// </summary>
        private void ProcessStatisticBatteryModeChangeCount()
        {
            try
            {
                bool bReadSuccess = false;
                string statisticalDate = NativeNamedPipeClient.ReadRegistry(NativeNamedPipeClient.RegistryRoot.HKEY_LOCAL_MACHINE, sBatteryModeKeyName_LM, "StatisticalDate", out bReadSuccess);

                if (!bReadSuccess)
                {
                    // The yyyy/MM/dd layout is what the Substring parse below relies on: year at
                    // 0–3, month at 5–6, day at 8–9. The separator characters themselves are never
                    // read.
                    statisticalDate = DateTime.Now.ToString("yyyy/MM/dd");
                    if (!NativeNamedPipeClient.WriteRegistry(NativeNamedPipeClient.RegistryRoot.HKEY_LOCAL_MACHINE, sBatteryModeKeyName_LM, "StatisticalDate", statisticalDate))
                    {
                        // If the default date cannot be written, nothing is reported this run.
                        return;
                    }
                }

                // Cleared again because the out parameter of the next read decides on its own
                // whether the count exists.
                bReadSuccess = false;
                string statisticalCount = NativeNamedPipeClient.ReadRegistry(NativeNamedPipeClient.RegistryRoot.HKEY_LOCAL_MACHINE, sBatteryModeKeyName_LM, "StatisticalCount", out bReadSuccess);

                if (!bReadSuccess)
                {
                    statisticalCount = "0";
                    if (!NativeNamedPipeClient.WriteRegistry(NativeNamedPipeClient.RegistryRoot.HKEY_LOCAL_MACHINE, sBatteryModeKeyName_LM, "StatisticalCount", statisticalCount))
                    {
                        return;
                    }
                }

                // A zero count, whether just created or reset after a send, means there is nothing
                // to report.
                if (statisticalCount == "0")
                {
                    return;
                }
                // Today at midnight, so the comparison with the stored date works by whole days.
                DateTime dtToday = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
                // Rebuilds the stored date from fixed positions. A value shorter than ten
                // characters or with non-digits there throws, and the catch below ends the method
                // silently.
                DateTime dtStatisticalDate = new DateTime(Convert.ToInt32(statisticalDate.Substring(0, 4)), Convert.ToInt32(statisticalDate.Substring(5, 2)), Convert.ToInt32(statisticalDate.Substring(8, 2)));

                // On the same day nothing is sent, so counts keep growing until a later day.
                if (DateTime.Compare(dtToday, dtStatisticalDate) == 0)
                {
                    return;
                }

                // More than 30 days since the stored date: the stale count is dropped and the
                // window restarts today.
                if (DateTime.Compare(dtToday, dtStatisticalDate.AddDays(30)) > 0)
                {
                    NativeNamedPipeClient.WriteRegistry(NativeNamedPipeClient.RegistryRoot.HKEY_LOCAL_MACHINE, sBatteryModeKeyName_LM, "StatisticalDate", dtToday.ToString("yyyy/MM/dd"));
                    NativeNamedPipeClient.WriteRegistry(NativeNamedPipeClient.RegistryRoot.HKEY_LOCAL_MACHINE, sBatteryModeKeyName_LM, "StatisticalCount", "0");
                }
                else
                {
                    // Convert.ToInt32 throws on non-numeric text, and the exception is swallowed
                    // by the catch.
                    SendStatisticData(dtStatisticalDate, Convert.ToInt32(statisticalCount), StatisticData.BatteryModeChangeCount);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same date-window rules as the battery-mode counter, applied to SubmenuClickCount. Both
        /// counters share the one StatisticalDate value, so a reset or a date rewrite here also
        /// moves the other counter's window.
        /// </summary>
        private void ProcessStatisticSubmenuClickCount()
        {
            try
            {
                bool bReadSuccess = false;
                // Shared StatisticalDate value, the same one used by the battery-mode counter.
                string statisticalDate = NativeNamedPipeClient.ReadRegistry(NativeNamedPipeClient.RegistryRoot.HKEY_LOCAL_MACHINE, sBatteryModeKeyName_LM, "StatisticalDate", out bReadSuccess);

                if (!bReadSuccess)
                {
                    statisticalDate = DateTime.Now.ToString("yyyy/MM/dd");
                    if (!NativeNamedPipeClient.WriteRegistry(NativeNamedPipeClient.RegistryRoot.HKEY_LOCAL_MACHINE, sBatteryModeKeyName_LM, "StatisticalDate", statisticalDate))
                    {
                        return;
                    }
                }

                bReadSuccess = false;
                string submenuClickCount = NativeNamedPipeClient.ReadRegistry(NativeNamedPipeClient.RegistryRoot.HKEY_LOCAL_MACHINE, sBatteryModeKeyName_LM, "SubmenuClickCount", out bReadSuccess);

                if (!bReadSuccess)
                {
                    submenuClickCount = "0";
                    if (!NativeNamedPipeClient.WriteRegistry(NativeNamedPipeClient.RegistryRoot.HKEY_LOCAL_MACHINE, sBatteryModeKeyName_LM, "SubmenuClickCount", submenuClickCount))
                    {
                        return;
                    }
                }

                // Zero means nothing to report.
                if (submenuClickCount == "0")
                {
                    return;
                }

                DateTime dtToday = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
                DateTime dtStatisticalDate = new DateTime(Convert.ToInt32(statisticalDate.Substring(0, 4)), Convert.ToInt32(statisticalDate.Substring(5, 2)), Convert.ToInt32(statisticalDate.Substring(8, 2)));

                // Same-day runs are skipped so the count can build up.
                if (DateTime.Compare(dtToday, dtStatisticalDate) == 0)
                {
                    return;
                }

                // Past 30 days: reset the shared date to today and clear only this counter.
                if (DateTime.Compare(dtToday, dtStatisticalDate.AddDays(30)) > 0)
                {
                    NativeNamedPipeClient.WriteRegistry(NativeNamedPipeClient.RegistryRoot.HKEY_LOCAL_MACHINE, sBatteryModeKeyName_LM, "StatisticalDate", dtToday.ToString("yyyy/MM/dd"));
                    NativeNamedPipeClient.WriteRegistry(NativeNamedPipeClient.RegistryRoot.HKEY_LOCAL_MACHINE, sBatteryModeKeyName_LM, "SubmenuClickCount", "0");
                }
                else
                {
                    // Sends the count with the stored date as the day it belongs to.
                    SendStatisticData(dtStatisticalDate, Convert.ToInt32(submenuClickCount), StatisticData.SubmenuClickCount);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Routes the send to the method for that counter. Kinds not listed send nothing.
        /// </summary>
        private void SendStatisticData(DateTime dtStatisticalDate, int iCount, StatisticData statisticData)
        {
            switch (statisticData)
            {
                case StatisticData.BatteryModeChangeCount:
                    SendStatisticDataBatteryModeChangeCount(dtStatisticalDate, iCount);
                    break;
                case StatisticData.SubmenuClickCount:
                    SendStatisticDataSubmenuClickCount(dtStatisticalDate, iCount);
                    break;
            }
        }

        /// <summary>
        /// Puts its record alone in L_CodeData, serialises the list to JSON, encodes it as ASCII
        /// and puts a fixed eight-byte prefix in front. It sends the result with
        /// C_Client.SendData(9999, …). Only a one-byte reply of 0x01 clears StatisticalCount, and
        /// StatisticalDate is left as it was.
        /// </summary>
        private void SendStatisticDataBatteryModeChangeCount(DateTime dtStatisticalDate, int iCount)
        {
            try
            {
                CodeData codeData = new CodeData();
                // Date and Ticks both come from the same midnight value, so they always name the
                // same day.
                codeData.Date = dtStatisticalDate.ToString("yyyyMMdd");
                codeData.Ticks = dtStatisticalDate.Ticks;
                codeData.Code = "7a";
                codeData.Data = iCount.ToString();

                L_CodeData.Clear();
                L_CodeData.Add(codeData);

                string result = C_JSON.JSONSerializer<List<CodeData>>(L_CodeData);
                // Encoding.ASCII turns any non-ASCII character in the JSON into '?'.
                byte[] SendData = System.Text.Encoding.ASCII.GetBytes(result);
                // The fixed prefix bytes are kept unchanged. Array.Resize keeps them and adds
                // zeroed room after them, which Array.Copy fills from offset 8. Example: a
                // 100-byte payload gives a 108-byte message.
                byte[] SendAll = { 0x05, 0x03, 0x01, 0x08, 0x00, 0x00, 0x08, 0x02 };
                Array.Resize(ref SendAll, 8 + SendData.Length);
                Array.Copy(SendData, 0, SendAll, 8, SendData.Length);

                // Any exception from serialising, sending or checking the reply is swallowed, and
                // the count stays as it is for the next run.
                byte[] retByte = C_Client.SendData(9999, SendAll);

                // Any reply other than exactly one 0x01 byte leaves the count in place, so it is
                // sent again on a later run.
                if (retByte.Length == 1 && retByte[0] == 0x01)
                {
                    NativeNamedPipeClient.WriteRegistry(NativeNamedPipeClient.RegistryRoot.HKEY_LOCAL_MACHINE, sBatteryModeKeyName_LM, "StatisticalCount", "0");
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same message layout as the battery-mode send but with its own Code. On success it resets
        /// both the shared StatisticalDate (to today) and SubmenuClickCount.
        /// </summary>
        private void SendStatisticDataSubmenuClickCount(DateTime dtStatisticalDate, int iCount)
        {
            try
            {
                CodeData codeData = new CodeData();
                codeData.Date = dtStatisticalDate.ToString("yyyyMMdd");
                codeData.Ticks = dtStatisticalDate.Ticks;
                codeData.Code = "P012";
                codeData.Data = iCount.ToString();

                // Cleared first, so the battery-mode record of this run is not sent again here.
                L_CodeData.Clear();
                L_CodeData.Add(codeData);

                string result = C_JSON.JSONSerializer<List<CodeData>>(L_CodeData);
                byte[] SendData = System.Text.Encoding.ASCII.GetBytes(result);
                byte[] SendAll = { 0x05, 0x03, 0x01, 0x08, 0x00, 0x00, 0x08, 0x02 };
                Array.Resize(ref SendAll, 8 + SendData.Length);
                Array.Copy(SendData, 0, SendAll, 8, SendData.Length);

                byte[] retByte = C_Client.SendData(9999, SendAll);

                if (retByte.Length == 1 && retByte[0] == 0x01)
                {
                    // Moving the shared date to today also restarts the battery-mode counter's
                    // 30-day window.
                    NativeNamedPipeClient.WriteRegistry(NativeNamedPipeClient.RegistryRoot.HKEY_LOCAL_MACHINE, sBatteryModeKeyName_LM, "StatisticalDate", DateTime.Now.ToString("yyyy/MM/dd"));
                    NativeNamedPipeClient.WriteRegistry(NativeNamedPipeClient.RegistryRoot.HKEY_LOCAL_MACHINE, sBatteryModeKeyName_LM, "SubmenuClickCount", "0");
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Loads the library with InitDLL, then splits the model list and looks for any entry
        /// starting with R1, R2 or R3. If one is found and iSSDVersion is at least 15, it releases
        /// the library and loads it again through Stordiag_Init. Otherwise the SMART method is
        /// kept. If InitDLL fails it returns without changing anything further.
        /// </summary>
        private void loadSSDLibDepends()
        {
            try
            {
                loadSSDLib();
                string s = "";
                bool isNewSSD = false;

                if (ssdLibLoadInitialized)
                {

                    GetModel(out s);
                    // Example: two entries of which the first starts with R2 set isNewSSD on the
                    // first pass, and the loop stops there.
                    string[] strings = s.Split(new char[] { ',' });

                    foreach (string str in strings)
                    {
                        if (str.StartsWith("R1") || str.StartsWith("R2") || str.StartsWith("R3"))
                        {
                            isNewSSD = true;
                            break;
                        }
                    }
                }
                else
                {
                    return;
                }
                // Both conditions are needed. A matching model with a lower iSSDVersion stays on
                // the SMART method.
                if (isNewSSD && iSSDVersion >= 15)
                {
                    // The flag is cleared and Stordiag loaded only after ReleaseDLL reports
                    // success. A failed release leaves the SMART-loaded library in place.
                    if (ReleaseDLL())
                    {
                        ssdLibLoadInitialized = false;
                        loadSSDLibStordiag();
                    }
                }
                else
                {
                    ssdLibraryLoadMethod = SSDLibraryLoadMethod.SMART;
                }
            }
            catch (Exception ex)
            {
                ssdLibraryLoadMethod = SSDLibraryLoadMethod.NotLoad;
                writeLog("loadSSDLibDepends exception :" + ex.Message);
            }
        }

        /// <summary>
        /// Calls Stordiag_Init with this assembly's directory. It allows up to four attempts in
        /// total (the first call plus three recursive retries counted in tryErrorTimes). After the
        /// last failure the counter resets to 0 so a later call gets a full set of attempts again.
        /// </summary>
        private void loadSSDLibStordiag()
        {
            try
            {
                writeLog("loadSSDLibStordiag start");
                // The path ends with a backslash, and Stordiag_Init receives it as a BSTR.
                ssdLibLoadInitialized = Stordiag_Init(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\");
                if (ssdLibLoadInitialized)
                {
                    // Resetting on success means a later failure starts counting from zero.
                    tryErrorTimes = 0;
                    writeLog("Load ssd lib success");
                    ssdLibraryLoadMethod = SSDLibraryLoadMethod.Stordiag;
                }
                else
                {
                    writeLog("Load ssd lib failed");
                    // Set before the retry, so a retry that loads the library records its method.
                    ssdLibraryLoadMethod = SSDLibraryLoadMethod.NotLoad;
                    if (tryErrorTimes < 3)
                    {
                        tryErrorTimes++;
                        loadSSDLibStordiag();
                    }
                    else
                    {
                        tryErrorTimes = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                ssdLibraryLoadMethod = SSDLibraryLoadMethod.NotLoad;
                writeLog("loadDDSLib exception :" + ex.Message);
            }

        }

        /// <summary>
        /// Same retry scheme as loadSSDLibStordiag but through InitDLL. Success records the SMART
        /// method.
        /// </summary>
        private void loadSSDLib()
        {
            try
            {
                writeLog("loadSSDLib start");
                // Sets the shared flag straight from the native result, so a failure also marks
                // the library as not usable.
                ssdLibLoadInitialized = InitDLL();
                if (ssdLibLoadInitialized)
                {
                    tryErrorTimes = 0;
                    writeLog("Load ssd lib success");
                    ssdLibraryLoadMethod = SSDLibraryLoadMethod.SMART;
                }
                else
                {
                    writeLog("Load ssd lib failed");
                    ssdLibraryLoadMethod = SSDLibraryLoadMethod.NotLoad;
                    if (tryErrorTimes < 3)
                    {
                        tryErrorTimes++;
                        loadSSDLib();
                    }
                    else
                    {
                        tryErrorTimes = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                ssdLibraryLoadMethod = SSDLibraryLoadMethod.NotLoad;
                writeLog("loadDDSLib exception :" + ex.Message);
            }
        }


        private void writeLog(string sLog)
        {
        }


        /// <summary>
        /// Timer loop. Each pass checks the platform, fills the registry cache and starts the
        /// watchers, then sets ToastAICharger to "show_toast" if the analysis period has run out.
        /// It then loads the threshold value, starts its watcher, calls CheckAIChargerPeriod and
        /// waits eight hours before the next pass.
        /// </summary>
        private void ProcessTimer()
        {
            writeLog(string.Format("ProcessTimer: DataCenter.Running={0}", DataCenter.Running));
            while (DataCenter.Running)
            {
                PluginClass.WriteLog("API_NB_Battery", "Log", MethodBase.GetCurrentMethod().Name, "ProcessTimer enter loop");
                // Any platform value other than 3 ends this thread for good, not just the current
                // pass.
                if (DataCenter.PlatformInfo.UI_Platform != 3)
                {
                    writeLog(string.Format("DataCenter.PlatformInfo.UI_Platform={0}, terminate ProcessTimer() thread.", DataCenter.PlatformInfo.UI_Platform));
                    return;
                }

                writeLog(string.Format("DataCenter.PlatformInfo.UI_Platform={0}, start ProcessTimer().", DataCenter.PlatformInfo.UI_Platform));

                // Counts the passes, which GetTimeTicks answers.
                CurCounts++;

                writeLog("BatteryMode=\"" + BatteryMode + "\" ; AIChargerEnableDate=\"" + AIChargerEnableDate + "\" ; DaysForAnalysisData=\"" + DaysForAnalysisData + "\"");

                // Only reads the registry when one of the cached strings is still empty. Otherwise
                // the values kept up to date by the watchers are used.
                CreateRegForAIBattery();

                PluginClass.WriteLog("API_NB_Battery", "Log", MethodBase.GetCurrentMethod().Name, "CreateRegForAIBattery finished");

                PluginClass.WriteLog("API_NB_Battery", "Log", MethodBase.GetCurrentMethod().Name, "BatteryMode : " + BatteryMode);

                // Needs mode "3", a running process named DCv2 and an enable date that
                // DateTime.TryParse accepts. A stored value that is not a date skips the check.
                if (BatteryMode == "3" && isDCv2Running() && DateTime.TryParse(AIChargerEnableDate, out DateTime dtCurrent))
                {
                    // Example: DaysForAnalysisData "14" with an enable date 15 days ago gives now
                    // > date+14, so the flag is written.
                    if (DateTime.Now > dtCurrent.AddDays(Convert.ToInt32(DaysForAnalysisData)))
                    {
                        // While the condition holds, "show_toast" is written again on every
                        // eight-hour pass. The ToastAICharger handler ignores this value because
                        // it acts only on the one value it checks for.
                        writeLog($"More than {DaysForAnalysisData} days");

                        PluginClass.WriteLog("API_NB_Battery", "Log", MethodBase.GetCurrentMethod().Name, $"More than {DaysForAnalysisData} days");
                        PluginClass.WriteLog("API_NB_Battery", "Log", MethodBase.GetCurrentMethod().Name, "AIChargerEnableDate : " + AIChargerEnableDate);

                        // update UI
                        this.WriteRegistry("LM", sBatteryModeKeyName_LM, "ToastAICharger", "show_toast", RegistryValueKind.String);
                        PluginClass.WriteLog("API_NB_Battery", "Log", MethodBase.GetCurrentMethod().Name, "write registry ToastAICharger to show toast" + AIChargerEnableDate);
                    }
                    else
                    {
                        writeLog($"No more than {DaysForAnalysisData} days");
                    }
                }

                try
                {
                    writeLog(string.Format("AIChargerEnabledLongerThanThreshhold=\"{0}\"", AIChargerEnabledLongerThanThreshhold));
                    
                    // -1 only before the first load. If the value is missing it is created as "0",
                    // but the field stays -1, so the next pass reads it back.
                    if (AIChargerEnabledLongerThanThreshhold < 0)
                    {
                        if (RegistryExisted("LM", sCenterNBKeyName_LM, "AIChargerEnabledLongerThanThreshhold"))
                        {
                            string v = ReadRegistry("LM", sCenterNBKeyName_LM, "AIChargerEnabledLongerThanThreshhold");
                            // Text that is not a number counts as 0, which never triggers the
                            // notifier.
                            AIChargerEnabledLongerThanThreshhold = Int32.TryParse(v, out int num) ? num : 0;
                        }
                        else
                        {
                            CreateRegistry("LM", sCenterNBKeyName_LM, "AIChargerEnabledLongerThanThreshhold", "0", RegistryValueKind.String);
                        }
                    }

                    // monitor value change event
                    if (Reg_AIChargerEnabledLongerThanThreshhold_Watcher == null)
                    {
                        // WQL string literals need backslashes doubled, hence the Replace.
                        // Example: a path A\B goes into the query as A\\B. The handler then runs
                        // on a WMI thread, not on this one.
                        Reg_AIChargerEnabledLongerThanThreshhold_Watcher = new ManagementEventWatcher(
                            new WqlEventQuery("SELECT * FROM RegistryValueChangeEvent WHERE Hive = 'HKEY_LOCAL_MACHINE' AND KeyPath = '" + (DataCenter.PlatformInfo.Path_Reg_Root + "\\NB").Replace("\\", "\\\\") + "' AND ValueName = 'AIChargerEnabledLongerThanThreshhold'"));
                        Reg_AIChargerEnabledLongerThanThreshhold_Watcher.EventArrived += new EventArrivedEventHandler(Reg_AIChargerEnabledLongerThanThreshhold_EventWatcher_EventArrived);
                        Reg_AIChargerEnabledLongerThanThreshhold_Watcher.Start();

                        writeLog("Started Reg_AIChargerEnabledLongerThanThreshhold_Watcher");
                    }
                }
                catch (Exception e)
                {
                    writeLog(e.Message);
                }

                // Runs after the threshold has been loaded, so a 1 already present at startup is
                // acted on in the first pass.
                CheckAIChargerPeriod();

                // Waits eight hours (28800 × 1000 ms) before the next pass, or less if
                // DataCenter.Running turns false meanwhile, which then ends the loop.
                SpinWait.SpinUntil(() => !DataCenter.Running, 28800 * 1000);
            }
        }

        /// <summary>
        /// Runs only while one of the cached strings is empty. It creates BatteryMode (DWord 0) and
        /// AIChargerEnableDate (string "0") if missing, reads them into the cache, starts one
        /// watcher for each after a non-empty read, and then loads DaysForAnalysisData.
        /// </summary>
        private void CreateRegForAIBattery()
        {
            PluginClass.WriteLog("API_NB_Battery", "Log", MethodBase.GetCurrentMethod().Name, "CreateRegForAIBattery enter");

            if (string.IsNullOrEmpty(AIChargerEnableDate) || string.IsNullOrEmpty(DaysForAnalysisData) || string.IsNullOrEmpty(BatteryMode))
            {
                if (!RegistryExisted("LM", sBatteryModeKeyName_LM, "BatteryMode"))
                {
                    PluginClass.WriteLog("API_NB_Battery", "Log", MethodBase.GetCurrentMethod().Name, "!RegistryExisted : " + sBatteryModeKeyName_LM);
                    // Created as a DWord. ReadRegistry returns its decimal text, so the comparison
                    // with "3" elsewhere works on that text.
                    CreateRegistry("LM", sBatteryModeKeyName_LM, "BatteryMode", "0", RegistryValueKind.DWord);
                }

                BatteryMode = ReadRegistry("LM", sBatteryModeKeyName_LM, "BatteryMode");

                PluginClass.WriteLog("API_NB_Battery", "Log", MethodBase.GetCurrentMethod().Name, "BatteryMode : " + BatteryMode);


                writeLog("BatteryMode=\"" + BatteryMode + "\"");

                // ReadRegistry gives "" on any failure, so a failed read starts no watcher. The
                // empty cache then makes the next pass try again.
                if (!string.IsNullOrEmpty(BatteryMode))
                {
                    if (Reg_BatteryMode_Watcher == null)
                    {
                        try
                        {
                            PluginClass.WriteLog("API_NB_Battery", "Log", MethodBase.GetCurrentMethod().Name, "BatteryMode : " + BatteryMode);

                            // Built only for the log. It must stay identical to the query passed
                            // to the watcher below.
                            string wql = "SELECT * FROM RegistryValueChangeEvent WHERE Hive = 'HKEY_LOCAL_MACHINE' AND KeyPath = '" + (DataCenter.PlatformInfo.Path_Reg_Root + "\\Component\\" + sRegistryNodeName).Replace("\\", "\\\\") + "' AND ValueName = 'BatteryMode'";

                            PluginClass.WriteLog("API_NB_Battery", "Log", MethodBase.GetCurrentMethod().Name, "WQL : " + wql);


                            Reg_BatteryMode_Watcher = new ManagementEventWatcher(
                              new WqlEventQuery("SELECT * FROM RegistryValueChangeEvent WHERE Hive = 'HKEY_LOCAL_MACHINE' AND KeyPath = '" + (DataCenter.PlatformInfo.Path_Reg_Root + "\\Component\\" + sRegistryNodeName).Replace("\\", "\\\\") + "' AND ValueName = 'BatteryMode'"));
                            Reg_BatteryMode_Watcher.EventArrived += new EventArrivedEventHandler(Reg_BatteryMode_EventWatcher_EventArrived);
                            Reg_BatteryMode_Watcher.Start();

                            writeLog("Started Reg_BatteryMode_Watcher");

                        }
                        catch (Exception e)
                        {
                            PluginClass.WriteLog("API_NB_Battery", "Log", MethodBase.GetCurrentMethod().Name, "Failed to start Reg_BatteryMode_Watcher : " + e.ToString());

                            writeLog("Failed to start Reg_BatteryMode_Watcher" + e.Message);
                        }

                    }
                }

                if (!RegistryExisted("LM", sBatteryModeKeyName_LM, "AIChargerEnableDate"))
                {
                    PluginClass.WriteLog("API_NB_Battery", "Log", MethodBase.GetCurrentMethod().Name, "AIChargerEnableDate not existed");
                    // Created as the string "0", which DateTime.TryParse in ProcessTimer has to
                    // reject for the period check to be skipped.
                    CreateRegistry("LM", sBatteryModeKeyName_LM, "AIChargerEnableDate", "0", RegistryValueKind.String);
                }

                AIChargerEnableDate = ReadRegistry("LM", sBatteryModeKeyName_LM, "AIChargerEnableDate");

                PluginClass.WriteLog("API_NB_Battery", "Log", MethodBase.GetCurrentMethod().Name, "AIChargerEnableDate : " + AIChargerEnableDate);


                writeLog("AIChargerEnableDate=\"" + AIChargerEnableDate + "\"");

                if (!string.IsNullOrEmpty(AIChargerEnableDate))
                {
                    if (Reg_AIChargerEnableDate_Watcher == null)
                    {
                        PluginClass.WriteLog("API_NB_Battery", "Log", MethodBase.GetCurrentMethod().Name, "!string.IsNullOrEmpty(AIChargerEnableDate) && Reg_AIChargerEnableDate_Watcher == null");

                        try
                        {
                            string wql = "SELECT * FROM RegistryValueChangeEvent WHERE Hive = 'HKEY_LOCAL_MACHINE' AND KeyPath = '" + (DataCenter.PlatformInfo.Path_Reg_Root + "\\Component\\" + sRegistryNodeName).Replace("\\", "\\\\") + "' AND ValueName = 'AIChargerEnableDate'";

                            PluginClass.WriteLog("API_NB_Battery", "Log", MethodBase.GetCurrentMethod().Name, "WQL : " + wql);


                            Reg_AIChargerEnableDate_Watcher = new ManagementEventWatcher(
                             new WqlEventQuery("SELECT * FROM RegistryValueChangeEvent WHERE Hive = 'HKEY_LOCAL_MACHINE' AND KeyPath = '" + (DataCenter.PlatformInfo.Path_Reg_Root + "\\Component\\" + sRegistryNodeName).Replace("\\", "\\\\") + "' AND ValueName = 'AIChargerEnableDate'"));
                            Reg_AIChargerEnableDate_Watcher.EventArrived += new EventArrivedEventHandler(Reg_AIChargerEnableDate_EventWatcher_EventArrived);
                            Reg_AIChargerEnableDate_Watcher.Start();

                            writeLog("Started Reg_AIChargerEnableDate_Watcher");

                        }
                        catch (Exception e)
                        {
                            PluginClass.WriteLog("API_NB_Battery", "Log", MethodBase.GetCurrentMethod().Name, "Failed to start Reg_AIChargerEnableDate_Watcher" + e.ToString());

                            writeLog("Failed to start Reg_AIChargerEnableDate_Watcher" + e.Message);
                        }
                    }
                }


                // Sets the DaysForAnalysisData field as a side effect. The returned number is not
                // used here.
                GetDaysForAnalysisData();

                writeLog("DaysForAnalysisData=\"" + DaysForAnalysisData + "\"");
            }
        }

        /// <summary>
        /// Called from the timer thread and from the threshold watcher's WMI thread. When the value
        /// is 1 it writes "0" back, updates the field only if that write is confirmed, and launches
        /// the notifier. The "0" write fires the watcher again, which reads 0 and does nothing
        /// more, so the notifier starts once for each time the value is set to 1, also when both
        /// threads check it at once.
        /// </summary>
        private void CheckAIChargerPeriod()
        {
            PluginClass.WriteLog("API_NB_Battery", "Log", MethodBase.GetCurrentMethod().Name, "CheckAIChargerPeriod enter");

            PluginClass.WriteLog("API_NB_Battery", "Log", MethodBase.GetCurrentMethod().Name, "CheckAIChargerPeriod enter AIChargerEnabledLongerThanThreshhold : " + AIChargerEnabledLongerThanThreshhold.ToString());



            // One thread at a time, so a 1 that one thread has reset is seen as 0 by the other.
            lock (_checkAIChargerPeriodLock)
            {
                if (AIChargerEnabledLongerThanThreshhold == 1)
                {
                    writeLog("AIChargerEnabledLongerThanThreshhold==1, ExecuteTask \"ShowUI pelravel - bc:\" and set the value to '0'.");

                    PluginClass.WriteLog("API_NB_Battery", "Log", MethodBase.GetCurrentMethod().Name, "AIChargerEnabledLongerThanThreshhold == 1");

                    // CreateSubKey opens the existing key, so this overwrites the value and then
                    // checks that it exists.
                    if (CreateRegistry("LM", sCenterNBKeyName_LM, "AIChargerEnabledLongerThanThreshhold", "0", RegistryValueKind.String))
                    {
                        AIChargerEnabledLongerThanThreshhold = 0;
                    }

                    // The notifier is launched even if the reset write failed. In that case the
                    // field stays 1, and the next timer pass launches it again.
                    C_Task.ExecuteTask(DataCenter.PlatformInfo.Path_DC_Root + @"PELRAVEL.NotifyServer.exe", "ShowUI pelravel-bc:system_diagnosis", false, 0);
                }
            }
        }


        /// <summary>
        /// Runs on a WMI thread whenever BatteryMode changes. When the new mode is "3", it waits
        /// one second and then rereads AIChargerEnableDate, so a date written right after the mode
        /// change is picked up.
        /// </summary>
        private void Reg_BatteryMode_EventWatcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            BatteryMode = ReadRegistry("LM", sBatteryModeKeyName_LM, "BatteryMode");
            writeLog("Reg_BatteryMode_Watcher : BatteryMode=" + BatteryMode);
            if (BatteryMode == "3")
            {
                // The always-false predicate makes this a fixed one-second wait on the event
                // thread.
                SpinWait.SpinUntil(() => false, 1000);
                AIChargerEnableDate = ReadRegistry("LM", sBatteryModeKeyName_LM, "AIChargerEnableDate");
            }

            PluginClass.WriteLog("API_NB_Battery", "Log", MethodBase.GetCurrentMethod().Name, "AIChargerEnableDate : " + AIChargerEnableDate);

        }

        /// <summary>
        /// Keeps the cached enable date in step with the registry, so the timer's period check uses
        /// the latest value.
        /// </summary>
        private void Reg_AIChargerEnableDate_EventWatcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            AIChargerEnableDate = ReadRegistry("LM", sBatteryModeKeyName_LM, "AIChargerEnableDate");
            writeLog("Reg_AIChargerEnableDate_Watcher : AIChargerEnableDate=" + AIChargerEnableDate);


            PluginClass.WriteLog("API_NB_Battery", "Log", MethodBase.GetCurrentMethod().Name, "AIChargerEnableDate : " + AIChargerEnableDate);

        }

        /// <summary>
        /// Reloads the threshold (non-numeric text counts as 0) and acts on it at once. Setting the
        /// value to 1 from outside therefore launches the notifier without waiting for the
        /// eight-hour timer.
        /// </summary>
        private void Reg_AIChargerEnabledLongerThanThreshhold_EventWatcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            PluginClass.WriteLog("API_NB_Battery", "Log", MethodBase.GetCurrentMethod().Name, "Reg_AIChargerEnabledLongerThanThreshhold_EventWatcher_EventArrived enter");
            string v = ReadRegistry("LM", sCenterNBKeyName_LM, "AIChargerEnabledLongerThanThreshhold");
            AIChargerEnabledLongerThanThreshhold = Int32.TryParse(v, out int num) ? num : 0;

            writeLog($"Reg_AIChargerEnabledLongerThanThreshhold_Watcher triggered, AIChargerEnabledLongerThanThreshhold={AIChargerEnabledLongerThanThreshhold}");


            PluginClass.WriteLog("API_NB_Battery", "Log", MethodBase.GetCurrentMethod().Name, "Reg_AIChargerEnabledLongerThanThreshhold_EventWatcher_EventArrived enter AIChargerEnabledLongerThanThreshhold : " + AIChargerEnabledLongerThanThreshhold.ToString());


            CheckAIChargerPeriod();
        }

        /// <summary>
        /// Stops and disposes the four watchers held in fields, each in its own try block.
        /// Clearing the fields lets later timer passes create fresh watchers of the first three.
        /// </summary>
        internal void StopWatcher()
        {
            if (Reg_BatteryMode_Watcher != null)
            {
                try
                {
                    // If Stop throws, Dispose and the null assignment are skipped, and the field
                    // keeps the old watcher.
                    Reg_BatteryMode_Watcher.Stop();
                    Reg_BatteryMode_Watcher.Dispose();
                    Reg_BatteryMode_Watcher = null;
                }
                catch (Exception e)
                {
                    writeLog(e.Message);
                }
            }

            if (Reg_AIChargerEnableDate_Watcher != null)
            {
                try
                {
                    Reg_AIChargerEnableDate_Watcher.Stop();
                    Reg_AIChargerEnableDate_Watcher.Dispose();
                    Reg_AIChargerEnableDate_Watcher = null;
                }
                catch (Exception e)
                {
                    writeLog(e.Message);
                }
            }

            if (Reg_AIChargerEnabledLongerThanThreshhold_Watcher != null)
            {
                try
                {
                    Reg_AIChargerEnabledLongerThanThreshhold_Watcher.Stop();
                    Reg_AIChargerEnabledLongerThanThreshhold_Watcher.Dispose();
                    Reg_AIChargerEnabledLongerThanThreshhold_Watcher = null;
                }
                catch (Exception e)
                {
                    writeLog(e.Message);
                }
            }

            if (Reg_ToastAICharger_Watcher != null)
            {
                try
                {
                    Reg_ToastAICharger_Watcher.Stop();
                    Reg_ToastAICharger_Watcher.Dispose();
                    Reg_ToastAICharger_Watcher = null;
                }
                catch (Exception e)
                {
                    writeLog(e.Message);
                }
            }
        }

        /// <summary>
        /// True only when the subkey opens under LM or CU. Any other root string, or an exception,
        /// gives false.
        /// </summary>
        public bool RegistryKeyExisted(string sRoot, string sKeyName)
        {
            try
            {
                RegistryKey rkKeyFound = null;

                switch (sRoot)
                {
                    case "LM":
                        rkKeyFound = Registry.LocalMachine.OpenSubKey(sKeyName);
                        break;
                    case "CU":
                        rkKeyFound = Registry.CurrentUser.OpenSubKey(sKeyName);
                        break;
                }
                if (rkKeyFound != null)
                {
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Checks that a named value exists, not just the key. LM opens in the process's default
        /// registry view. CU opens only in the 64-bit view and only on a 64-bit OS, so on a 32-bit
        /// OS a CU check always returns false.
        /// </summary>
        private bool RegistryExisted(string sRoot, string sKeyName, string sValueName)
        {
            try
            {
                RegistryKey key = null;

                switch (sRoot)
                {
                    case "LM":
                        key = Registry.LocalMachine.OpenSubKey(sKeyName);
                        break;
                    case "CU":
                        RegistryKey baseKeyFor64View = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                        writeLog($"baseKeyFor64View={baseKeyFor64View}, Environment.Is64BitOperatingSystem={Environment.Is64BitOperatingSystem}");

                        if (Environment.Is64BitOperatingSystem)
                        {
                            key = baseKeyFor64View.OpenSubKey(sKeyName);
                        }
                        break;
                }
                if (key != null)
                {
                    writeLog($"RegistryExisted: key != null, key.GetValueNames().Contains(sValueName)={key.GetValueNames().Contains(sValueName)}");
                    // LINQ Contains on the string array uses case-sensitive string equality, so
                    // the value name must match exactly.
                    return key.GetValueNames().Contains(sValueName);
                }
                else
                {
                    writeLog($"RegistryExisted: key == null");
                    return false;
                }
            }
            catch (Exception ex)
            {
                writeLog($"RegistryExisted: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the value as text, or "" when the key is missing, the value is missing (ToString
        /// on the null GetValue result throws and is caught) or the root is not known. Callers
        /// therefore cannot tell an empty value from a failed read.
        /// </summary>
        private string ReadRegistry(string sRoot, string sKeyName, string sValueName)
        {
            string sValue = "";

            try
            {
                RegistryKey key = null;

                switch (sRoot)
                {
                    case "LM":
                        key = Registry.LocalMachine.OpenSubKey(sKeyName);
                        break;
                    case "CU":
                        key = Registry.CurrentUser.OpenSubKey(sKeyName);
                        break;
                }

                if (key != null)
                {
                    // A DWord value comes back as its decimal text, for example "0" or "3".
                    sValue = key.GetValue(sValueName).ToString();
                    writeLog("ReadRegistry: (" + sKeyName + "\\" + sValueName + ") = " + sValue);
                }
                else
                {
                    sValue = "";
                    writeLog("Error : Failed to OpenSubKey(" + sKeyName + ")");
                }
            }
            catch (Exception ex)
            {
                writeLog("Error : Failed to read (" + sKeyName + "\\" + sValueName + "). " + ex.Message);
                sValue = "";
            }

            return sValue;
        }

        /// <summary>
        /// Opens the key writable or creates it, sets the value, and reads it back. It returns true
        /// only if the text read back matches the new value, ignoring case. An unknown root or any
        /// exception gives false.
        /// </summary>
        private bool WriteRegistry(string sRoot, string sKeyName, string sValueName, string sNewValue, RegistryValueKind valueKind = RegistryValueKind.String)
        {
            bool bSuccess = false;

            try
            {
                RegistryKey key = null;
                switch (sRoot)
                {
                    case "LM":
                        key = Registry.LocalMachine.OpenSubKey(sKeyName, true);
                        if (key == null)
                        {
                            key = Registry.LocalMachine.CreateSubKey(sKeyName, true);
                        }
                        break;
                    case "CU": //need to admin right at once time installation
                        key = Registry.CurrentUser.OpenSubKey(sKeyName, true);
                        if (key == null)
                        {
                            key = Registry.CurrentUser.CreateSubKey(sKeyName, true);
                        }
                        break;
                }



                if (key != null)
                {
                    key.SetValue(sValueName, sNewValue, valueKind);

                    // Example: writing "waiting" and reading back "waiting" succeeds. A value that
                    // a later writer changed in between would make this return false.
                    if (key.GetValue(sValueName).ToString().ToUpper() == sNewValue.ToUpper())
                    {
                        bSuccess = true;
                    }
                    else
                    {
                        bSuccess = false;
                    }
                }
                else
                {
                    bSuccess = false;
                }
            }
            catch (Exception ex)
            {
                writeLog("Error : Failed to write (" + sKeyName + "\\" + sValueName + "). " + ex.Message);
                bSuccess = false;
            }

            return bSuccess;
        }

        /// <summary>
        /// Creates or opens the key, then writes either a DWord (non-numeric text becomes 0) or a
        /// string, and confirms it with RegistryExisted. An unknown root leaves key null, and the
        /// exception from SetValue is caught and returns false.
        /// </summary>
        private bool CreateRegistry(string sRoot, string sKeyName, string sValueName, string sNewValue, RegistryValueKind valueKind = RegistryValueKind.String)
        {
            try
            {
                writeLog("CreateRegistry: (" + sRoot + ", " + sKeyName + ", " + sValueName + ", " + sNewValue + ")");
                RegistryKey key = null;

                switch (sRoot)
                {
                    case "LM":
                        key = Registry.LocalMachine.CreateSubKey(sKeyName);
                        break;
                    case "CU":
                        key = Registry.CurrentUser.CreateSubKey(sKeyName);
                        break;
                }

                if (valueKind == RegistryValueKind.DWord)
                {
                    if (Int32.TryParse(sNewValue, out int intValue))
                    {
                        key.SetValue(sValueName, intValue, RegistryValueKind.DWord);
                    }
                    else
                    {
                        // Example: "abc" cannot be parsed, so the DWord is written as 0.
                        key.SetValue(sValueName, 0, RegistryValueKind.DWord);
                    }
                }
                else
                {
                    // Without a kind argument SetValue stores a string object as a String value,
                    // whatever valueKind was passed in.
                    key.SetValue(sValueName, sNewValue);
                }

                // Uses RegistryExisted's view rules, so a CU write on a 32-bit OS reports false
                // even though it was written.
                if (RegistryExisted(sRoot, sKeyName, sValueName))
                {
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                writeLog("Error : Failed to create (" + sKeyName + "\\" + sValueName + "). " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads DaysForAnalysisData, or creates it as "14" when it is missing, and stores the text
        /// in the field. It returns the parsed number, and Convert.ToInt32 throws to the caller on
        /// text that is not a number, including "" from a failed read.
        /// </summary>
        private int GetDaysForAnalysisData()
        {
            string sRoot = "LM";
            string sKeyName = sBatteryModeKeyName_LM;
            string sValueName = "DaysForAnalysisData";

            writeLog("GetDaysForAnalysisData: (" + sRoot + ", " + sKeyName + ", " + sValueName + ")");

            string v = "14";

            if (RegistryExisted(sRoot, sKeyName, sValueName))
            {
                v = ReadRegistry(sRoot, sKeyName, sValueName);
            }
            else
            {
                CreateRegistry(sRoot, sKeyName, sValueName, v, RegistryValueKind.String);
            }

            DaysForAnalysisData = v;

            return Convert.ToInt32(v);
        }

        /// <summary>
        /// True when the stored enable date plus DaysForAnalysisData days lies before now. This is
        /// the same rule ProcessTimer checks inline, using the configured day count. Example: 14
        /// days and a date 20 days ago give true. A missing or unparseable date, or any exception,
        /// gives false.
        /// </summary>
        private bool AIChargerEnableOver2Weeks()
        {
            string sRoot = "LM";
            string sKeyName = sBatteryModeKeyName_LM;
            string sValueName = "AIChargerEnableDate";

            try
            {
                if (RegistryExisted(sRoot, sKeyName, sValueName))
                {
                    string sAIChargerEnableDate = ReadRegistry(sRoot, sKeyName, sValueName);
                    DateTime dtCurrent;
                    DateTime dtNow = DateTime.Now;

                    if (DateTime.TryParse(sAIChargerEnableDate, out dtCurrent))
                    {
                        int iDays = GetDaysForAnalysisData();

                        if (dtNow > dtCurrent.AddDays(iDays))
                        {
                            return true;
                        }
                        return false;
                    }
                    return false;
                }
                return false;
            }
            catch (Exception ex)
            {
                writeLog("Error : Failed to execute AIChargerEnableOver2Weeks() function. " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Polls every 100 ms while DataCenter.Running. The first pass creates and initialises
        /// _perfMon. Later passes refresh _perfMonData only while _isUpdatingPerfMon is set, and
        /// clear it afterwards. Because of the else-if, an update request waits until
        /// initialisation has run.
        /// </summary>
        private void ProcessPerfMonUpdating()
        {
            while (DataCenter.Running)
            {
                Thread.Sleep(100);

                // step 1. 
                if (_isInitPerfMon)
                {
                    _isInitPerfMon = false;
                    _perfMon = new PerformanceMonitor();
                    _perfMon.DoInit();
                }
                // step 2
                else if (_isUpdatingPerfMon)
                {
                    Console.WriteLine("detect update flag is on, start to get all monitor data");


                    _perfMonData = _perfMon.GetAllPerfMon();


                    Console.WriteLine("after getting all update, set flag to false");
                    _isUpdatingPerfMon = false;
                }
            }
        }


        /// <summary>
        /// These helpers call _perfMon directly on the caller's thread. _perfMon stays null until
        /// the perf thread's first pass, roughly 100 ms after start, and a call made before then
        /// throws.
        /// </summary>
        internal void GetAllMonitoringData()
        {
            _perfMonData = _perfMon.GetAllPerfMon();
        }

        internal void GetECBatteryMemoryValue()
        {
            _ECBatteryMemoryValue = _perfMon.ReadECBatteryMemory();
        }

        internal void WriteECBatteryMode(BatteryMode batteryMode)
        {
            _ECBatteryModeWriteSuccess = _perfMon.WriteECBatteryMode(batteryMode);
        }

        internal void CallBatteryCalibration()
        {
            _perfMon.ExecuteBatteryCalibration();
        }

        #endregion Process
        /// <summary>
        /// Does nothing if already loaded. Otherwise it loads through InitDLL, with its retries,
        /// and reports the flag.
        /// </summary>
        internal bool SSD_InitDLL()
        {
            writeLog("C_Battery : SSD_InitDLL");
            if (ssdLibLoadInitialized)
            {
                return true;
            }
            loadSSDLib();
            return ssdLibLoadInitialized;
        }

        /// <summary>
        /// Calls ReleaseDLL only when the library was loaded. Otherwise there is nothing to
        /// release, and it reports true.
        /// </summary>
        internal bool SSD_ReleaseDLL()
        {
            writeLog("C_Battery : SSD_ReleaseDLL");
            if (ssdLibLoadInitialized)
            {
                writeLog("C_Battery : SSD_ReleaseDLL LibLoadInitialized : true");
                return ReleaseDLL();
            }
            else
            {
                writeLog("C_Battery : SSD_ReleaseDLL LibLoadInitialized : false , not necessary to release dll");
                return true;
            }
        }



        /// <summary>
        /// Returns 0 when the library is not loaded, which callers cannot tell apart from a real
        /// count of zero.
        /// </summary>
        internal int SSD_GetDiskCount()
        {
            writeLog("C_Battery : SSD_GetDiskCount");
            if (ssdLibLoadInitialized)
            {
                return GetDiskCount();
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns "" when the library is not loaded. Otherwise it returns the comma-separated
        /// model list from the native call.
        /// </summary>
        internal string SSD_GetModel()
        {
            writeLog("C_Battery : SSD_GetModel");
            if (ssdLibLoadInitialized)
            {
                string s = "";
                GetModel(out s);
                return s;
            }
            else
            {
                return "";
            }
        }

        internal string SSD_GetTemperature()
        {
            writeLog("C_Battery : SSD_GetTemperature");
            if (ssdLibLoadInitialized)
            {
                string s = "";
                GetTemperature(out s);
                return s;
            }
            else
            {
                return "";
            }

        }

        /// <summary>
        /// SMART loading always uses GetLifeCycle. Otherwise iSSDVersion of at least 15 uses
        /// GetHealthyStatus, and a lower version falls back to GetLifeCycle. An unloaded library
        /// gives "".
        /// </summary>
        internal string SSD_GetLifeCycle()
        {
            writeLog("C_Battery : SSD_GetLifeCycle");
            if (ssdLibLoadInitialized)
            {
                string sLifeCycle = "";
                if (ssdLibraryLoadMethod == SSDLibraryLoadMethod.SMART)
                {
                    GetLifeCycle(out sLifeCycle);
                }
                else if (iSSDVersion >= 15)
                {
                    GetHealthyStatus(out sLifeCycle);
                }
                else
                {
                    GetLifeCycle(out sLifeCycle);
                }

                return sLifeCycle;
            }
            else
            {
                return "";
            }
        }

        internal string SSD_GetTotalDiskSize()
        {
            writeLog("C_Battery : SSD_GetTotalDiskSize");
            if (ssdLibLoadInitialized)
            {
                string sTotalDiskSize = "";
                GetTotalDiskSize(out sTotalDiskSize);

                return sTotalDiskSize;
            }
            else
            {
                return "";
            }
        }

        internal string SSD_GetFreeDiskSize()
        {
            writeLog("C_Battery : SSD_GetFreeDiskSize");
            if (ssdLibLoadInitialized)
            {
                string sFreeDiskSize = "";

                GetFreeDiskSize(out sFreeDiskSize);
                writeLog("C_Battery : sFreeDiskSize : " + sFreeDiskSize.ToString());

                return sFreeDiskSize;
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// The drive map needs the library loaded and iSSDVersion of at least 14. Otherwise the
        /// result is "".
        /// </summary>
        internal string SSD_GetDriveMap()
        {
            writeLog("C_Battery : SSD_GetDriveMap");
            if (ssdLibLoadInitialized)
            {
                string sGetDriveMap = "";
                if (iSSDVersion >= 14)
                {
                    GetDriveMap(out sGetDriveMap);
                    writeLog("C_Battery : sGetDriveMap : " + sGetDriveMap.ToString());

                    return sGetDriveMap;
                }
                else
                {
                    return "";
                }
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Puts ToastAICharger into the "waiting" state at startup. It creates the value when
        /// missing and overwrites it otherwise, and any failure is ignored.
        /// </summary>
        private void ProcessRegistryToastAICharger()
        {
            try
            {
                if (!RegistryExisted("LM", sBatteryModeKeyName_LM, "ToastAICharger"))
                {
                    CreateRegistry("LM", sBatteryModeKeyName_LM, "ToastAICharger", "waiting", RegistryValueKind.String);
                }
                else
                {
                    WriteRegistry("LM", sBatteryModeKeyName_LM, "ToastAICharger", "waiting", RegistryValueKind.String);
                }
            }
            catch (Exception)
            {

            }

        }

        /// <summary>
        /// True when at least one process named DCv2 exists. GetProcessesByName matches the name
        /// without its extension, and any error counts as not running.
        /// </summary>
        private bool isDCv2Running()
        {
            try
            {
                return Process.GetProcessesByName("DCv2").Length != 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Removes the Run-key value left behind by the hotfix and deletes its temp folder
        /// recursively. The first exception stops any remaining step and is logged.
        /// </summary>
        private void RemoveHotfixFilesAndRegistry()
        {
            try
            {
                if (RegistryExisted("LM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "PELRAVEL_AI_Battery"))
                {
                    bool result = DeleteRegistry("LM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "PELRAVEL_AI_Battery");
                    PluginClass.WriteLog("API_NB_Battery", "Log", MethodBase.GetCurrentMethod().Name, "DeleteRegistry result : " + result.ToString());
                }

                if (Directory.Exists(@"C:\ProgramData\PELRAVEL\AI_Battery\temp"))
                {
                    Directory.Delete(@"C:\ProgramData\PELRAVEL\AI_Battery\temp", true);
                    PluginClass.WriteLog("API_NB_Battery", "Log", MethodBase.GetCurrentMethod().Name, "hotfix folder deleted!");
                }
            }
            catch (Exception e)
            {
                PluginClass.WriteLog("API_NB_Battery", "Exception", MethodBase.GetCurrentMethod().Name, e.ToString());
            }

        }

        /// <summary>
        /// Opens the key writable, deletes the value and confirms that it is gone. DeleteValue
        /// throws when the value does not exist, and that case, like an unknown root or any other
        /// error, returns false.
        /// </summary>
        private bool DeleteRegistry(string sRoot, string sKeyName, string sValueName)
        {
            try
            {
                RegistryKey key = null;

                switch (sRoot)
                {
                    case "LM":
                        key = Registry.LocalMachine.OpenSubKey(sKeyName, true);
                        break;
                    case "CU":
                        RegistryKey baseKeyFor64View = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                        writeLog($"baseKeyFor64View={baseKeyFor64View}, Environment.Is64BitOperatingSystem={Environment.Is64BitOperatingSystem}");

                        if (Environment.Is64BitOperatingSystem)
                        {
                            key = baseKeyFor64View.OpenSubKey(sKeyName, true);
                        }
                        break;
                }
                if (key != null)
                {
                    key.DeleteValue(sValueName);
                    // The check goes through RegistryExisted, so CU follows its 64-bit-only rule
                    // here as well.
                    if (RegistryExisted(sRoot, sKeyName, sValueName))
                    {
                        return false;
                    }
                    return true;
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }

        }


        /// <summary>
        /// Watches ToastAICharger through a KeyPath built directly from sBatteryModeKeyName_LM,
        /// unlike the other watchers. The watcher is kept in a field, so StopWatcher stops it, and
        /// a failure to start is only logged.
        /// </summary>
        private void MonitorRegistryToastAICharger()
        {
            try
            {
                Reg_ToastAICharger_Watcher = new ManagementEventWatcher(
                    new WqlEventQuery("SELECT * FROM RegistryValueChangeEvent WHERE Hive = 'HKEY_LOCAL_MACHINE' AND KeyPath = '" + sBatteryModeKeyName_LM.Replace("\\", "\\\\") + "' AND ValueName = 'ToastAICharger'"));
                Reg_ToastAICharger_Watcher.EventArrived += new EventArrivedEventHandler(Reg_ToastAICharger_Watcher_EventArrived);
                Reg_ToastAICharger_Watcher.Start();
            }
            catch(Exception e)
            {
                PluginClass.WriteLog("API_NB_Battery", "Exception", MethodBase.GetCurrentMethod().Name, e.ToString());
            }
         
        }


        /// <summary>
        /// Runs on a WMI thread for every change to ToastAICharger. Only the one trigger value
        /// launches the notifier, after which the value becomes "close_toast". That write fires
        /// this handler again, but the new value is not the trigger, so the handler stops there.
        /// </summary>
        private void Reg_ToastAICharger_Watcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            try
            {
                string toast = ReadRegistry("LM", sBatteryModeKeyName_LM, "ToastAICharger");
                PluginClass.WriteLog("API_NB_Battery", "Log", MethodBase.GetCurrentMethod().Name, "ToastAICharger has been changed to " + toast);

                if (toast == "pelravel-bc")
                {
                    C_Task.ExecuteTask(DataCenter.PlatformInfo.Path_DC_Root + @"PELRAVEL.NotifyServer.exe", "ShowUI pelravel-bc:system_diagnosis", false, 0);
                    PluginClass.WriteLog("API_NB_Battery", "Log", MethodBase.GetCurrentMethod().Name, "ShowUI pelravel-bc:system_diagnosis");
                    // Written after the launch, so the trigger value is replaced and a later
                    // change back to it can start the notifier again.
                    WriteRegistry("LM", sBatteryModeKeyName_LM, "ToastAICharger", "close_toast", RegistryValueKind.String);
                }
            }
            catch (Exception ex)
            {
                PluginClass.WriteLog("API_NB_Battery", "Exception", MethodBase.GetCurrentMethod().Name, ex.ToString());
            }

        }
    }
}
