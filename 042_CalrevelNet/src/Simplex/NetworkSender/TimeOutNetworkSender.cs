using System;
using System.Net;
using System.Timers;

namespace Calrevel.Net.Simplex.NetworkSender
{
    /// <summary>
    /// Timeout is in seconds; zero or less turns the timeout off.
    /// </summary>
    public class TimeoutNetworkSender : INetworkSender
    {
        // fields
        private INetworkSender NetworkSender { get; set; }
        private double Timeout { get; set; }

        // construction
        public TimeoutNetworkSender(INetworkSender networkSender, double timeout) 
        {
            NetworkSender = networkSender;
            Timeout = timeout;
        }

        // INetworkSender implementation
        public void Send(byte[] payload, Action<int> callback)
        {
            // if this network sender doesn't have a timeout
            // just forward onward.
            if (Timeout <= 0.0)
            {
                NetworkSender.Send(payload, callback);
                return;
            }

            // else we are dealing with a sender that has a timeout
            bool finished = false;
            // The lock and flag make sure the callback runs exactly once, with 0 on timeout or the
            // sent count if that arrives first.
            object objectLock = new object();

            // Timer to handle the timeouts
            Timer processTimer = new Timer(Timeout * 1000);
            // A timeout does not cancel the send; a later completion is just dropped.
            processTimer.Elapsed += (s, e) =>
            {
                // check that we're not going to double-invoke the callback
                lock (objectLock)
                {
                    if (finished) { return; }
                    finished = true;
                }

                callback(0);
            };
            // Fires a single time only; the timer is not disposed after it fires.
            processTimer.AutoReset = false;
            processTimer.Enabled = true;

            // call the network sender
            NetworkSender.Send(payload, (int sent) =>
            {
                // check that we're not going to double-invoke the callback
                lock (objectLock)
                {
                    if (finished) { return; }
                    finished = true;
                }

                callback(sent);
            });
        }

        public bool IsOpen
        {
            get { return NetworkSender.IsOpen; }
        }

        public bool Open(IPEndPoint destinationEP)
        {
            return NetworkSender.Open(destinationEP);
        }

        public void Close()
        {
            NetworkSender.Close();
        }

    }
}
