/*
 * Stand-in for the client of the centre's usage-statistics service, which isn't here. It sends the
 * bytes over TCP to a service on this machine's loopback, on the port it is given, and returns the
 * bytes of the reply. Nothing listening there is an error that the caller handles.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace PelravelClientService
{
    public static class C_Client
    {
        /// <summary>
        /// Sends bData, closes the sending side, and reads the reply until the service closes.
        /// </summary>
        public static byte[] SendData(int iPort, byte[] bData)
        {
            using (TcpClient client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, iPort);
                NetworkStream stream = client.GetStream();
                stream.Write(bData, 0, bData.Length);
                client.Client.Shutdown(SocketShutdown.Send);
                using (MemoryStream ms = new MemoryStream())
                {
                    stream.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }
    }
}
