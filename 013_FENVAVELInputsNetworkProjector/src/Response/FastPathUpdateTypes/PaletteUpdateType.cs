/*
 * Parses a fast-path palette update into a list of RGB entries. Create reads a 16-bit update type,
 * a 16-bit pad and a 32-bit color count, all little-endian, from the PDU's update stream, then
 * reads three bytes per color in red, green, blue order.
 */
using System.Collections.Generic;
using FENVAVEL.Logging;

namespace FENVAVEL.Inputs.NetworkProjector.Response.FastPathUpdateTypes
{
    public class PaletteEntry
    {
        public int red { get; set; }
        public int green { get; set; }
        public int blue { get; set; }
    }
    
    public class PaletteUpdateType : FastPathUpdateType
    {
        public List<PaletteEntry> PaletteEntries { get; set; }

        public static PaletteUpdateType Create(FastPathPDU fastPathPDU, RDPProtocol rdp)
        {
            TraceQueue.TraceOld(string.Format("Palette Update"), TracingLevel.DEBUG2);
            var paletteUpdate = new PaletteUpdateType() { rdp = rdp };
            var fastPathUpdateData = fastPathPDU.FastPathUpdateStream();
            var updateType = LittleEndian.ReadUInt16(fastPathUpdateData);
            var pad = LittleEndian.ReadUInt16(fastPathUpdateData);
            var numberColors = LittleEndian.ReadUInt32(fastPathUpdateData);

            // Clip number of colors at 256 (prevent Access Violation).
            if (numberColors > 256) numberColors = 256;

            paletteUpdate.PaletteEntries = new List<PaletteEntry>();
            // With the count capped at 256, the ushort index cannot wrap. For example, a count of
            // 300 yields 256 entries read from 768 bytes.
            for(ushort colorIndex = 0; colorIndex < numberColors; colorIndex++)
            {
                var paletteEntry = new PaletteEntry();
                paletteEntry.red = fastPathUpdateData.ReadByte();
                paletteEntry.green = fastPathUpdateData.ReadByte();
                paletteEntry.blue = fastPathUpdateData.ReadByte();
                paletteUpdate.PaletteEntries.Add(paletteEntry);
            }
            return paletteUpdate;
        }

    }
}
