/*
 * Parses a channel join confirm from a NetworkStream after the shared Response header and returns
 * three big-endian ids: initiator, requested channel and assigned channel. It returns null when
 * the length is too short, when the header bits differ from the expected ones, or when any
 * SystemException occurs.
 */
using System;
using System.Net.Sockets;

namespace FENVAVEL.Inputs.NetworkProjector.Response
{
    class ChannelJoinConfirmPDU : Response
    {
        private ushort initiator;
        private ushort requested;
        private ushort channelId;

        public ushort Initiator()
        {
            return this.initiator;
        }

        public ushort Requested()
        {
            return this.requested;
        }

        public ushort ChannelId()
        {
            return this.channelId;
        }

        /// <summary>
        /// parse channel join confirm pdu from NetworkStream
        /// </summary>
        /// <param name="ns"></param>
        /// <returns></returns>
        public static ChannelJoinConfirmPDU FromNetworkStream(NetworkStream ns)
        {
            ChannelJoinConfirmPDU cjc = new ChannelJoinConfirmPDU();

            try
            {
                Response.FromNetworkStream(cjc, ns);
                ushort remaining = cjc.ResponseLength();
                if (remaining < 11)
                    return null;

                ushort offset = 7;
                byte[] tpktAckKey = null;
                if (!Response.ReadBytes(3, remaining, offset, ns, out tpktAckKey))
                    return null;

                // Eight more bytes are needed: two header bytes and three 16-bit ids.
                offset += 8;
                if (remaining < offset)
                    return null;

                // The top six bits must equal 15 and bit 1 must be set. The four bits made of this
                // byte's lowest bit and the next byte's top three bits must be zero.
                byte onebyte = (byte)ns.ReadByte();

                //Check if confirm is okay (channel join confirm = 15)
                if ((onebyte & 252) >> 2 != 15)
                    return null;

                if ((onebyte & 2) != 2)
                    return null;

                byte anotherbyte = (byte)ns.ReadByte();
                if (((onebyte & 1) << 3 | anotherbyte >> 5) != 0)
                    return null;

                // The requested and assigned ids can differ; ChannelId holds the one the server
                // assigned.
                cjc.initiator = BigEndian.ReadUInt16(ns);
                cjc.requested = BigEndian.ReadUInt16(ns);
                cjc.channelId = BigEndian.ReadUInt16(ns);
            }
            catch (SystemException)
            {
                return null;
            }

            return cjc;
        }
    }
}
