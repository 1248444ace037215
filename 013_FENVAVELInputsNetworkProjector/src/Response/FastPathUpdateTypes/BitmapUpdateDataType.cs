/*
 * Parses a bitmap fast-path update into rectangles, each with its edges, size, colour depth, flags
 * and pixel bytes. Create gets the update's payload stream from the FastPathPDU.
 * ProcessBitmapUpdateData decodes it with FromStream, which reads a 16-bit type, a 16-bit count
 * and then that many rectangles, and passes the result straight to the RDPProtocol's
 * ProcessFastPathUpdateType. The object Create returns holds only the rdp reference. The decoded
 * rectangles go out in the separate instance that FromStream builds, and that instance has no rdp
 * set.
 */
using System.Collections.Generic;
using System.IO;

namespace FENVAVEL.Inputs.NetworkProjector.Response.FastPathUpdateTypes
{
    public class BitmapUpdateDataType : FastPathUpdateType
    {
        ushort updateType;
        /// <summary>
        /// Drives the rectangle loop in FromStream, so a count of 0 leaves UpdateRectangles as an
        /// empty list rather than null.
        /// </summary>
        ushort numberOfRectangles;
        List<UpdateRectangle> updateRectangles;

        public List<UpdateRectangle> UpdateRectangles { get => updateRectangles; set => updateRectangles = value; }

        /// <summary>
        /// Reads in wire order, all little-endian: type word, count word, then one UpdateRectangle
        /// per count, each consuming its own variable-length bytes. Because rectangle sizes differ,
        /// the rectangles have to be read one after another from the same stream position.
        /// </summary>
        public static BitmapUpdateDataType FromStream(MemoryStream ms)
        {
            BitmapUpdateDataType updateData = new BitmapUpdateDataType();

            updateData.updateType = LittleEndian.ReadUInt16(ms); //Always BitmapUpdateData 0x0001
            updateData.numberOfRectangles = LittleEndian.ReadUInt16(ms);
            updateData.updateRectangles = new List<UpdateRectangle>();
            for (ushort i = 0; i < updateData.numberOfRectangles; ++i)
            {
                updateData.updateRectangles.Add(UpdateRectangle.FromStream(ms));
            }
            return updateData;            
        }
        /// <summary>
        /// Sets rdp on the new object before processing, so Rdp() has a protocol to hand the
        /// decoded update to.
        /// </summary>
        public static BitmapUpdateDataType Create(FastPathPDU fastPathPDU, RDPProtocol rdp)
        {
            BitmapUpdateDataType updateData = new BitmapUpdateDataType();
            updateData.rdp = rdp;

            ProcessBitmapUpdateData(fastPathPDU.FastPathUpdateStream(), updateData);

            return updateData;
        }
        /// <summary>
        /// Decoding and dispatch happen in one step, so the protocol handles the update before
        /// Create returns.
        /// </summary>
        private static void ProcessBitmapUpdateData(MemoryStream ms, BitmapUpdateDataType u)
        {
            u.Rdp().ProcessFastPathUpdateType(FromStream(ms));
        }

        /// <summary>
        /// One rectangle of a bitmap update. The bytes it occupies depend on its flags: 18 header
        /// bytes, then 8 more only in the compressed case without bit 0x0400, then the pixel data.
        /// </summary>
        public class UpdateRectangle
        {
            bool isCompressed = false;

            ushort left;
            ushort top; 
            ushort right; 
            ushort bottom;

            ushort bitsPerPixel;
            ushort flags; 
            ushort width; 
            ushort height;

            uint bitmapLength;
            /// <summary>
            /// These stay 0 unless flag bit 0x0001 is set and bit 0x0400 is clear, because only
            /// then is the extra 8-byte header read.
            /// </summary>
            ushort cbCompFirstRowSize, cbCompMainBodySize , cbScanWidth , cbUncompressedSize; //When Data Is Compressed But Not Multi BLT
            
            byte[] bitmapDataStream;

            public bool IsCompressed { get => isCompressed; set => isCompressed = value; }
            public ushort Left { get => left; set => left = value; }
            public ushort Top { get => top; set => top = value; }
            public ushort Right { get => right; set => right = value; }
            public ushort Bottom { get => bottom; set => bottom = value; }
            public ushort BitsPerPixel { get => bitsPerPixel; set => bitsPerPixel = value; }
            public ushort Width { get => width; set => width = value; }
            public ushort Height { get => height; set => height = value; }
            public byte[] BitmapDataStream { get => bitmapDataStream; set => bitmapDataStream = value; }

            /// <summary>
            /// Reads nine 16-bit little-endian fields, 18 bytes, from left through bitmapLength. It
            /// then reads the optional compressed-data header and finally bitmapLength bytes of
            /// pixel data, leaving the stream at the next rectangle.
            /// </summary>
            public static UpdateRectangle FromStream(MemoryStream ms)
            {
                UpdateRectangle ur = new UpdateRectangle();
                ur.left = LittleEndian.ReadUInt16(ms);
                ur.top = LittleEndian.ReadUInt16(ms);
                ur.right = LittleEndian.ReadUInt16(ms);
                ur.bottom = LittleEndian.ReadUInt16(ms);
                ur.width = LittleEndian.ReadUInt16(ms);
                ur.height = LittleEndian.ReadUInt16(ms);
                ur.bitsPerPixel = LittleEndian.ReadUInt16(ms);
                ur.flags = LittleEndian.ReadUInt16(ms);
                // Read as a 16-bit value, so the length taken from this header is at most 65535
                // even though the field is 32-bit.
                ur.bitmapLength = LittleEndian.ReadUInt16(ms);

                //Read Compressed Part.
                if((ur.flags & 0x0001) == 0x0001)
                {
                    //Non Multi BLT
                    if ((ur.flags & 0x0400) == 0)
                    {
                        ur.cbCompFirstRowSize = LittleEndian.ReadUInt16(ms);
                        ur.cbCompMainBodySize = LittleEndian.ReadUInt16(ms);
                        ur.cbScanWidth = LittleEndian.ReadUInt16(ms);
                        ur.cbUncompressedSize = LittleEndian.ReadUInt16(ms);
                        // When the extra header is present, the byte count read below comes from
                        // cbCompMainBodySize instead of the header length. For example,
                        // bitmapLength 120 and cbCompMainBodySize 112 reads 112 bytes.
                        ur.bitmapLength = ur.cbCompMainBodySize;
                    }
                    // Set for any rectangle with bit 0x0001, whether or not the extra header was
                    // read.
                    ur.isCompressed = true;
                }
                else
                {
                    ur.isCompressed = false;
                }

                // The buffer is sized to the final bitmapLength. If fewer bytes remain,
                // MemoryStream.Read copies only what is left and the rest of the array stays zero.
                ur.bitmapDataStream = new byte[ur.bitmapLength];
                ms.Read(ur.bitmapDataStream, 0, (int)ur.bitmapLength);
                return ur;
            }
        }
    }
}
