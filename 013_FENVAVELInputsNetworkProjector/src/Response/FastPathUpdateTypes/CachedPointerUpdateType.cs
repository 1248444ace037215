/*
 * Decodes a cached-pointer fast-path update, a single little-endian 16-bit cache index, and
 * forwards it to the RDPProtocol. Create takes the PDU's update stream and passes a CachedPointer
 * to ProcessFastPathUpdateType. It then reads one more byte from the same stream into pad, so the
 * returned object carries only rdp and pad.
 */
using System.IO;

namespace FENVAVEL.Inputs.NetworkProjector.Response.FastPathUpdateTypes
{
    public class CachedPointerUpdateType : FastPathUpdateType
    {
        byte pad;

        public static CachedPointerUpdateType Create(FastPathPDU fastPathPDU, RDPProtocol rdp)
        {
            CachedPointerUpdateType cachedPointer = new CachedPointerUpdateType();
            cachedPointer.rdp = rdp;
            MemoryStream ms = fastPathPDU.FastPathUpdateStream();
            ProcessCachedPointer(ms, cachedPointer);
            // Runs after the pointer has been processed, so the byte taken here is the one that
            // follows the 2-byte index.
            cachedPointer.pad = (byte)ms.ReadByte();
            return cachedPointer;

        }
        private static void ProcessCachedPointer(MemoryStream ms, CachedPointerUpdateType u)
        {
            u.Rdp().ProcessFastPathUpdateType(CachedPointer.FromStream(ms));
        }

        public class CachedPointer
        {
            ushort cacheIndex;

            public ushort CacheIndex { get => cacheIndex; set => cacheIndex = value; }

            public static CachedPointer FromStream(MemoryStream ms)
            {
                return new CachedPointer { cacheIndex = LittleEndian.ReadUInt16(ms) };
            }
        }

    }
}
