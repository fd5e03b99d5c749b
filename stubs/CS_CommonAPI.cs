/*
 * Stand-in for the control-centre host's SDK (CS_CommonAPI), which can't be had here. It holds only
 * what the plug-in calls: the plug-in interface and the types it passes, a byte comparison, a
 * data-contract JSON serializer and a program launcher.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace CS_CommonAPI
{
    /// <summary>
    /// Feedback channel the host hands to a plug-in.
    /// </summary>
    public delegate void CommandHandler(int ComponentID, byte[] Data);

    public enum USBEventType
    {
    }

    public enum PowerEventType
    {
    }

    /// <summary>
    /// What the host tells a plug-in about the platform it runs on.
    /// </summary>
    public struct Struct_PlatformInfo
    {
        public int UI_Platform;
        /// <summary>
        /// HKLM key of the control centre, without a trailing backslash.
        /// </summary>
        public string Path_Reg_Root;
        /// <summary>
        /// Folder of the control centre's programs, ending in a separator.
        /// </summary>
        public string Path_DC_Root;
    }

    /// <summary>
    /// The calls a host makes on a plug-in.
    /// </summary>
    public interface IPlugin_SDK
    {
        void ComponentID(int ID);
        string ComponentName();
        string[] DisplayName();
        int MainEntry();
        void Release();
        void Transfer_StructData(Struct_PlatformInfo PlatformInfo);
        byte[] Transfer_Command(byte[] SourceData);
        void Transfer_ToAPI(CommandHandler FeedBackHandler);
        void USB_Event_Arrived(USBEventType EventType, string DeviceID);
        void Power_Event_Arrived(PowerEventType EventType);
        void ProcessChange_Event_Arrived(string Type, string Process_Name, int Process_ID);
    }

    public static class C_API
    {
        /// <summary>
        /// Compares iLength bytes of both arrays from iStart, like memcmp: 0 when they are equal,
        /// otherwise the difference of the first bytes that differ. An array too short throws.
        /// </summary>
        public static int CompareBytes(byte[] bFirst, byte[] bSecond, int iStart, int iLength)
        {
            for (int i = iStart; i < iStart + iLength; i++)
            {
                if (bFirst[i] != bSecond[i])
                {
                    return bFirst[i] - bSecond[i];
                }
            }
            return 0;
        }
    }

    public static class C_JSON
    {
        /// <summary>
        /// Serializes a data contract to JSON text.
        /// </summary>
        public static string JSONSerializer<T>(T tObject)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(ms, tObject);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }
    }
}

namespace CS_CommonAPI.Manager
{
    public static class C_Task
    {
        /// <summary>
        /// Starts a program with its arguments, and waits up to iTimeout ms (0: without limit)
        /// when bWaitForExit is set. A program that can't be started is reported on standard error
        /// and gives false; nothing is thrown.
        /// </summary>
        public static bool ExecuteTask(string sFileName, string sArguments, bool bWaitForExit, int iTimeout)
        {
            try
            {
                using (Process process = Process.Start(new ProcessStartInfo(sFileName, sArguments) { UseShellExecute = false }))
                {
                    if (bWaitForExit)
                    {
                        return process.WaitForExit(iTimeout > 0 ? iTimeout : -1);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("ExecuteTask: can't start " + sFileName + " : " + ex.Message);
                return false;
            }
        }
    }
}
