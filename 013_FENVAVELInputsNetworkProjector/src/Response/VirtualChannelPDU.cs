/*
 * Turns a response on a channel other than the I/O channel into a virtual-channel PDU. It shares
 * the parsed payload stream, copies the channel id, and reads a 32-bit length and a 32-bit flags
 * word, leaving the stream at the channel data. Only those two values come from the parsed
 * response, and a SystemException during the reads returns null.
 */
using System;

namespace FENVAVEL.Inputs.NetworkProjector.Response
{
    public class VirtualChannelPDU : Response
    {
        private UInt32 length;
        private UInt32 flags;

        public uint Length { get => length; set => length = value; }
        public uint Flags { get => flags; set => flags = value; }

        public static VirtualChannelPDU FromResponse(Response r)
        {
            VirtualChannelPDU vcp = new VirtualChannelPDU();
            try
            {
                vcp.PduMemoryStream = r.PduMemoryStream;
                vcp.DomainMCSPDUChannelId = r.DomainMCSPDUChannelId;
                vcp.length = LittleEndian.ReadUInt32(vcp.PduMemoryStream);
                vcp.flags = LittleEndian.ReadUInt32(vcp.PduMemoryStream);
            }
            catch (SystemException se)
            {
                return null;
            }
            return vcp;
        }
    }
}
