/*
 * Runs a TCP server that accepts connections on a dedicated thread and reads each connection on
 * the thread pool, passing every received chunk with its remote and local endpoints to one
 * callback. Listen starts the accept loop, and each accepted client gets its own TcpReader, which
 * chains asynchronous reads and copies each chunk out of a reused buffer. Stop, called by the
 * caller or by the accept loop as it ends, clears the shared Listening flag and stops the
 * listener, which breaks a blocking accept. Readers close only their own connection, on end of
 * stream or error; Stop does not close connections already accepted.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using FENVAVEL.Logging;

namespace Calrevel.Net.Simplex.NetworkListener
{
    public class TcpListenerNetworkListener : INetworkListener
    {
        private bool Listening { get; set; }
        private TcpListener Listener { get; set; }
        
        private static TraceQueue Log = new TraceQueue(typeof(TcpListenerNetworkListener));

        public TcpListenerNetworkListener(IPEndPoint listeningEP)
        {
            Listening = false;
            Listener = new TcpListener(listeningEP);
            // 2 MiB (0x200000 bytes) receive buffer on the listening socket.
            Listener.Server.ReceiveBufferSize = 0x200000;
        }

        #region INetworkListener implementation
        public void Listen(Action<byte[], IPEndPoint, IPEndPoint> callback)
        {
            new Thread(() => Server(callback))
            {
                Name = String.Format("TcpListenerNetworkListener : {0}", Listener.LocalEndpoint)
            }.Start();
        }
        #endregion

        #region internal
        private void Server(Action<byte[], IPEndPoint, IPEndPoint> callback)
        {
            try
            {
                // Listener also serves as the lock shared with Stop, so starting and stopping
                // cannot interleave.
                lock (Listener)
                {
                    Listening = true;
                    Listener.Start();
                }

                while (Listening)
                {
                    // Declared inside the loop so each queued work item captures its own client
                    // rather than a variable later overwritten.
                    TcpClient client;
                    try
                    {
                        client = Listener.AcceptTcpClient();
                    }
                    catch (SocketException ex) when (Listening && ex.SocketErrorCode != SocketError.Interrupted)
                    {
                        // A client that fails before its accept completes ends only that accept.
                        LogError(ex);
                        // Only failures of a single accept while still listening are skipped.
                        // After Stop, or on Interrupted, the exception falls to the outer handlers
                        // and the loop ends.
                        continue;
                    }

                    // Multithreaded server.
                    ThreadPool.QueueUserWorkItem(
                        (o) =>
                        {
                            new TcpReader(client, callback).Begin();
                        }
                    );
                }
            }
            catch (SocketException ex)
            {
                // Interrupted is treated as the normal end of a blocking accept broken by Stop, so
                // it is only traced.
                if (ex.SocketErrorCode == SocketError.Interrupted)
                {
                    Log.Trace("AcceptTcpClient interrupted.");
                }
                else
                {
                    LogError(ex);
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
            finally
            {
                // Stop runs on every exit path, so a loop that dies on an error leaves the
                // listener stopped. After an explicit Stop, this call does nothing.
                Stop();
            }
        }

        private static void LogError(Exception ex)
        {
            Log.Error(ex, "Error while listening for TCP clients");
        }

        public void Stop()
        {
            lock (Listener)
            {
                // Makes Stop idempotent: only the first call stops the listener.
                if (!Listening) { return; }

                Listening = false;
                Listener.Stop();
            }
        }
        #endregion
    }

    internal class TcpReader
    {
        private byte[] Buffer { get; set; }
        private TcpClient Client { get; set; }
        private Action<byte[], IPEndPoint, IPEndPoint> Callback { get; set; }
        private NetworkStream Stream { get; set; }

        private static TraceQueue Log = new TraceQueue(typeof(TcpReader));

        public TcpReader(TcpClient client, Action<byte[], IPEndPoint, IPEndPoint> callback)
        {
            // 64 KiB (0x10000) read buffer per connection, reused for every read.
            Buffer = new byte[0x10000];
            Client = client;
            Callback = callback;
        }

        public void Begin()
        {
            // Called by the .NET ThreadPool.  This call, executed within the
            // child thread, serves two purposes:  1) Let the parent thread get
            // back to accepting more clients, 2) Perform blocking socket reads.
            try
            {
                Stream = Client.GetStream();
                Read();
            }
            catch (Exception e)
            {
                Log.Error(e, "Error reading TCP stream");
                Cleanup();
            }
        }

        private void Read()
        {
            IAsyncResult result;
            do
            {
                result = Stream.BeginRead(Buffer, 0, Buffer.Length, ReadCallback, null);
                // When BeginRead finishes synchronously, the chunk is handled here in a loop
                // rather than from ReadCallback, which keeps the stack flat while data is already
                // waiting. Otherwise ReadCallback continues the chain.
                if (!result.CompletedSynchronously) { return; }
            }
            while (EndRead(result));
        }

        private void ReadCallback(IAsyncResult r)
        {
            try
            {
                // Synchronous completions are already handled by the loop in Read; processing them
                // here as well would deliver each chunk twice.
                if (r.CompletedSynchronously) { return; }
                if (EndRead(r)) { Read(); }
            }
            catch (Exception e)
            {
                Log.Error(e, "Error in TCP read callback");
                Cleanup();
            }
        }

        private bool EndRead(IAsyncResult r)
        {
            try
            {
                int bytesRead = Stream.EndRead(r);
                // Zero bytes means the peer closed its side.
                if (0 == bytesRead) { Cleanup(); return false; }
                byte[] bytes = new byte[bytesRead];
                // Copied into an exact-size array because Buffer is overwritten by the next read;
                // for example, a 300-byte read yields a 300-byte array.
                Array.Copy(Buffer, bytes, bytesRead);
                // An exception thrown by the callback is caught below and closes this connection.
                Callback(bytes, Client.Client.RemoteEndPoint as IPEndPoint, Client.Client.LocalEndPoint as IPEndPoint);
                return true;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error in TCP end read");
                Cleanup();
                return false;
            }
        }

        private void Cleanup()
        {
            // Nulling the fields makes a repeated Cleanup do nothing.
            if (Stream != null) { Stream.Close(); }
            Stream = null;

            if (Client != null) { Client.Close(); }
            Client = null;
        }
    }
}
