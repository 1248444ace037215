using System;
using System.IO;
using System.Net.Sockets;
using System.Linq;

namespace FENVAVEL.Inputs.NetworkProjector.Response
{
    /// <summary>
    /// Fast Path Response
    /// The optimized server update PDUs will be used to send graphical and pointer information directly to the client without the overhead of using the Fast-Path Update PDU.
    /// The Fast-Path output updates are independent of the slow-path messages.
    /// </summary>
    public class FastPathPDU
    {
        byte updateCode;
        byte fragmentation;
        byte compression;
        ushort updateDataSize;
        MemoryStream ms;

        // must make public to setup for next fragment before processing - seems hacky...
        public ushort UpdateDataSize { get { return updateDataSize; } set { updateDataSize = value; } }

        public byte UpdateCode() { return updateCode; }

        public byte Fragmentation() { return fragmentation; }

        public bool IsFragment() { return fragmentation != 0; }

        public bool IsFirstFragment() { return fragmentation == 0x02; }

        public bool IsNextFragment() { return fragmentation == 0x03; }

        public bool IsLastFragment() { return fragmentation == 0x01; }

        public byte Compression() { return compression; }

        public bool HasMoreData()
        {
            if (ms == null)
            {
                return false;
            }
            return ms.Position + 3 < ms.Length;
        }

        public MemoryStream FastPathUpdateStream() { return ms; }

        public static FastPathPDU FromNetworkStream(byte header, NetworkStream ns, FastPathPDU previousFragment, RC4 rc4, byte[] clientDecryptKey128, byte[] macKey128, int clientDecryptCheckSumUseCount)
        {
            FastPathPDU fpPDU = new FastPathPDU();
            try
            {
                byte secFlags = (byte)((header & 0xc0) >> 6);
                int headerLen = 1;

                ushort length = 0;
                byte firstByte = (byte)ns.ReadByte();
                if ((firstByte & (byte)0x80) == (byte)0x80)
                {
                    firstByte &= (byte)0x7F;
                    length = (ushort)((ushort)firstByte << 8);
                    firstByte = (byte)ns.ReadByte();
                    length += (ushort)firstByte;
                    headerLen += sizeof(ushort);
                }
                else
                {
                    length = (ushort)firstByte;
                    ++headerLen;
                }
                fpPDU.ms = new MemoryStream();
                if ((secFlags & 0x2) == 0x2)
                {
                    byte[] hashSignature = new byte[8];
                    Utils.Read(hashSignature, hashSignature.Length, ns);

                    byte[] encryptedPayloadMo = new byte[length - 8 - headerLen];
                    Utils.Read(encryptedPayloadMo, encryptedPayloadMo.Length, ns);
                    encryptedPayloadMo = rc4.Decrypt(clientDecryptKey128, encryptedPayloadMo);

                    byte[] dataSig = BitConverter.GetBytes(encryptedPayloadMo.Length);
                    byte[] preByteSequence = BitConverter.GetBytes(clientDecryptCheckSumUseCount);

                    byte[] sig;
                    if ((secFlags & 0x01) == 0x01)
                    {
                        sig = NonFIPSHelpers.SaltedMAC(macKey128, dataSig, encryptedPayloadMo, preByteSequence);
                    }
                    else
                    {
                        sig = NonFIPSHelpers.SaltedMAC(macKey128, dataSig, encryptedPayloadMo);
                    }

                    if (!hashSignature.SequenceEqual(sig))
                    {
                        return null;
                    }
                    fpPDU.ms.Write(encryptedPayloadMo, 0, encryptedPayloadMo.Length);
                }
                else
                {
                    byte[] updateData = new byte[length - headerLen];
                    Utils.Read(updateData, updateData.Length, ns);
                    fpPDU.ms.Write(updateData, 0, updateData.Length);
                }
                fpPDU.ms.Seek(0, SeekOrigin.Begin);
            }
            catch (SystemException)
            {
                return null;
            }

            return fpPDU;
        }

        public static FastPathPDU ReadHeader(FastPathPDU previousFragment, FastPathPDU fastPathPDU)
        {
            byte updateHeader = (byte)fastPathPDU.ms.ReadByte();
            fastPathPDU.updateCode = (byte)(updateHeader & 0xF);
            fastPathPDU.fragmentation = (byte)((updateHeader >> 4) & 0x3);
            fastPathPDU.compression = (byte)((updateHeader >> 6) & 0x3);

            byte compressionFlags = 0;
            if (fastPathPDU.Compression() == (byte)NetworkProjector.Compression.FASTPATH_OUTPUT_COMPRESSION_USED)
            {
                compressionFlags = (byte)fastPathPDU.ms.ReadByte();
            }

            fastPathPDU.updateDataSize = LittleEndian.ReadUInt16(fastPathPDU.ms);

            if (previousFragment != null) // need to combine fp packets
            {
                previousFragment.ms.Seek(0, SeekOrigin.End);
                fastPathPDU.ms.CopyTo(previousFragment.ms);
                previousFragment.fragmentation = fastPathPDU.fragmentation;
                previousFragment.updateDataSize += fastPathPDU.updateDataSize;
                if (previousFragment.IsLastFragment())
                {
                    previousFragment.ms.Seek(3, SeekOrigin.Begin);
                }
                fastPathPDU = previousFragment;
            }
            return fastPathPDU;
        }
    }
}
