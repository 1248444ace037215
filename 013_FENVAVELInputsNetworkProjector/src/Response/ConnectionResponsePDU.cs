/*
 * Parses the server's connect response. After the shared Response header it walks a fixed chain of
 * BER wrappers, checking a few tag bytes, then loops over little-endian data blocks identified by
 * 16-bit tags. Block 0x0C01 gives the version and selected protocol. Block 0x0C02 gives the
 * encryption settings and, when encryption is on, the 32-byte server random and a certificate
 * parsed into ProprietaryServerCertificate. Block 0x0C03 gives the network channel id and the
 * channel list, and 0x0C04 gives the message channel id. offset is advanced to the position each
 * read should reach and compared against ResponseLength. Any mismatch, short read,
 * SystemException, or a selected protocol different from the caller's yields null.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace FENVAVEL.Inputs.NetworkProjector.Response
{
    class ConnectionResponsePDU : Response
    {
        private uint version;
        private ushort mcsNetChannelId;
        /// <summary>
        /// Ids are added in the order they appear in the 0x0C03 block; the list stays empty if that
        /// block is absent.
        /// </summary>
        private List<ushort> channelIdArray = new List<ushort>();
        private ushort mcsMsgChannelId;
        private uint encryptionMethod;
        private uint encryptionLevel;
        private uint serverRandomLen;
        private uint serverCertLen;
        private byte[] serverRandom;
        private byte[] serverCertificate;
        private ProprietaryServerCertificate psc;

        public uint Version()
        {
            return this.version;
        }

        public ushort MCSNetChannelId()
        {
            return this.mcsNetChannelId;
        }

        public ushort MCSMsgChannelId()
        {
            return this.mcsMsgChannelId;
        }

        public List<ushort> ChannelIdArray()
        {
            return this.channelIdArray;
        }

        public uint EncryptionMethod()
        {
            return this.encryptionMethod;
        }

        public uint EncryptionLevel()
        {
            return this.encryptionLevel;
        }

        public uint ServerRandomLen()
        {
            return this.serverRandomLen;
        }

        public uint ServerCertLen()
        {
            return this.serverCertLen;
        }

        public byte[] ServerRandom()
        {
            return this.serverRandom;
        }

        public ProprietaryServerCertificate ServerCertificate()
        {
            return this.psc;
        }

        public static ConnectionResponsePDU FromNetworkStream(NetworkStream ns, uint clientCoreServerSelectedProtocol)
        {
            ConnectionResponsePDU crp = new ConnectionResponsePDU();
            // Stays 0 unless a 0x0C01 block of at least 12 bytes is seen, so the final comparison
            // fails when a nonzero protocol is expected and that field is missing.
            uint clientCoreSelectedProtocol = 0;

            try
            {
                Response.FromNetworkStream(crp, ns);

                //serverData starts after 7 bytes
                ushort remaining = crp.ResponseLength();
                ushort offset = 7;
                byte[] remainingBytes = null;

                if (!Response.ReadBytes(3, remaining, offset, ns, out remainingBytes))
                    return null;

                //next 2 bytes contain the available length
                offset += 2;
                byte[] mcsConnectResponse = null;

                if (!Response.ReadBytes(2, remaining, offset, ns, out mcsConnectResponse))
                    return null;

                // Only the second byte is checked, against 0x66; the first is not examined.
                if (mcsConnectResponse[1] != 102) //0x66
                    return null;

                offset += 3;

                //mcsConnectResponse has only 2 bytes so we will proceed with the rest 3
                if (!Response.ReadBytes(3, remaining, offset, ns, out remainingBytes))
                    return null;

                offset += 3; //now all rest of the pdu

                byte[] resultCode = null;

                if (!Response.ReadBytes(3, remaining, offset, ns, out resultCode))
                    return null;

                // Three-byte result element: tag 10, a length byte, then a value that must be 0.
                if (resultCode[0] != 10) //result tag
                    return null;

                if (resultCode[2] != 0) //see BER encoding rule
                    return null;

                offset += 3;

                //read connect initial BER header
                if (!Response.ReadBytes(3, remaining, offset, ns, out remainingBytes))
                    return null;

                offset += 2;

                byte[] mcsCiHeader = null;
                if (!Response.ReadBytes(2, remaining, offset, ns, out mcsCiHeader))
                    return null;

                // 0x30 starts a sequence, and its one-byte length says how many following bytes
                // are skipped as a block; for example, 0x1A skips 26.
                if (mcsCiHeader[0] != 48) //0x30
                    return null;
                
                byte mcsCiLength = mcsCiHeader[1];
                offset += mcsCiLength;

                if (!Response.ReadBytes(mcsCiLength, remaining, offset, ns, out remainingBytes))
                    return null;

                offset += 4;

                //Read tag of the MCS Domain params and its length
                byte[] mcsDomainParams = null;
                if (!Response.ReadBytes(4, remaining, offset, ns, out mcsDomainParams))
                    return null;

                if (mcsDomainParams[0] != 4 && mcsDomainParams[1] != 0x82)
                    return null;
                
                //Read the length and then the rest
                offset += 2;
                byte[] mcsDomainParamsLength = null;
                if (!Response.ReadBytes(2, remaining, offset, ns, out mcsDomainParamsLength))
                    return null;

                // The second length byte gives the size of the remaining domain-parameter bytes,
                // which are read as one block; a size of 0 is rejected.
                if (mcsDomainParamsLength[1] <= 0)
                    return null;

                offset += mcsDomainParamsLength[1];
                byte[] domParamsRest = null;

                if (!Response.ReadBytes(mcsDomainParamsLength[1], remaining, offset, ns, out domParamsRest))
                    return null;

                if (domParamsRest[1] != 0x14 && domParamsRest[2] != 0x7c) //20 & 124
                    return null;
                
                offset++;

                if (remaining < offset)
                    return null;

                //Skip unknown byte   
                ns.ReadByte();

                offset += 6;

                if (!Response.ReadBytes(6, remaining, offset, ns, out remainingBytes))
                    return null;

                offset++;

                if(remaining < offset)
                    return null;
                
                //Should be at least 1 or more and don't use it
                if (((byte)ns.ReadByte()) < 1)
                    return null;

                offset += 2;

                byte[] berEncode = null;
                if (!Response.ReadBytes(2, remaining, offset, ns, out berEncode))
                    return null;

                if (berEncode[0] != 192) //BER Tag 192 = 0xc0
                    return null;

                // Reads four bytes more than the length byte states; a length of 0x2A gives 46
                // bytes.
                byte berEncodeLength = (byte)(4 + (byte)berEncode[1]);

                offset += berEncodeLength;

                byte[] berEncodeLengthRest = null;
                if (!Response.ReadBytes(berEncodeLength, remaining, offset, ns, out berEncodeLengthRest))
                    return null;

                if (berEncodeLengthRest[0] != 'M' &&
                    berEncodeLengthRest[0] != 'c' &&
                    berEncodeLengthRest[0] != 'D' &&
                    berEncodeLengthRest[0] != 'n')
                {
                    return null;
                }

                offset += 2;
                if (!Response.ReadBytes(2, remaining, offset, ns, out remainingBytes))
                    return null;

                ushort tag = 0, length = 0;

                // Each block starts with a 16-bit tag and a 16-bit length that includes those 4
                // header bytes. offset therefore moves by the full block length, so a block of
                // length 12 advances it by 12 in total.
                while (offset < remaining)
                {
                    offset += 2;

                    if (remaining < offset)
                        return null;
                    
                    tag = LittleEndian.ReadUInt16(ns);

                    offset += 2;

                    if (remaining < offset)
                        return null;

                    length = LittleEndian.ReadUInt16(ns);
                    offset += (ushort)(length - 4);

                    // Length 8 holds only the 4-byte version; 12 adds the selected protocol; 16
                    // adds one more word that is read and dropped.
                    if (tag == 0x0C01)
                    {
                        if (length < 8)
                            return null;
                        
                        crp.version = LittleEndian.ReadUInt32(ns);

                        if (length >= 12)
                            clientCoreSelectedProtocol = LittleEndian.ReadUInt32(ns);

                        if (length >= 16)
                            LittleEndian.ReadUInt32(ns);
                    }
                    else if (tag == 0x0C02)
                    {
                        // Method and level are always read. The random and certificate lengths are
                        // read only when the block is at least 20 bytes, and otherwise both stay
                        // 0.
                        crp.encryptionMethod = LittleEndian.ReadUInt32(ns);
                        crp.encryptionLevel = LittleEndian.ReadUInt32(ns);

                        if (length >= 20)
                        {
                            crp.serverRandomLen = LittleEndian.ReadUInt32(ns);
                            crp.serverCertLen = LittleEndian.ReadUInt32(ns);
                        }

                        // Encryption counts as on only when both method and level are nonzero. The
                        // random must then be exactly 32 bytes, the certificate must be non-empty,
                        // and each must be read in full from the stream.
                        if (crp.encryptionMethod != 0 && crp.encryptionLevel != 0)
                        {
                            if (crp.serverRandomLen != 32)
                                return null;
                            
                            crp.serverRandom = new byte[crp.serverRandomLen];
                            if (Utils.Read(crp.serverRandom, (int)crp.serverRandomLen, ns) < (int)crp.serverRandomLen)
                                return null;

                            if (crp.serverCertLen <= 0)
                                return null;
                            
                            crp.serverCertificate = new byte[crp.serverCertLen];

                            if (Utils.Read(crp.serverCertificate, (int)crp.serverCertLen, ns) < (int)crp.serverCertLen)
                                return null;

                            //this part must be read!
                            crp.psc = ProprietaryServerCertificate.FromByteArray(crp.serverCertificate);
                        }
                    }
                    else if (tag == 0x0C03)
                    {
                        if (length < 8)
                            return null;

                        // Length must be a multiple of 4. Each id is 2 bytes, so one channel gives
                        // 4+2+2+2 = 10, padded to 12, and the 2 extra bytes are read off below as
                        // unreadLength = 12 - 8 - 2.
                        if (length % 4 != 0)
                            return null;

                        crp.mcsNetChannelId = LittleEndian.ReadUInt16(ns);

                        ushort channelCount = LittleEndian.ReadUInt16(ns);
                        ushort channelIdCount = channelCount;

                        //Get all channel IDs assigned.
                        for (; channelCount > 0; channelCount--)
                        {
                            crp.channelIdArray.Add(LittleEndian.ReadUInt16(ns));
                        }

                        //The rest (if any) is output as bytes UNREAD, 
                        //I prefer to maintain a 100% accurate lenght of Stream by reading all out.
                        int unreadLength = length - 8 - (channelIdCount * 2);
                        if (unreadLength > 0)
                        {
                            remainingBytes = new byte[unreadLength];
                            Utils.Read(remainingBytes, unreadLength, ns);
                        }
                    }
                    else if (tag == 0x0C04)
                    {
                        if (length < 8)
                            return null;
                        
                        crp.mcsMsgChannelId = LittleEndian.ReadUInt16(ns);

                        //All the rest stays unread in the stream
                    }
                }

                // The protocol the caller expects must match the one the server reported; a
                // missing 0x0C01 block leaves 0 on the server side.
                if (clientCoreServerSelectedProtocol != clientCoreSelectedProtocol)
                    return null;
            }
            catch (SystemException)
            {
                return null;
            }

            return crp;
        }
    }
}
