/*
 * Implements the host's plugin interface. The host hands over its ID, platform data and feedback
 * handler, then calls MainEntry, which builds the shared battery object in DataCenter. After that
 * the host sends text commands to Transfer_Command and calls Release on shutdown. Transfer_Command
 * decodes each command as ASCII, forwards it to DataCenter._battery and returns the result as
 * bytes. A static helper appends comma-separated lines to a diagnostic log file, and MainEntry
 * makes sure that file's folder exists. All state lives in DataCenter, so the named commands work
 * only after MainEntry has run.
 */
using System;
using System.Text;
using CS_CommonAPI;
using System.Management;
using System.IO;
using Microsoft.Win32;
using System.Windows.Forms;
namespace API_Dynamic
{
    public class PluginClass : IPlugin_SDK
    {
        /// <summary>
        /// Log folder. It must stay declared before m_sLogFile, because static field initializers
        /// run in text order and m_sLogFile is built from it.
        /// </summary>
        public static string m_sLogFolder = @"C:\ProgramData\PELRAVEL\NoteBook\SystemDiagnosis";
        /// <summary>
        /// If the two fields were swapped, m_sLogFolder would still be null here and the path would
        /// become just \SystemDiagnosis_Log.txt at the root of the current drive.
        /// </summary>
        public static string m_sLogFile = m_sLogFolder + @"\SystemDiagnosis_Log.txt";
       
        /// <summary>
        /// Stores the host-assigned ID in DataCenter's static state rather than on this instance.
        /// </summary>
        public void ComponentID(int ID)
        {
            DataCenter.ComponentID = ID;            
        }

        public string ComponentName()
        {
            return DataCenter.ComponentName;
        }

        public string[] DisplayName()
        {
            return DataCenter.DisplayName;
        }
        /// <summary>
        /// Must run before any named command. It creates the battery object that Transfer_Command
        /// and Release reach through DataCenter, runs its main routine, then makes sure the log
        /// folder exists, and returns a fixed 1007 to the host.
        /// </summary>
        public int MainEntry()
        {

            DataCenter._battery = new C_Battery();

            DataCenter._battery.Process_Main();
            // Runs after Process_Main, so if that routine writes through WriteLog on a machine
            // where the folder does not exist yet, the write fails and is swallowed.
            PrepareLogFile();


            return 1007;
        }

        public void Release()
        {
            // Null when MainEntry never ran, so in that case Release does nothing.
            if (DataCenter._battery != null)
            {
                DataCenter._battery.StopWatcher();
            }
        }

        /// <summary>
        /// A later call replaces the platform info stored by an earlier one.
        /// </summary>
        public void Transfer_StructData(Struct_PlatformInfo PlatformInfo)
        {

            DataCenter.PlatformInfo = PlatformInfo;


        }


