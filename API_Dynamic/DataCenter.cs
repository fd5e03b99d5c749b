/*
 * Static state the plugin class fills from host calls and reads back when handling commands.
 */
using CS_CommonAPI;
using System.Management;

namespace API_Dynamic
{
    internal static class DataCenter
    {

        internal static int ComponentID;
        internal static string ComponentName = "Battery";
        internal static string[] DisplayName = new string[] { "Battery Master" };

        internal static Struct_PlatformInfo PlatformInfo;
        internal static C_Battery _battery = null;
        internal static bool Running = true;


        internal static CommandHandler Transfer_ToAPI = null;


        /// <summary>
        /// Eight-byte header that Transfer_Command compares against to recognise a version message.
        /// </summary>
        internal static byte[] CMD_SendUWP_Version = new byte[] { 0x5, 0x3, 0x1, 0x8, 0x7, 0x00, 0x00, 0x6 };


    }

}
