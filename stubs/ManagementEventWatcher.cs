/*
 * Stand-in for WMI's registry-change events (System.Management), which Mono doesn't implement: its
 * ManagementEventWatcher throws NotImplementedException. The watcher takes Hive, KeyPath and
 * ValueName from a RegistryValueChangeEvent query and raises EventArrived on a background thread
 * each time that value changes, found by reading it every 200 ms.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace System.Management
{
    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class EventArrivedEventArgs : EventArgs
    {
    }

    public class WqlEventQuery
    {
        public string QueryString { get; private set; }

        public WqlEventQuery(string sQuery)
        {
            QueryString = sQuery;
        }
    }

    public class ManagementEventWatcher : IDisposable
    {
        public event EventArrivedEventHandler EventArrived;

        private readonly string _keyPath;
        private readonly string _valueName;
        private volatile bool _running;

        public ManagementEventWatcher(WqlEventQuery query)
        {
            if (!Regex.IsMatch(query.QueryString, @"Hive\s*=\s*'HKEY_LOCAL_MACHINE'"))
            {
                throw new NotSupportedException("Only HKEY_LOCAL_MACHINE is watched: " + query.QueryString);
            }
            // WQL doubles each backslash inside a string literal.
            _keyPath = Regex.Match(query.QueryString, @"KeyPath\s*=\s*'([^']*)'").Groups[1].Value.Replace(@"\\", @"\");
            _valueName = Regex.Match(query.QueryString, @"ValueName\s*=\s*'([^']*)'").Groups[1].Value;
        }

        public void Start()
        {
            _running = true;
            string sLast = ReadValue();
            new Thread(() =>
            {
                while (_running)
                {
                    Thread.Sleep(200);
                    string sNow = ReadValue();
                    if (_running && sNow != sLast)
                    {
                        sLast = sNow;
                        EventArrived?.Invoke(this, new EventArrivedEventArgs());
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _running = false;
        }

        public void Dispose()
        {
            Stop();
        }

        private string ReadValue()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(_keyPath))
            {
                return key?.GetValue(_valueName)?.ToString();
            }
        }
    }
}
