using System.IO;

namespace FENVAVEL.Inputs.NetworkProjector.Response.FastPathUpdateTypes
{
    /// <summary>
    /// Contains Fast-Path Update Pointer new PDU fields and methods
    /// </summary>
    public class NewPointerUpdateType : FastPathUpdateType
    {
        /// <summary>
        /// Arbitrary padding bytes if needed
        /// </summary>
        private byte pad;

        /// <summary>
        /// Creates an instance of the Fast-Path Pointer New Update PDU
        /// </summary>
        /// <remarks>
        /// <![CDATA[
        ///   Fast-Path Pointer New Update PDU Bytes :
        /// ------------------------------------------
        /// xorBpp           - 2 bytes
        /// cacheIndex       - 2 bytes
        /// xPos             - 2 bytes
        /// yPos             - 2 bytes
        /// width            - 2 bytes
        /// height           - 2 bytes
        /// lenAndMask       - 2 bytes
        /// lenXorMask       - 2 bytes
        /// xorMaskData      - var
        /// andMaskData      - var
        /// std pad (if needed)
        ///                  - 1 byte
        /// ]]>
        /// </remarks>
        /// <param name="fastPathPDU"></param>
        /// <param name="rdp"></param>
        /// <param name="finalStreamPos"></param>
        /// <returns></returns>
        public static NewPointerUpdateType Create(FastPathPDU fastPathPDU, RDPProtocol rdp, long finalStreamPos)
        {
            NewPointerUpdateType pu = new NewPointerUpdateType();
            pu.rdp = rdp;
            // Parsing continues from the stream's current position, which must sit at the first
            // byte of the pointer fields.
            MemoryStream ms = fastPathPDU.FastPathUpdateStream();

            ProcessNewPointer(ms, pu);

            // A single trailing pad byte is consumed only when the pointer data ended before the
            // update's end, so the next update starts at the right offset.
            if (ms.Position < finalStreamPos)
                pu.pad = (byte) ms.ReadByte();

            return pu;
        }

        private static void ProcessNewPointer(MemoryStream ms, NewPointerUpdateType u)
        {
            // The pointer is decoded and handed to the protocol handler before any padding is
            // read.
            u.Rdp().ProcessFastPathUpdateType(NewPointer.FromStream(ms));
        }

        /// <summary>
        /// Holds one decoded new-pointer message: hotspot, size and the raw XOR and AND mask bytes.
        /// </summary>
        public class NewPointer
        {
            private ushort xorBpp;
            private ushort cacheIndex;
            private ushort xPos;
            private ushort yPos;
            private ushort width;
            private ushort height;
            private ushort lengthAndMask;
            private ushort lengthXorMask;
            private byte[] xorMaskData;
            private byte[] andMaskData;

            /// <summary>
            /// XOR Mask value
            /// </summary>
            public ushort XorBpp
            {
                get { return this.xorBpp; }
                set { this.xorBpp = value; }
            }

            /// <summary>
            /// The pointer cache index for new pointers
            /// </summary>
            public ushort CacheIndex
            {
                get { return this.cacheIndex; }
                set { this.cacheIndex = value; }
            }

            /// <summary>
            /// The x pos of the hotspot
            /// </summary>
            public ushort XPos
            {
                get { return this.xPos; }
                set { this.xPos = value; }
            }

            /// <summary>
            /// The y pos of the hotspot
            /// </summary>
            public ushort YPos
            {
                get { return this.yPos; }
                set { this.yPos = value; }
            }

            /// <summary>
            /// The cursor image width
            /// </summary>
            public ushort Width
            {
                get { return this.width; }
                set { this.width = value; }
            }

            /// <summary>
            /// The cursor image height
            /// </summary>
            public ushort Height
            {
                get { return this.height; }
                set { this.height = value; }
            }

            /// <summary>
            /// The length of the And mask
            /// </summary>
            public ushort LengthAndMask
            {
                get { return this.lengthAndMask; }
                set { this.lengthAndMask = value; }
            }

            /// <summary>
            /// The length of the Xor mask
            /// </summary>
            public ushort LengthXorMask
            {
                get { return this.lengthXorMask; }
                set { this.lengthXorMask = value; }
            }

            /// <summary>
            /// The Xor mask data
            /// </summary>
            public byte[] XorMaskData
            {
                get { return this.xorMaskData; }
                set { this.xorMaskData = value; }
            }

            /// <summary>
            /// The And mask data
            /// </summary>
            public byte[] AndMaskData
            {
                get { return this.andMaskData; }
                set { this.andMaskData = value; }
            }

            /// <summary>
            /// Creates a Pointer object from a populated memory stream
            /// </summary>
            /// <param name="ms"></param>
            /// <returns></returns>
            public static NewPointer FromStream(MemoryStream ms)
            {
                NewPointer p = new NewPointer();

                // Each field is two bytes little-endian, in the order shown in the layout on
                // Create; the hotspot must follow the cache index.
                p.xorBpp = LittleEndian.ReadUInt16(ms);
                p.cacheIndex = LittleEndian.ReadUInt16(ms);
                p.xPos = LittleEndian.ReadUInt16(ms);
                p.yPos = LittleEndian.ReadUInt16(ms);
                p.width = LittleEndian.ReadUInt16(ms);
                p.height = LittleEndian.ReadUInt16(ms);

                // Hotspot outside the image is reset to the top-left corner rather than rejected,
                // so the cursor still displays. With width 32 and xPos 40, xPos becomes 0. A width
                // of 0 always forces xPos to 0.
                if (p.xPos >= p.width)
                    p.xPos = 0;

                // Same rule for the vertical axis: yPos must be less than height, otherwise it
                // becomes 0.
                if (p.yPos >= p.height)
                    p.yPos = 0;

                // Both lengths are read after the hotspot checks; the masks are sized only from
                // these fields, not from width, height or xorBpp.
                p.lengthAndMask = LittleEndian.ReadUInt16(ms);
                p.lengthXorMask = LittleEndian.ReadUInt16(ms);
                
                // Wire order is XOR mask before AND mask even though the AND length is read first;
                // swapping these two reads would misalign both masks. A zero length leaves the
                // array null, so consumers must handle a null mask.
                if (p.lengthXorMask > 0)
                {
                    p.xorMaskData = new byte[p.lengthXorMask];
                    // The return value of Read is not checked, so a short stream leaves the tail
                    // of the array as zeros.
                    ms.Read(p.xorMaskData, 0, (int) p.xorMaskData.Length);
                }

                if (p.lengthAndMask > 0)
                {
                    p.andMaskData = new byte[p.lengthAndMask];
                    ms.Read(p.andMaskData, 0, (int) p.andMaskData.Length);
                }

                return p;
            }
        }
    }
}
