/*
 * Event data for one received datagram: the sender's address and port, the receive buffer, and how
 * many of its bytes are valid.
 */
using System;
using System.Net;

namespace FENVAVEL.Inputs.NetworkProjector.Ixrinix
{
    public class DataReceivedEventArgs : EventArgs
    {
        public IPAddress Sender { get; set; }
        public int SenderPort { get; set; }
        public byte[] Data { get; set; }
        public int Length { get; set; }

        public DataReceivedEventArgs()
        {
        }

        public DataReceivedEventArgs(IPAddress sender, int port, byte[] data, int length) : this(sender, port, data)
        {
            Length = length;
        }

        /// <summary>
        /// data must not be null, since its Length becomes the default valid count; the
        /// four-argument constructor then overwrites Length with the received byte count.
        /// </summary>
        public DataReceivedEventArgs(IPAddress sender, int port, byte[] data)
        {
            Sender = sender;
            Data = data;
            Length = data.Length;
            SenderPort = port;
        }
    }
}
