using System;
using System.Net;
using Calrevel.Net.Simplex;

namespace ValreTro.Net.Rtcp
{
    /// <summary>
    /// Listens for RTCP on a local port and raises an event for each sender report and each
    /// receiver report it reads.
    /// </summary>
    public class RtcpClient
    {
        readonly INetworkCommunicationFactory _communicationFactory;

        private INetworkListener _networkListener;

        /// <summary>
        /// Raised for each sender report received.
        /// </summary>
        public event EventHandler<RtcpPacketEventArgs> RtcpReceivedEvent;

        /// <summary>
        /// Raised for each receiver report received (with its first report block).
        /// </summary>
        public event RtcpReceiverReportReceivedHandler RtcpReceiverReportReceivedEvent;

        public RtcpClient(INetworkCommunicationFactory communicationFactory)
        {
            _communicationFactory = communicationFactory;
        }

        public void Startup(IPAddress localAddress, int port)
        {
            Shutdown();

            _networkListener = _communicationFactory.CreateNetworkListener(new IPEndPoint(localAddress, port));
            _networkListener.Listen(ListenCallback);
        }

        public void Shutdown()
        {
            if (_networkListener == null)
                return;

            _networkListener.Stop();
            _networkListener = null;
        }

        void ListenCallback(byte[] data, IPEndPoint from, IPEndPoint to)
        {
            // A compound packet holds RTCP packets one after the other, each giving its length in
            // 32-bit words minus one (RFC 3550 6.1). The walk ends at bytes that are not a whole
            // version 2 packet, such as the index and tag at the end of an SRTCP packet.
            int offset = 0;
            while (offset + 4 <= data.Length && (data[offset] >> 6) == 2)
            {
                int length = (((data[offset + 2] << 8) | data[offset + 3]) + 1) * 4;
                if (offset + length > data.Length)
                {
                    break;
                }

                switch (data[offset + 1])
                {
                    case RtcpPacket.SenderReportPacketType:
                        RtcpPacket senderReport = RtcpPacket.ParseSenderReport(data, offset, length);
                        var rtcpReceived = RtcpReceivedEvent;
                        if (senderReport != null && rtcpReceived != null)
                        {
                            rtcpReceived(this, new RtcpPacketEventArgs { Packet = senderReport });
                        }
                        break;

                    case RtcpReceiverReport.ReceiverReportPacketType:
                        RtcpReceiverReport receiverReport = RtcpReceiverReport.Parse(data, offset, length);
                        var receiverReportReceived = RtcpReceiverReportReceivedEvent;
                        if (receiverReport != null && receiverReportReceived != null)
                        {
                            receiverReportReceived(this, new RtcpReceiverReportEventArgs { Packet = receiverReport });
                        }
                        break;
                }

                offset += length;
            }
        }
    }
}
