/*
 * Opens the first of several senders that succeeds and routes all sends to it until Close, giving
 * ordered fallback across the alternatives.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace Calrevel.Net.Simplex.NetworkSender
{
    public class CompositeNetworkSender : INetworkSender
    {
        private IEnumerable<INetworkSender> Senders { get; set; }
        private INetworkSender OpenSender { get; set; }

        public CompositeNetworkSender(IEnumerable<INetworkSender> senders)
        {
            Senders = senders;
        }

        public bool IsOpen
        {
            get { return (OpenSender != null) && OpenSender.IsOpen; }
        }

        public bool Open(IPEndPoint destinationEP)
        {
            // Calling Open twice without Close throws. A failed Open leaves OpenSender null, so
            // Open can be retried.
            if (OpenSender != null) { throw new ArgumentException("Open called twice without a call to Close()"); }

            // open the first one that we can
            foreach (INetworkSender sender in Senders)
            {
                // Senders are tried in sequence order, and one returning false is skipped for the
                // next. If none succeeds, Open returns false.
                if(sender.Open(destinationEP))
                {
                    OpenSender = sender;
                    return true;
                }
            }

            // failure
            return false;
        }

        public void Close()
        {
            // Close on a composite that is not open does nothing.
            if (OpenSender == null) { return; }
            OpenSender.Close();
            OpenSender = null;
        }

        public void Send(byte[] payload, Action<int> callback)
        {
            // Requires a successful Open; until then OpenSender is null.
            OpenSender.Send(payload, callback);
        }
    }

    internal class CompositeEndpointState
    {
        public int CurrentSender { get; set; }
        public bool HadSuccessfulSend { get; set; }
    }

}
