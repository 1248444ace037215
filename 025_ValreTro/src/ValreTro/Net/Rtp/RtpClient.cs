/*
 * Receives RTP datagrams on one local endpoint and turns each acceptable one into an RtpPacket of
 * a fixed type. Startup creates a listener through the injected factory and registers
 * ListenCallback. Each datagram is checked for length and RTP version, passed through the SRTP
 * depacketizer, built by RtpPacketFactory and handed to RtpReceivedEvent subscribers. Startup
 * calls Shutdown first, so a client holds at most one listener.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Calrevel.Net.Simplex;
using ValreTro.Net.SRtp;

namespace ValreTro.Net.Rtp
{
	//--------------------------------------------------------------------------

	public class RtpClient
	{
		/// <summary>
		/// Port given to the latest Startup; Shutdown leaves it unchanged.
		/// </summary>
		public int FromPort;

        public EventHandler<RtpPacketEventArgs> RtpReceivedEvent;

        readonly RtpPacketType _packetType;

        readonly RtpPacketMediaFormatParameters _rtpPacketMediaFormatParameters;

		//--------------------------------------------------------------------------

        readonly INetworkCommunicationFactory _communicationFactory = null;

        readonly SRtpDepacketizer _sRtpDepacketizer;

		private INetworkListener _networkListener;

        public RtpClient(RtpPacketType newPacketType, RtpPacketMediaFormatParameters rtpPacketMediaFormatParameters, INetworkCommunicationFactory communicationFactory, SRtpDepacketizer sRtpDepacketizer)
        {
			_packetType = newPacketType;
			_rtpPacketMediaFormatParameters = rtpPacketMediaFormatParameters;
            _communicationFactory = communicationFactory;
            _sRtpDepacketizer = sRtpDepacketizer;
		}

        public void Startup(IPAddress localAddress, int port)
        {
			// Stops any previous listener first, so a second Startup doesn't leave the first one
			// running.
			Shutdown();

			FromPort = port;

			_networkListener = _communicationFactory.CreateNetworkListener(new IPEndPoint(localAddress, port));
            _networkListener.Listen(ListenCallback);
        }

        void ListenCallback(byte[] data, IPEndPoint from, IPEndPoint to)
        {
            if (data.Length < RtpPacket.rtpHeaderLength)
            {
                return;
            }

            // The version sits in the top two bits of the first byte, e.g. 0x80 >> 6 = 2.
            int rtpVersion = data[0] >> 6;
            if (rtpVersion != 2)
            {
                return;
            }

            var outLength = data.Length;
            // The depacketizer reports through outLength how many bytes of data remain usable;
            // zero or less drops the datagram.
            _sRtpDepacketizer.Depacketize(data, ref outLength);
            if (outLength <= 0)
            {
                return;
            }

            var rtpEventArg = new RtpPacketEventArgs();
            // An unknown packet type makes the factory return null, which is still raised as the
            // event's Packet.
            var packet = RtpPacketFactory.CreateRtpPacket(_packetType, data, outLength, _rtpPacketMediaFormatParameters);
            rtpEventArg.Packet = packet;
            RaiseRtpReceived(rtpEventArg);
        }

		//--------------------------------------------------------------------------

		public void Shutdown()
		{
			if (_networkListener == null)
				return;

			_networkListener.Stop();
			_networkListener = null;
		}

        private void RaiseRtpReceived(RtpPacketEventArgs rtpEventArg)
        {
            if (RtpReceivedEvent != null)
                RtpReceivedEvent(this, rtpEventArg);
        }
		//--------------------------------------------------------------------------
	}

	//--------------------------------------------------------------------------
}
