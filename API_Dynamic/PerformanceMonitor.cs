/*
 * Collects battery data and reads or changes the embedded controller's charge-mode byte. The
 * battery percentage comes from the Windows Forms power status and is mirrored into a
 * Define_MonitoringData object, which GetAllPerfMon serializes with C_JSON.JSONSerializer. EC
 * access takes one of two routes, chosen by the WMI ACPI library's major version: version 2 and
 * later use its Get_Data and Set_Data methods, while older versions use the named-pipe client's
 * memory calls. Mode writes read the current byte, keep its top bit and replace the low seven bits
 * with the target percentage. Calibration runs an executable through the pipe client's service
 * call, passing the UILCID registry value.
 */
using System;
using MSIWMIACPI2;
using System.Windows.Forms;
using NamedPipeClientLib;
using CS_CommonAPI;
using System.IO;
using System.Diagnostics;


namespace API_Dynamic
{
    internal class PerformanceMonitor
    {

        /// <summary>
        /// Created once and reused, so every GetAllPerfMon call serializes this same instance and
        /// values set earlier persist between calls.
        /// </summary>
        private Define_MonitoringData _monitoringData = new Define_MonitoringData();

        private WmiAcpiLib2 _wmiAcpiLib = new WmiAcpiLib2();

        private bool isConnectedToApService = false;


        private int _batteryLifePercent = 0;
        public int BatteryLifePercent
        {
            get { return _batteryLifePercent; }
            // Writing the property also copies the value into _monitoringData, which is how
            // UpdateAll's reading reaches the serialized output.
            set { _batteryLifePercent = value; if (_monitoringData != null) _monitoringData.BatteryLifePercent = value; }
        }


        /// <summary>
        /// Last EC byte read. ReadECBatteryMemory returns this cached value, so it starts at 0 and
        /// keeps the previous reading when a version-2 read fails.
        /// </summary>
        private uint _ECBatteryMemory = 0;
        public uint ECBatteryMemory
        {
            get { return _ECBatteryMemory; }
            set { _ECBatteryMemory = value; }
        }

        private bool _ECBatteryModeWriteSuccess = false;
        public bool ECBatteryModeWriteSuccess
        {
            get { return _ECBatteryModeWriteSuccess; }
            set { _ECBatteryModeWriteSuccess = value; }
        }

        /// <summary>
        /// Refreshes first, so each call serializes current data.
        /// </summary>
        public String GetAllPerfMon()
        {
            UpdateAll();
            return C_JSON.JSONSerializer<Define_MonitoringData>(_monitoringData);
        }

		/// <summary>
		/// On the WMI path only Data[0] is kept, and only when Flag is 1. On the pipe path, what
		/// ReadMemory returns is kept only when it reports success.
		/// </summary>
		public uint ReadECBatteryMemory()
        {
            bool isReadMemorySuccess = false;
            if (_wmiAcpiLib.WmiMajorVersion >= 2)
            {
                WmiAcpiLib2.InvokeResults output = _wmiAcpiLib.InvokeWmiMethod(WmiAcpiLib2.Methods.Get_Data, 0xD7, new byte[1] { 0x00 });

                isReadMemorySuccess = output.Flag == 1;

                if (isReadMemorySuccess)
                {
                    ECBatteryMemory = output.Data[0];
                }

            }
            else
            {
                var readMemory = NativeNamedPipeClient.ReadMemory(0xFC0008EF, out isReadMemorySuccess);

                if (isReadMemorySuccess)
                {
                    ECBatteryMemory = readMemory;
                }
            }
            return ECBatteryMemory;
            
        }



        /// <summary>
        /// Uses the same version test as ReadECBatteryMemory, so reads and writes go through the
        /// same access path.
        /// </summary>
        public bool WriteECBatteryMode(BatteryMode batteryMode)
        {
            if (_wmiAcpiLib.WmiMajorVersion >= 2)
            {
                writeLog("WmiMajorVersion>=2");
                return WriteECBatteryMode_WMIACPI_2(batteryMode);
            }
            else
            {
                writeLog("WmiMajorVersion<2");
                return WriteECBatteryMode_WMIACPI_1(batteryMode);
            }

        }

