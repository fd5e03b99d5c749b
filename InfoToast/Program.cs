/*
 * Starts InfoToast: InfoToast.exe <platform> <mode> shows the suggestion toast for that mode
 * (Mobility, Balanced, Battery, by name or number) on that platform's registry key.
 */
using System;

namespace InfoToast
{
    static class Program
    {
        static void Main(string[] args)
        {
            Toast.UI_Platform = Convert.ToInt32(args[0]);
            Toast.ShowAIChargerToast_PELRAVELCenterPro((Toast.BatteryModeNumber)Enum.Parse(typeof(Toast.BatteryModeNumber), args[1], true));
        }
    }
}