        /// <summary>
        /// Null or empty input, an unknown command and the version message all get the single byte
        /// 0. Named commands dereference DataCenter._battery, so before MainEntry they throw
        /// NullReferenceException back to the host.
        /// </summary>
        public byte[] Transfer_Command(byte[] SourceData)
        {
            if ((SourceData != null) && (SourceData.Length > 0))
            {
                // ASCII decoding turns every byte above 127 into '?', so a command must match a
                // case label byte for byte, with no trailing terminator or whitespace.
                var sRecData = ASCIIEncoding.ASCII.GetString(SourceData);
                switch (sRecData)
                {
                    case "GetTimeTicks":
                        {
                            // The counter's ToString text, ASCII-encoded; e.g. a count of 42 comes
                            // back as the two bytes '4' and '2'.
                            return ASCIIEncoding.ASCII.GetBytes(DataCenter._battery.CurCounts.ToString());
                        }
                    case "UpdateAll":
                        {
                            #region UpdateAll

                            // Refreshes the battery object's data first, so the _perfMonData read
                            // next reflects this call rather than the previous one.
                            DataCenter._battery.GetAllMonitoringData();


                            string sCurrentMonitoringData = DataCenter._battery._perfMonData;

                            System.Console.WriteLine("Assign monitor data to return value");

                            // Encoded as UTF-8 although the command was read as ASCII, so
                            // non-ASCII text in the data reaches the caller intact.
                            return Encoding.UTF8.GetBytes(sCurrentMonitoringData);
                            #endregion
                        }
                    case "ReadECBatteryMemory":
                        {
                            #region ReadECBatteryMemory
                            writeLog("ReadECBatteryMemory enter");

                            DataCenter._battery.GetECBatteryMemoryValue();
                            var retVal = DataCenter._battery._ECBatteryMemoryValue;

                            writeLog("ReadECBatteryMemory - " + retVal.ToString());

                            // BitConverter uses the machine's byte order, little-endian on Windows
                            // x86/x64, and the number of bytes follows the field's type.
                            return BitConverter.GetBytes(retVal);

                            #endregion
                        }
                    case "WriteECBatteryModeBestMobility":
                        {
                            #region WriteECBatteryModeBestMobility
                            // Each write command replies with BitConverter.GetBytes of a bool.
                            // That is one byte: 1 when the battery object recorded a successful
                            // write, 0 otherwise.
                            DataCenter._battery.WriteECBatteryMode(BatteryMode.BestForMobility);

                            return BitConverter.GetBytes(DataCenter._battery._ECBatteryModeWriteSuccess);

                            #endregion
                        }
                    case "WriteECBatteryModeBalanced":
                        {
                            #region WriteECBatteryModeBalanced
                            DataCenter._battery.WriteECBatteryMode(BatteryMode.Balanced);

                            return BitConverter.GetBytes(DataCenter._battery._ECBatteryModeWriteSuccess);
                            #endregion
                        }
                    case "WriteECBatteryModeBestBattery":
                        {
                            #region WriteECBatteryModeBestBattery
                            DataCenter._battery.WriteECBatteryMode(BatteryMode.BestForBattery);

                            return BitConverter.GetBytes(DataCenter._battery._ECBatteryModeWriteSuccess);
                            #endregion
                        }
                    case "CallBatteryCalibration":
                        {
                            #region CallBatteryCalibration
                            // The reply is true whatever the launch did, so the caller cannot
                            // learn from it whether calibration started.
                            DataCenter._battery.CallBatteryCalibration();

                            return BitConverter.GetBytes(true);
                            #endregion
                        }
                    default:
                        // Any exception here, such as text that Version.Parse rejects, is
                        // swallowed, and the caller still gets the single zero byte.
                        try
                        {
                            // Input is treated as a version message when C_API.CompareBytes over
                            // its first eight bytes against DataCenter.CMD_SendUWP_Version returns
                            // 0.
                            if (C_API.CompareBytes(SourceData, DataCenter.CMD_SendUWP_Version, 0, 8) == 0) //User_Setup
                            {
                                // Copies everything after the 8-byte header; e.g. a 13-byte
                                // message leaves a 5-byte body such as "1.2.3", read as UTF-8.
                                byte[] recData = new byte[SourceData.Length - 8];
                                Array.Copy(SourceData, 8, recData, 0, (SourceData.Length - 8));
                                Version.Parse(Encoding.UTF8.GetString(recData));

                            }
                        }
                        catch
                        {


                        }
                        break;
                }
            }
            // Shared reply for empty input, unknown commands and the version message: one byte of
            // value 0.
            return new byte[1] { 0 };

        }

        public static void WriteEventLog(string sMessage)
        {

        }

        void writeLog(string sLog)
        {
        }

        /// <summary>
        /// The handler stays null in DataCenter until the host calls this.
        /// </summary>
        public void Transfer_ToAPI(CommandHandler FeedBackHandler)
        {
            DataCenter.Transfer_ToAPI = FeedBackHandler;
        }

        public void USB_Event_Arrived(USBEventType EventType, string DeviceID)
        {


        }

        public void Power_Event_Arrived(PowerEventType EventType)
        {


        }

        public void ProcessChange_Event_Arrived(string Type, string Process_Name, int Process_ID)
        {



        }

        /// <summary>
        /// Opens and closes the file on every call, so no handle stays open between writes. Any
        /// failure, such as a missing folder or a locked file, is swallowed, so logging never
        /// throws.
        /// </summary>
        public static void WriteLog(string sModule, string sLogType, string sFunction, string sLog)
        {
            try
            {
                // An empty message writes a bare line break with no timestamp or fields, which
                // together with WriteLine's own newline leaves blank lines as a separator in the
                // log.
                if (sLog == "")
                {
                    sLog = "\n";
                }
                else
                {
                    // Fields are timestamp to the millisecond, module, type, function and message.
                    // Commas inside the message are not escaped, so a reader splitting on commas
                    // must treat everything after the fourth field as the message.
                    sLog = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff") + "," + sModule + "," + sLogType + "," + sFunction + "," + sLog;
                }
                // The true argument appends. StreamWriter creates a missing file but not a missing
                // folder, which is why PrepareLogFile creates the folder.
                using (StreamWriter sw = new StreamWriter(m_sLogFile, true))
                {
                    sw.WriteLine(sLog);
                }
            }
            catch
            {

            }
        }