        /// <summary>
        /// Read-modify-write: the byte is read first so its top bit can be kept. A failed read
        /// returns false before anything is written and leaves ECBatteryModeWriteSuccess unchanged.
        /// </summary>
        private bool WriteECBatteryMode_WMIACPI_2(BatteryMode batteryMode)
        {

            WmiAcpiLib2.InvokeResults output = _wmiAcpiLib.InvokeWmiMethod(WmiAcpiLib2.Methods.Get_Data, 0xD7, new byte[1] { 0x00 });

            var isReadMemorySuccess = output.Flag == 1;

            bool isWriteMemorySuccess = false;


            if (!isReadMemorySuccess)
            {
                writeLog("_wmiAcpiLib.InvokeWmiMethod(WmiAcpiLib2.Methods.Get_Data, 0xD7, new byte[1]) failed");
                return false;
            }


            var readMemory = output.Data[0];


            // Low seven bits, the part replaced below; e.g. readMemory 0xD0 (208) gives 208 & 127
            // = 80.
            var origBatteryLifePercent = (byte)(readMemory & 127);


            byte[] writeData = new byte[1] { 0x00 };

            // A mode outside the three cases writes nothing and reports false.
            switch (batteryMode)
            {
                case BatteryMode.BestForMobility:
                    {
                        #region BestForMobility
                        writeLog("100% start");

                        // Subtracting the old low bits and adding the target keeps bit 7.
                        // Continuing the example, 208 - 80 + 100 = 228 (0xE4): the top bit is
                        // still set and the low bits are now 100. Targets must stay below 128 or
                        // they would carry into bit 7.
                        writeData[0] = (byte)(readMemory - origBatteryLifePercent + 100);

                        isWriteMemorySuccess = _wmiAcpiLib.InvokeWmiMethod(WmiAcpiLib2.Methods.Set_Data, 0xD7, writeData).Flag == 1;

                        writeLog("100% end - set_data : " + isWriteMemorySuccess.ToString());
                        break;
                        #endregion
                    }
                case BatteryMode.Balanced:
                    {
                        #region Balanced
                        writeLog("80% start");

                        writeData[0] = (byte)(readMemory - origBatteryLifePercent + 80);

                        isWriteMemorySuccess = _wmiAcpiLib.InvokeWmiMethod(WmiAcpiLib2.Methods.Set_Data, 0xD7, writeData).Flag == 1;

                        writeLog("80% end - set_data : " + isWriteMemorySuccess.ToString());
                        break;
                        #endregion
                    }
                case BatteryMode.BestForBattery:
                    {
                        #region BestForBattery
                        writeLog("60% start");

                        writeData[0] =  (byte)(readMemory - origBatteryLifePercent + 60);

                        isWriteMemorySuccess = _wmiAcpiLib.InvokeWmiMethod(WmiAcpiLib2.Methods.Set_Data, 0xD7, writeData).Flag == 1;

                        writeLog("60% end - set_data : " + isWriteMemorySuccess.ToString());

                        break;
                        #endregion
                    }
            }

            // Stored so callers reading the property see the same result as the return value.
            ECBatteryModeWriteSuccess = isWriteMemorySuccess;
            return ECBatteryModeWriteSuccess;

        }

