/*
 * The centre's usage-statistics service, for the tests: it listens on loopback port 9999, which
 * the plug-in sends to, records each message and answers it with one byte.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Tests
{
    sealed class StatisticsService : IDisposable
    {
        public readonly List<byte[]> Received = new List<byte[]>();
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 9999);

        public StatisticsService(byte bReply)
        {
            _listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        using (TcpClient client = _listener.AcceptTcpClient())
                        using (MemoryStream ms = new MemoryStream())
                        {
                            client.GetStream().CopyTo(ms);
                            lock (Received)
                            {
                                Received.Add(ms.ToArray());
                            }
                            client.GetStream().Write(new[] { bReply }, 0, 1);
                        }
                    }
                }
                catch (Exception)
                {
                    // The listener was stopped.
                }
            }) { IsBackground = true }.Start();
        }

        public string Text(int iMessage)
        {
            return Encoding.ASCII.GetString(Received[iMessage], 8, Received[iMessage].Length - 8);
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }

    /// <summary>
    /// A process named DCv2, as the plug-in looks for: a copy of sleep under that name, ended when
    /// disposed.
    /// </summary>
    sealed class Dcv2 : IDisposable
    {
        private readonly Process _process;

        public Dcv2()
        {
            string sPath = Path.Combine(Path.GetTempPath(), "battery-tests-dcv2", "DCv2");
            Directory.CreateDirectory(Path.GetDirectoryName(sPath));
            File.Copy("/bin/sleep", sPath, true);
            _process = Process.Start(sPath, "60");
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
        }
    }
}