        /// <summary>
        /// Creates the log folder when missing; CreateDirectory also builds any missing parent
        /// folders. If this fails the error is swallowed, and later WriteLog calls fail silently.
        /// </summary>
        void PrepareLogFile()
        {
            try
            {
                #region Prepare Log folder & file

                if (!Directory.Exists(m_sLogFolder))
                {
                    Directory.CreateDirectory(m_sLogFolder);
                }

                if (File.Exists(m_sLogFile))
                {
                    FileInfo logFileInfo = new FileInfo(m_sLogFile);
                    if (logFileInfo.Length > 2048000)
                    {
                    }
                }

                #endregion

            }
            catch
            {

            }

        }


        /// <summary>
        /// Writes a separator block with board model, product name, BIOS version and EC version.
        /// Each value comes from ReadRegistry, so a missing key shows as ERROR and a missing value
        /// as an empty field.
        /// </summary>
        void WriteHardwareInfoToLog()
        {
            try
            {
                #region WriteHardwareInfoToLog
                WriteLog(
                    "API_NB_Battery",
                    "Log",
                    "WriteHardwareInfoToLog",
                    ""
                );

                WriteLog(
                   "API_NB_Battery",
                   "Log",
                   "WriteHardwareInfoToLog",
                   "**************************************************"
                );

                #region Model
                // The first three values share this key under HKEY_LOCAL_MACHINE.
                string sBIOS_KeyName = @"HARDWARE\DESCRIPTION\System\BIOS";
                string sModel = ReadRegistry("LM", sBIOS_KeyName, "BaseBoardProduct");
                WriteLog(
                     "API_NB_Battery",
                     "Log",
                     "WriteHardwareInfoToLog",
                     "Model : " + sModel
                 );
                #endregion

                #region Marketing Name
                string sMarketingName = ReadRegistry("LM", sBIOS_KeyName, "SystemProductName");
                WriteLog(
                     "API_NB_Battery",
                     "Log",
                     "WriteHardwareInfoToLog",
                     "Marketing Name : " + sMarketingName
                 );
                #endregion

                #region BIOSVersion
                string sBIOSVersion = ReadRegistry("LM", sBIOS_KeyName, "BIOSVersion");
                WriteLog(
                     "API_NB_Battery",
                     "Log",
                     "WriteHardwareInfoToLog",
                     "BIOSVersion : " + sBIOSVersion
                 );
                #endregion

                #region EC version
                // Read from the current user's hive, so the result depends on which account runs
                // the plugin.
                string sEC_Version = ReadRegistry("CU", @"Software\Wow6432Node\PELRAVEL\PELRAVEL HELP DESK\Live Update", "EC_Version");
                WriteLog(
                     "API_NB_Battery",
                     "Log",
                     "WriteHardwareInfoToLog",
                     "EC_Version : " + sEC_Version
                 );

                #endregion


                WriteLog(
                    "API_NB_Battery",
                    "Log",
                    "WriteHardwareInfoToLog",
                    "**************************************************"
                 );
                #endregion
            }
            catch (Exception ex)
            {
                WriteLog(
                    "API_NB_Battery",
                    "Exception",
                    "WriteHardwareInfoToLog",
                    ex.ToString()
                 );
            }
        }



        /// <summary>
        /// Returns the value as text, or an empty string when the key exists but the value does
        /// not. It returns ERROR when the root is not LM or CU, when the key is missing, or when
        /// access throws; only the throwing case is also logged.
        /// </summary>
        static string ReadRegistry(string sRoot, string sKeyName, string sValueName)
        {
            string sValue = "";
            try
            {
                #region Read Registry
                RegistryKey k = null;
                switch (sRoot)
                {
                    case "LM":
                        k = Registry.LocalMachine.OpenSubKey(sKeyName);
                        break;
                    case "CU":
                        k = Registry.CurrentUser.OpenSubKey(sKeyName);
                        break;
                    default:
                        break;
                }
                if (k != null)
                {
                    var o = k.GetValue(sValueName);
                    if (o != null)
                    {
                        // ToString on a multi-string value gives the type name rather than the
                        // contents, e.g. System.String[].
                        sValue = o.ToString();
                    }
                }
                else
                {
                    sValue = "ERROR";
                }
                #endregion

            }
            catch (Exception ex)
            {
                sValue = "ERROR";
                WriteLog(
                    "API_NB_Battery",
                    "Exception",
                    "ReadRegistry",
                    "Read " + sKeyName + @"\" + sValueName + " error : " + ex.ToString()
                 );
            }
            return sValue;

        }
    }
}
