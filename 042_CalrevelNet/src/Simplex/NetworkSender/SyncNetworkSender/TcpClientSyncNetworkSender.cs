/*
 * Sends bytes over one TCP connection with blocking writes. One TcpClient is created and
 * configured in the constructor, Open connects it, Send writes each payload in full and reports
 * its length, and any send error closes the connection.
 */
using System;
using System.Net;
using System.Net.Sockets;
using FENVAVEL.Logging;

namespace Calrevel.Net.Simplex.NetworkSender.SyncNetworkSender
{
    public class TcpClientSyncNetworkSender : ISyncNetworkSender
    {
        // fields
        private TcpClient Client { get; set; }
        private NetworkStream DataStream { get; set; }
        private static TraceQueue Log = new TraceQueue(typeof(TcpClientSyncNetworkSender));

        // constructiond
        public TcpClientSyncNetworkSender()
        {
            Client = new TcpClient();
            Client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            Client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.DontLinger, true);
            Client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            // 32 KiB send buffer. NoDelay turns off Nagle batching so small payloads go out at
            // once, and reads and writes time out after 5000 ms (5 s).
            Client.Client.SendBufferSize = 0x8000;
            Client.Client.NoDelay = true;
            Client.Client.ReceiveTimeout = 5000;
            Client.Client.SendTimeout = 5000;
        }

        // ISyncNetworkSender implementation
        public bool IsOpen
        {
            get { return Client.Connected; }
        }

        public bool Open(IPEndPoint destinationEP)
        {
            try
            {
                // Connect blocks. On any failure the error is logged and false is returned instead
                // of throwing.
                Client.Connect(destinationEP);
                DataStream = Client.GetStream();
                return true;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error opening TCP connection to {0}", destinationEP);
            }
            return false;
        }

        public void Close()
        {
            try
            {
                if (DataStream != null)
                {
                    DataStream.Close();
                    DataStream = null;
                }
                // Close disposes the TcpClient made in the constructor, so a later Open on this
                // instance cannot connect and returns false.
                Client.Close();
            }
            catch (Exception e)
            {
                Log.Warn(e, "Error closing TCP connection");
            }
        }

        public void Send(byte[] payload, Action<int> callback)
        {
            // When not connected, the payload is dropped and the callback is never called.
            if (!IsOpen) return;

            try
            {
                DataStream.Write(payload, 0, payload.Length);
                // Called only after the whole payload is written. An exception from the callback
                // itself also lands in the catch below and closes the connection.
                callback(payload.Length);
            }
            catch (Exception e)
            {
                Log.Error(e, "Error sending data over TCP connection");
                Close();
            }
        }
    }
}
