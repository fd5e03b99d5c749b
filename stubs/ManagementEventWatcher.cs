/*
 * Stand-in for WMI's registry-change events (System.Management), which Mono doesn't implement: its
 * ManagementEventWatcher throws NotImplementedException. The watcher takes Hive, KeyPath and
 * ValueName from a RegistryValueChangeEvent query and raises EventArrived on a background thread
 * each time that value changes, found by reading it every 200 ms.
 * Mono keeps HKLM in files, one values.xml a key under MONO_REGISTRY_PATH, and a process keeps its
 * own copy of a key while any handle on it is open, so a write by another process would not be
 * seen. The watcher therefore also reads the key's file, and copies each value that another
 * process changed there into this process's registry. The watchers on one key share what they last
 * read from its file, so such a change is copied once: a watcher that copied it after this process
 * had changed the value again would put the old value back. Mono drops its copy of a key for every
 * handle on it when one of them is closed, which breaks the handles other threads still use, so
 * the watcher's handle is never closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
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

        // What each key's file held when a watcher last read it, by the file's path.
        private static readonly Dictionary<string, Dictionary<string, XmlElement>> _lastStoredByFile = new Dictionary<string, Dictionary<string, XmlElement>>();

        private readonly string _keyPath;
        private readonly string _valueName;
        private readonly string _storeFile;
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
            _storeFile = Path.Combine(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") ?? "/etc/mono/registry", "LocalMachine", _keyPath.ToLowerInvariant().Replace('\\', '/'), "values.xml");
        }

        public void Start()
        {
            RegistryKey key = Registry.LocalMachine.CreateSubKey(_keyPath);
            _running = true;
            string sLast = key.GetValue(_valueName)?.ToString();
            lock (_lastStoredByFile)
            {
                if (!_lastStoredByFile.ContainsKey(_storeFile))
                {
                    _lastStoredByFile[_storeFile] = ReadStoredValues() ?? new Dictionary<string, XmlElement>();
                }
            }
            new Thread(() =>
            {
                while (_running)
                {
                    Thread.Sleep(200);
                    ImportStoredChanges(key);
                    string sNow = key.GetValue(_valueName)?.ToString();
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

        /// <summary>
        /// The key's values as stored in its file, by name; null while the file is missing or
        /// being written.
        /// </summary>
        private Dictionary<string, XmlElement> ReadStoredValues()
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(_storeFile);
                return doc.DocumentElement.ChildNodes.OfType<XmlElement>().ToDictionary(value => value.GetAttribute("name"));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Copies each string or DWord value whose stored text changed since a watcher on the key
        /// last read its file, and differs from this process's, into this process's registry; a
        /// change that this process stored itself is already there.
        /// </summary>
        private void ImportStoredChanges(RegistryKey key)
        {
            lock (_lastStoredByFile)
            {
                Dictionary<string, XmlElement> stored = ReadStoredValues();
                if (stored == null)
                {
                    return;
                }
                Dictionary<string, XmlElement> lastStored = _lastStoredByFile[_storeFile];
                foreach (XmlElement value in stored.Values)
                {
                    string sName = value.GetAttribute("name");
                    if ((lastStored.TryGetValue(sName, out XmlElement last) && last.InnerText == value.InnerText) || key.GetValue(sName)?.ToString() == value.InnerText)
                    {
                        continue;
                    }
                    if (value.GetAttribute("type") == "int")
                    {
                        key.SetValue(sName, Int32.Parse(value.InnerText), RegistryValueKind.DWord);
                    }
                    else if (value.GetAttribute("type") == "string")
                    {
                        key.SetValue(sName, value.InnerText, RegistryValueKind.String);
                    }
                }

                _lastStoredByFile[_storeFile] = stored;
            }
        }
    }
}
