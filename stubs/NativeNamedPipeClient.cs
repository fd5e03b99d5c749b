/*
 * Stand-in for the client of the privileged service that the programs reach through a named pipe;
 * the service isn't here. Registry reads and writes go to this machine's registry, EC memory reads
 * and writes to bytes held in memory for the process (0 at start), and programs are started
 * directly. Registry keys are left open, as the plug-in leaves its own: under Mono, closing one
 * handle on a key breaks the handles on it that other threads still use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace NamedPipeClientLib
{
    public static class NativeNamedPipeClient
    {
        public enum RegistryRoot
        {
            HKEY_LOCAL_MACHINE
        }

        private static readonly Dictionary<uint, byte> _ecMemory = new Dictionary<uint, byte>();

        /// <summary>
        /// The service runs in this process, so there is nothing to connect to.
        /// </summary>
        public static bool ConnectNamedPipeServer(IntPtr hWnd)
        {
            return true;
        }

        public static uint ReadMemory(uint uAddress, out bool bSuccess)
        {
            lock (_ecMemory)
            {
                _ecMemory.TryGetValue(uAddress, out byte bValue);
                bSuccess = true;
                return bValue;
            }
        }

        /// <summary>
        /// Writes the low byte of uValue.
        /// </summary>
        public static bool WriteMemory(uint uAddress, uint uValue)
        {
            lock (_ecMemory)
            {
                _ecMemory[uAddress] = (byte)uValue;
                return true;
            }
        }

        /// <summary>
        /// The value as text; bSuccess is false, and the text null, when the key or the value is
        /// missing.
        /// </summary>
        public static string ReadRegistry(RegistryRoot root, string sKeyName, string sValueName, out bool bSuccess)
        {
            object oValue = Registry.LocalMachine.OpenSubKey(sKeyName)?.GetValue(sValueName);
            bSuccess = oValue != null;
            return oValue?.ToString();
        }

        /// <summary>
        /// Writes a string value, creating the key when missing.
        /// </summary>
        public static bool WriteRegistry(RegistryRoot root, string sKeyName, string sValueName, string sValue)
        {
            try
            {
                Registry.LocalMachine.CreateSubKey(sKeyName).SetValue(sValueName, sValue, RegistryValueKind.String);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static void RunExecutableByService(ProcessStartInfo processStartInfo, out int processID, out bool isSuccessfully)
        {
            try
            {
                // The service is given Windows paths; here they take this system's separator.
                processStartInfo.FileName = processStartInfo.FileName.Replace('\\', Path.DirectorySeparatorChar);
                processStartInfo.UseShellExecute = false;
                using (Process process = Process.Start(processStartInfo))
                {
                    processID = process.Id;
                    isSuccessfully = true;
                }
            }
            catch (Exception)
            {
                processID = -1;
                isSuccessfully = false;
            }
        }
    }
}