        /// <summary>
        /// Same read-modify-write as the version-2 route, but through the pipe client's memory
        /// calls. The low bits are computed before the success check but are used only after it
        /// passes.
        /// </summary>
        private bool WriteECBatteryMode_WMIACPI_1(BatteryMode batteryMode)
        {

            bool isReadMemorySuccess = false;

            var readMemory = NativeNamedPipeClient.ReadMemory(0xFC0008EF, out isReadMemorySuccess);


            var origBatteryLifePercent = readMemory & 127;

            bool isWriteMemorySuccess = false;


            if (!isReadMemorySuccess)
            {
                writeLog("NativeNamedPipeClient.ReadMemory(0xFC0008EF) failed");
                return false;
            }


            switch (batteryMode)
            {
                case BatteryMode.BestForMobility:
                    {
                        #region BestForMobility
                        writeLog("100%");
                        isWriteMemorySuccess = NativeNamedPipeClient.WriteMemory(0xFC0008EF, readMemory - origBatteryLifePercent + 100);
 
                        break;
                        #endregion
                    }
                case BatteryMode.Balanced:
                    {
                        #region Balanced
                        writeLog("80%");
                        isWriteMemorySuccess = NativeNamedPipeClient.WriteMemory(0xFC0008EF, readMemory - origBatteryLifePercent + 80);
                        break;
                        #endregion
                    }
                case BatteryMode.BestForBattery:
                    {
                        #region BestForBattery
                        writeLog("60%");
                        isWriteMemorySuccess = NativeNamedPipeClient.WriteMemory(0xFC0008EF, readMemory - origBatteryLifePercent + 60);
                        break;
                        #endregion
                    }
            }

            ECBatteryModeWriteSuccess = isWriteMemorySuccess;
            return ECBatteryModeWriteSuccess;
        }





        /// <summary>
        /// PowerStatus.BatteryLifePercent is a fraction from 0 to 1. Multiplying by 100 and casting
        /// truncates toward zero, e.g. 0.87 becomes 87.
        /// </summary>
        public void UpdateAll()
        {
            //Get Battery Life Percent
            BatteryLifePercent = (int)(SystemInformation.PowerStatus.BatteryLifePercent * 100);
        }

        /// <summary>
        /// Connects to the named-pipe server, passing IntPtr.Zero, and records whether that call
        /// reported success.
        /// </summary>
        public void DoInit()
        {
            isConnectedToApService = NativeNamedPipeClient.ConnectNamedPipeServer(IntPtr.Zero);
        }


        /// <summary>
        /// Tries the first install path, then the second. When neither file exists, nothing is
        /// launched and no error is reported. The launch goes through the pipe client's service
        /// call rather than Process.Start, with the UILCID value as the only argument.
        /// </summary>
        public void ExecuteBatteryCalibration()
        {
            var sPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFilesX86) + @"\PELRAVEL\PELRAVEL NBFoundation Service\PELRAVELBatteryCalibration.exe";
            if (!File.Exists(sPath))
            {
                sPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFilesX86) + @"\PELRAVEL\Battery Calibration\PELRAVELBatteryCalibration.exe";
            }

            int processID = -1;
            bool isSuccessfully = true;

            if (File.Exists(sPath))
            {
                ProcessStartInfo processStartInfo = new ProcessStartInfo();

                processStartInfo.FileName = sPath;

                processStartInfo.Arguments = ReadUILCIDFromRegistry().ToString();
                writeLog("processStartInfo.Arguments : " + processStartInfo.Arguments);

                NativeNamedPipeClient.RunExecutableByService(processStartInfo, out processID, out isSuccessfully);
            }



        }

        /// <summary>
        /// Reads UILCID from the battery-mode HKLM key through the pipe client. If the read fails,
        /// it writes 1033 there and returns it, so later calls find a value. A non-numeric value
        /// makes Convert throw, and the catch returns 1033 without writing. A successful read of a
        /// null string gives 0, since Convert.ToInt32 returns 0 for null.
        /// </summary>
        private int ReadUILCIDFromRegistry()
        {
            try
            {
                string sRetValue = null;

                bool isSuccessfully = false;

                sRetValue = NativeNamedPipeClient.ReadRegistry(NativeNamedPipeClient.RegistryRoot.HKEY_LOCAL_MACHINE, API_Dynamic.C_Battery.sBatteryModeKeyName_LM, "UILCID", out isSuccessfully);

                if (isSuccessfully)
                {
                    return Convert.ToInt32(sRetValue);
                }
                else
                {
                    sRetValue = "1033";
                    NativeNamedPipeClient.WriteRegistry(NativeNamedPipeClient.RegistryRoot.HKEY_LOCAL_MACHINE, API_Dynamic.C_Battery.sBatteryModeKeyName_LM, "UILCID", sRetValue);
                    return 1033;

                }
            }
            catch (Exception)
            {
                return 1033;
            }

        }


        void writeLog(string sLog)
        {
        }

    }
}
