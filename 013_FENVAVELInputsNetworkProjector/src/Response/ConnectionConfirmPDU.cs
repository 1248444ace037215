/*
 * Parses a connection confirm from a NetworkStream. After the shared Response header it skips 7
 * bytes. When at least 19 bytes remain, it reads an 8-byte negotiation structure whose type byte
 * selects either a response (2) carrying the chosen protocols or a failure (3) carrying a failure
 * code. When the structure is absent, both values stay 0. It returns null on a short length, an
 * unknown type, a structure length other than 8, nonzero failure flags or any SystemException.
 */
using System;
using System.Net.Sockets;

namespace FENVAVEL.Inputs.NetworkProjector.Response
{
    class ConnectionConfirmPDU : Response
    {
        /// <summary>
        /// Only one of these two is filled per parse, depending on the type byte; the other stays
        /// 0.
        /// </summary>
        private uint rdpNegReqResponseProtocols;
        private byte rdpNegFlags;
        private UInt16 rdpNegLength;
        private uint rdpNegFailureCode;

        public uint RdpNegReqResponseProtocols()
        {
            return this.rdpNegReqResponseProtocols;
        }

        public uint RdpNegFailureCode()
        {
            return this.rdpNegFailureCode;
        }

        /// <summary>
        /// parse NetworkStream to get the Connection Confirm PDU object
        /// </summary>
        /// <param name="ns">NetworkStream</param>
        /// <returns>Connection Confirm PDU</returns>
        public static ConnectionConfirmPDU FromNetworkStream(NetworkStream ns)
        {
            ConnectionConfirmPDU ccp = new ConnectionConfirmPDU();

            try
            {
                Response.FromNetworkStream(ccp, ns);

                ushort remaining = ccp.ResponseLength();

                if (remaining < 11)
                    return null;

                //7 bytes
                LittleEndian.Read(new byte[7], ns);

                // 19 is the 11-byte minimum plus the 8-byte structure: type, flags, 16-bit length
                // and 32-bit value.
                if (remaining >= 19)
                {   
                    byte type = (byte)ns.ReadByte();

                    if (type == 2) //negotiation response
                    {
                        ccp.rdpNegFlags = (byte)ns.ReadByte();
                        ccp.rdpNegLength = LittleEndian.ReadUInt16(ns);

                        if (ccp.rdpNegLength != 0x0008)
                            return null;

                        ccp.rdpNegReqResponseProtocols = LittleEndian.ReadUInt32(ns);
                    }
                    else if (type == 3) //negotiation failure
                    {
                        ccp.rdpNegFlags = (byte)ns.ReadByte();

                        // A failure structure must carry zero flags; response flags are stored
                        // without a check.
                        if (ccp.rdpNegFlags != 0)
                            return null;

                        ccp.rdpNegLength = LittleEndian.ReadUInt16(ns);

                        if (ccp.rdpNegLength != 0x0008)
                            return null;

                        ccp.rdpNegFailureCode = LittleEndian.ReadUInt32(ns);
                    }
                    else
                        return null;
                }
            }
            catch (SystemException)
            {
                return null;
            }

            return ccp;
        }
    }
}
