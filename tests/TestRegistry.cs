/*
 * The registry the tests and the programs they start share: Mono keeps HKLM in files under
 * MONO_REGISTRY_PATH, here a temporary folder set before this process first uses the registry.
 * Every key is opened for one call and closed, so Mono reads what another process stored.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    static class TestRegistry
    {
        public const string BatteryKey = @"SOFTWARE\WOW6432Node\PELRAVEL\One Dragon Center\Component\Battery Optimizer";
        public const string NBKey = @"SOFTWARE\WOW6432Node\PELRAVEL\One Dragon Center\NB";
        public const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

        public static readonly string StorePath = Path.Combine(Path.GetTempPath(), "battery-tests-registry-" + Guid.NewGuid().ToString("N"));

        static TestRegistry()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", StorePath);
        }

        /// <summary>
        /// Removes every value the programs use.
        /// </summary>
        public static void Reset()
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\WOW6432Node\PELRAVEL", false);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RunKey))
            {
                key.DeleteValue("PELRAVEL_AI_Battery", false);
            }
        }

        public static void Write(string sKeyName, string sValueName, object oValue)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(sKeyName))
            {
                key.SetValue(sValueName, oValue);
            }
        }

        public static string Read(string sKeyName, string sValueName)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(sKeyName))
            {
                return key?.GetValue(sValueName)?.ToString();
            }
        }
    }
}
