/*
 * Example host for the battery plug-in; the control-centre service that loads plug-ins can't be
 * had. It loads API_NB_Battery Optimizer.dll from its own folder through IPlugin_SDK, hands over
 * the ID, the feedback handler and the platform data (platform 3; Path_DC_Root is the first
 * argument, or this folder, which holds the notifier's stand-in), then calls MainEntry. Each line
 * of standard input is sent to Transfer_Command as ASCII and the reply printed. At the end of
 * input it calls Release and ends the process, since the plug-in's threads never end by
 * themselves.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using CS_CommonAPI;

namespace ExampleHost
{
    static class Program
    {
        static void Main(string[] args)
        {
            string sHostFolder = AppDomain.CurrentDomain.BaseDirectory;
            string sDCRoot = args.Length > 0 ? Path.GetFullPath(args[0]).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar : sHostFolder;

            IPlugin_SDK plugin = (IPlugin_SDK)Activator.CreateInstanceFrom(Path.Combine(sHostFolder, "API_NB_Battery Optimizer.dll"), "API_Dynamic.PluginClass").Unwrap();
            plugin.ComponentID(1);
            plugin.Transfer_ToAPI((iComponentID, bData) => Console.WriteLine("feedback from " + iComponentID + ": " + BitConverter.ToString(bData)));
            plugin.Transfer_StructData(new Struct_PlatformInfo
            {
                UI_Platform = 3,
                Path_Reg_Root = @"SOFTWARE\WOW6432Node\PELRAVEL\One Dragon Center",
                Path_DC_Root = sDCRoot
            });
            Console.WriteLine("MainEntry -> " + plugin.MainEntry());

            string sLine;
            while ((sLine = Console.ReadLine()) != null)
            {
                try
                {
                    byte[] bReply = plugin.Transfer_Command(Encoding.ASCII.GetBytes(sLine));
                    // Text replies (counter, JSON) are printed as text too.
                    string sText = bReply.All(b => b >= 0x20 && b < 0x7F) ? " \"" + Encoding.ASCII.GetString(bReply) + "\"" : "";
                    Console.WriteLine(sLine + " -> " + BitConverter.ToString(bReply) + sText);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(sLine + " threw " + ex);
                }
            }
            plugin.Release();
            Environment.Exit(0);
        }
    }
}
