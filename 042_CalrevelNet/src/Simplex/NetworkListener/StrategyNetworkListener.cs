using System;
using System.Net;
using System.Threading;

namespace Calrevel.Net.Simplex.NetworkListener
{
    /// <summary>
    /// Handles bootstrapping the low-level NetworkListening technology
    /// </summary>
    public class StrategyNetworkListener : INetworkListener
    {
        // fields
        private bool Listening { get; set; }
        private IPEndPoint LocalEndPoint { get; set; }
        private IListeningStrategy ListeningStrategy { get; set; }
        private readonly object listenLock = new object();

        // construction
        public StrategyNetworkListener(IPEndPoint localEndPoint, IListeningStrategy listeningStrategy)
        {
            LocalEndPoint = localEndPoint;
            ListeningStrategy = listeningStrategy;
        }

        // INetworkListener implementation
        public void Listen(Action<byte[], IPEndPoint, IPEndPoint> callback)
        {
            // Indicate that we want to listen forever.
            Listening = true;

            // Begin listening
            ListeningStrategy.StartListen(ListenCallback, callback);
        }

        public void Stop()
        {
            lock (listenLock)
            {
                Listening = false;
                ListeningStrategy.StopListen();
            }
        }

        #region internal
        /// <summary>
        /// Handles one completed receive and then starts the next, until Stop clears Listening.
        /// </summary>
        private void ListenCallback(IAsyncResult result)
        {
            // Stop if we're no longer supposed to be listening
            if (!Listening) { return; }

            // continue the data transfer
            try
            {
                CompleteListen(result, false);
            }
            catch (Exception)
            {
                // keep the receive loop alive; this packet is dropped
            }

            // Setup for the next loop
            lock (listenLock)
            {
                if (!Listening) { return; }
                ListeningStrategy.StartListen(ListenCallback, GetCallbackFromAsyncState(result));
            }
        }

        private void CompleteListen(IAsyncResult result, bool startAsync)
        {
            // see if we're still running
            if (!Listening) { return; }
     
            // I've found that the network stack runs much faster when the ListenCallback
            // is not hijacked due to a complex operation.
            // I originally didn't have this, but found that if a callback took too long,
            // then the network listeners never got notified of new data.  The result was
            // that the fast sending computer could indefinite postpone the reciever.
            // However, if I simply test for the start of an asynchronous completion, then
            // the infinite postponement goes away and no UDP packets are discarded.
            if (startAsync)
            {
                // When startAsync is set, processing moves to the thread pool so a slow callback
                // does not hold up the receive loop. Here it is always called with false.
                ThreadPool.QueueUserWorkItem((i) => CompleteListen(result, false));
                return;
            }

            // callback
            Action<byte[], IPEndPoint, IPEndPoint> callback = GetCallbackFromAsyncState(result);

            // read out the data, then invoke the callback
            ListeningStrategy.ReadDataAndRemoteEndPointFromAsyncResult(result, LocalEndPoint, (DataEndPoint data) =>
            {
                callback(data.Data, data.EndPoint, LocalEndPoint);
            });
        }

        private Action<byte[], IPEndPoint, IPEndPoint> GetCallbackFromAsyncState(IAsyncResult result)
        {
            return (Action<byte[], IPEndPoint, IPEndPoint>)result.AsyncState;
        }
        #endregion
    }
}
