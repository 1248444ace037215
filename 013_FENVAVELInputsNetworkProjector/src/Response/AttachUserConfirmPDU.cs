/*
 * Parses an attach-user confirm from a NetworkStream after the shared Response header and returns
 * its big-endian initiator id. It returns null when the length is too short, when the header bits
 * are not as expected, or when any SystemException occurs.
 */
using System;
using System.Net.Sockets;

namespace FENVAVEL.Inputs.NetworkProjector.Response
{
    class AttachUserConfirmPDU : Response
    {
        private ushort initiator;

        public ushort Initiator()
        {
            return this.initiator;
        }

        public static AttachUserConfirmPDU FromNetworkStream(NetworkStream ns)
        {
            AttachUserConfirmPDU auc = new AttachUserConfirmPDU();

            try
            {
                Response.FromNetworkStream(auc, ns);
                ushort remaining = auc.ResponseLength();

                if (remaining < 11)
                    return null;
                
                ushort offset = 7;
                byte[] tpktAckKey = null;
                if (!Response.ReadBytes(3, remaining, offset, ns, out tpktAckKey))
                    return null;

                // Four more bytes are needed: two header bytes and the 16-bit initiator.
                offset += 4;
                if (remaining < offset)
                    return null;
                
                // The top six bits must equal 11 and bit 1 must be set. The four bits made of this
                // byte's lowest bit and the next byte's top three bits must all be zero.
                byte onebyte = (byte)ns.ReadByte();

                //Check if confirm is okay (attach user confirm = 11)
                if ((onebyte & 252) >> 2 != 11)
                    return null;

                if ((onebyte & 2) != 2)
                    return null;

                byte anotherbyte = (byte)ns.ReadByte();
                if (((onebyte & 1) << 3 | anotherbyte >> 5) != 0)
                    return null;

                auc.initiator = BigEndian.ReadUInt16(ns);
            }
            catch (SystemException)
            {
                return null;
            }

            return auc;
        }
    }
}
