/*
 * Receives UDP datagrams on port 7236 and appends each payload, minus its first 12 bytes, to a
 * transport-stream file on disk. Startup removes the previous file and arms an asynchronous
 * receive loop, and Cleanup ends it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using FENVAVEL.Logging;

namespace Calrevel.Wifi.WFD
{

    public class UDPMiracastSink
    {
        UdpClient udpClient;
        public bool Startup()
        {
            if (File.Exists("c:\\data\\android.ts"))
            {
                File.Delete("c:\\data\\android.ts");
            }
            // ReuseAddress is set before Bind so the port can be shared with other sockets bound
            // to it.
            IPEndPoint ep = new IPEndPoint(IPAddress.Any, 7236);
            udpClient = new UdpClient();
            udpClient.Client.SetSocketOption(
            SocketOptionLevel.Socket,
            SocketOptionName.ReuseAddress, true);
            udpClient.ExclusiveAddressUse = false;
            udpClient.Client.Bind(ep);
            udpClient.BeginReceive(ReceiveCallback, null);
            return true;
        }


        void ReceiveCallback(IAsyncResult ar)
        {
            try
            {
                IPEndPoint end = null;
                var data = udpClient.EndReceive(ar, ref end);
                // Datagrams of 12 bytes or fewer are dropped. A 1328-byte datagram appends 1316
                // bytes, starting at offset 12.
                if (data.Length > 12)
                {
                    // The file is opened and closed for every datagram, so data already written
                    // stays on disk if the loop stops.
                    using (BinaryWriter writer = new BinaryWriter(File.Open("c:\\data\\android.ts", FileMode.Append)))
                    {
                        writer.Write(data, 12, data.Length - 12);
                    }
                }
                // The next receive is only armed after a datagram has been handled. Any exception
                // skips this line, ending the loop without notice.
                udpClient.BeginReceive(ReceiveCallback, null);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Shutdown and Close each swallow their own exceptions, so udpClient is always cleared and
        /// Cleanup can be called again.
        /// </summary>
        public void Cleanup()
        {
            if (udpClient != null)
            {
                try
                {
                    udpClient.Client.Shutdown(SocketShutdown.Both);
                }
                catch (Exception)
                {
                }

                try
                {
                    udpClient.Close();
                }
                catch (Exception)
                {
                }
                udpClient = null;
            }
        }
    }//end class UDPMiracastSink

} // end namespace Calrevel.Wifi.WFD
