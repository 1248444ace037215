/*
 * Decodes the drawing orders packed in one fast-path order update and passes each decoded order to
 * the RDP protocol object. Create reads the order count, then for each order its control byte,
 * whose two low bits choose the primary, secondary or alternate secondary reader. Primary orders
 * share a common header kept on the protocol object and reuse the last decoded instance of their
 * own type, so a field missing from an order keeps its value from an earlier order, and orders
 * must be decoded in stream order. Secondary and alternate secondary readers build fresh objects
 * from length, flag and type fields. If any primary order was seen, one screen update is requested
 * after the loop.
 */
namespace FENVAVEL.Inputs.NetworkProjector.Response.FastPathUpdateTypes
{
	using System;
	using System.IO;
	using System.Collections.Generic;

	using FENVAVEL.Logging;


	public class OrderUpdateType : FastPathUpdateType
	{

		private byte compressionFlags;
		/// <summary>
		/// Number of orders read from the first two bytes of the update; Create counts down from
		/// it, one order per pass.
		/// </summary>
		private ushort numberOrders;
		/// <summary>
		/// Control byte of the order being decoded; Create sets it before calling a Process helper,
		/// and the primary and alternate readers read their type bits from it.
		/// </summary>
		private byte controlFlags;




		/// <summary>
		/// Updates a coordinate in place. A delta adds one signed byte to the old value, so 100
		/// with byte 0xFE becomes 98. Otherwise a little-endian 16-bit value replaces it,
		/// reinterpreted as signed, so 0xFFFF gives -1.
		/// </summary>
		public static void ReadCoordinate(ref short value, bool isDelta, MemoryStream ms)
		{
			if (isDelta)
			{
				value = (short)(value + (sbyte)ms.ReadByte());
			}
			else
			{
				value = (short)LittleEndian.ReadUInt16(ms);
			}
		}

		/// <summary>
		/// Builds a 24-bit color from three bytes, least significant first, leaving the top byte
		/// zero; bytes 0x10, 0x20, 0x30 give 0x00302010.
		/// </summary>
		public static UInt32 ReadGenericColor(MemoryStream ms)
		{
			byte colorByte1 = (byte)(ms.ReadByte());
			UInt32 colorBytes = (UInt32)(colorByte1);
			byte colorByte2 = (byte)(ms.ReadByte());
			colorBytes = (colorBytes | (UInt32)(colorByte2 << 8));
			byte colorByte3 = (byte)(ms.ReadByte());
			colorBytes = (colorBytes | (UInt32)(colorByte3 << 16));

			return colorBytes;
		}
	
		/// <summary>
		/// Reads the whole update from the PDU's stream, leaving its position after the last order,
		/// and dispatches each order as it is read.
		/// </summary>
		public static OrderUpdateType Create(FastPathPDU fastPathPDU, RDPProtocol rdp)
		{
			OrderUpdateType orderUpdateType = new OrderUpdateType();
			orderUpdateType.rdp = rdp;
			MemoryStream ms = fastPathPDU.FastPathUpdateStream();


			// A count of zero skips the loop, so no order is read and no screen update is
			// requested.
			orderUpdateType.numberOrders = LittleEndian.ReadUInt16(ms);

			// gather all primary updates to process them en block afterwards
			bool processPrimaryUpdates = false;

			// process the orders
			for (ushort i = orderUpdateType.numberOrders; i > 0; i--)
			{
				// The control byte is stored on the instance first, because the helpers read it
				// from there rather than taking it as an argument.
				orderUpdateType.controlFlags = (byte)ms.ReadByte();

				// Both low bits set, as in 0x0B, selects a secondary order; only 0x02 set, as in
				// 0x0A, selects an alternate secondary order; any byte with 0x02 clear, such as
				// 0x09, is read as primary.
				if ((orderUpdateType.controlFlags & 0x03) == 0x03)
				{
					ProcessSecondaryDrawingOrder(orderUpdateType, ms);
				}
				else if ((orderUpdateType.controlFlags & 0x02) == 0x02)
				{
					ProcessAlternateSecondaryDrawingOrder(orderUpdateType, ms);
				}
				else
				{
					// process primary drawing orders
					ProcessPrimaryDrawingOrder(orderUpdateType, ms);
					processPrimaryUpdates = true;
				}

			}
			
			// The screen update is requested once for the whole batch, not once per primary order.
			if (processPrimaryUpdates)
			{
				orderUpdateType.Rdp().ProcessUpdateScreen();
			}

			return orderUpdateType;
		}

		private static void ProcessPrimaryDrawingOrder(OrderUpdateType o, MemoryStream ms)
		{
			// The common header is parsed from the previous header, stored back on the protocol
			// object and read again by every case below, so this step must come first. Order type
			// and bounds carry over from earlier orders when the control byte does not resend
			// them.
			o.Rdp().PrimaryOrderCommon(PrimaryOrderCommon.FromStream(o.Rdp().PrimaryOrderCommon(), o.controlFlags, ms));

			// Each order reader gets the previously decoded instance of its type so unflagged
			// fields keep their values; GlyphIndex gets none. An unknown type throws out of
			// Create, and the orders after it in the update are not read.
			switch (o.Rdp().PrimaryOrderCommon().PrimaryOrderType())
			{
				case (byte)PrimaryDrawingOrder.DstBlt:
					o.Rdp().ProcessFastPathUpdateType(DstBlt.FromStream(o.Rdp().DstbltOrder(), o.Rdp().PrimaryOrderCommon(), ms));
					break;
				case (byte)PrimaryDrawingOrder.PatBlt:
					o.Rdp().ProcessFastPathUpdateType(PatBlt.FromStream(o.Rdp().PatbltOrder(), o.Rdp().PrimaryOrderCommon(), ms));
					break;
				case (byte)PrimaryDrawingOrder.ScrBlt:
					o.Rdp().ProcessFastPathUpdateType(ScrBlt.FromStream(o.Rdp().ScrbltOrder(), o.Rdp().PrimaryOrderCommon(), ms));
					break;
				case (byte)PrimaryDrawingOrder.OpaqueRect:
					o.Rdp().ProcessFastPathUpdateType(OpaqueRect.FromStream(o.Rdp().OpaqueRect(), o.Rdp().PrimaryOrderCommon(), ms));
					break;
				case (byte)PrimaryDrawingOrder.MemBlt:
					// MemBlt alone also hands the delta-coordinate flag to the protocol object
					// along with the order.
					o.Rdp().ProcessFastPathUpdateType(MemBlt.FromStream(o.Rdp().MembltOrder(), o.Rdp().PrimaryOrderCommon(), ms), o.rdp.PrimaryOrderCommon().AllCoordsAreDeltas());
					break;
				case (byte)PrimaryDrawingOrder.GlyphIndex:
					o.Rdp().ProcessFastPathUpdateType(GlyphIndex.FromStream(o.Rdp().PrimaryOrderCommon(), ms));
					break;
				default:
					throw new MissingMemberException();
			}
		}

		private static void ProcessSecondaryDrawingOrder(OrderUpdateType o, MemoryStream ms)
		{
			//orderLength and extraFlags
			ushort orderLength = LittleEndian.ReadUInt16(ms);
			ushort extraFlags = LittleEndian.ReadUInt16(ms);

			// The type byte follows the 16-bit length and extra flags; every reader below receives
			// those two values and reads its body from the current position.
			switch ((byte)(ms.ReadByte()))
			{
				case (byte)SecondaryDrawingOrder.CacheBitmapUncompressed:
					o.Rdp().ProcessFastPathUpdateType(CacheBitmapUncompressed.FromStream(orderLength, extraFlags, ms));
					break;
				case (byte)SecondaryDrawingOrder.CacheColorTable:
					o.Rdp().ProcessFastPathUpdateType(CacheColorTable.FromStream(orderLength, extraFlags, ms));
					break;
				case (byte)SecondaryDrawingOrder.CacheBitmapCompressed:
					o.Rdp().ProcessFastPathUpdateType(CacheBitmapCompressed.FromStream(orderLength, extraFlags, ms));
					break;
				case (byte)SecondaryDrawingOrder.CacheGlyph:
					o.Rdp().ProcessFastPathUpdateType(CacheGlyph.FromStream(orderLength, extraFlags, ms));
					break;
				case (byte)SecondaryDrawingOrder.CacheBitmapRev2:
					// Both this case and the next use the same reader; only the compression flag
					// passed in differs.
					o.Rdp().ProcessFastPathUpdateType(CacheBitmapRev2.FromStream(orderLength, extraFlags, false, ms));
					break;
				case (byte)SecondaryDrawingOrder.CacheBitmapCompressedRev2:
					o.Rdp().ProcessFastPathUpdateType(CacheBitmapRev2.FromStream(orderLength, extraFlags, true, ms));
					break;
				case (byte)SecondaryDrawingOrder.CacheBrush:
					o.Rdp().ProcessFastPathUpdateType(CacheBrush.FromStream(orderLength, extraFlags, ms));
					break;
				case (byte)SecondaryDrawingOrder.CacheBitmapCompressedRev3:
					o.Rdp().ProcessFastPathUpdateType(CacheBitmapCompressedRev3.FromStream(orderLength, extraFlags, ms));
					break;
				default:
					throw new MissingMemberException();
			}

		}

		private static void ProcessAlternateSecondaryDrawingOrder(OrderUpdateType o, MemoryStream ms)
		{

			// The type sits in the six upper bits of the control byte, so control byte 0x06 gives
			// type 1.
			switch ((byte)(o.controlFlags >> 2))
			{
				case (byte)AlternateSecondaryDrawingOrder.SwitchSurface:
					o.Rdp().ProcessFastPathUpdateType(SwitchSurface.FromStream(ms));
					break;
				case (byte)AlternateSecondaryDrawingOrder.OffScreenBitmap:
					o.Rdp().ProcessFastPathUpdateType(OffScreenBitmap.FromStream(ms));
					break;
				default:
					throw new MissingMemberException();
			}
		}





		public OrderUpdateType()
		{
		}

		public class DrawingOrder
		{
			public static DrawingOrder FromStream(MemoryStream ms)
			{
				throw new MissingMethodException();
			}
		}

		/// <summary>
		/// The header shared by primary orders. One instance lives on the protocol object and is
		/// updated by each primary order, so type, bounds and field flags may come from an earlier
		/// order.
		/// </summary>
		public class PrimaryOrderCommon : DrawingOrder
		{

			/// <summary>
			/// A new header starts as PatBlt, and keeps that type until a control byte with 0x08
			/// supplies one.
			/// </summary>
			private byte primaryOrderType = (byte)PrimaryDrawingOrder.PatBlt;
			private byte boundsFlags;
			private short boundsLeft;
			private short boundsTop;
			private short boundsRight;
			private short boundsBottom;
			private bool allCoordsAreDeltas;

			private uint fieldFlags;
			private bool hasBounds;

			/// <summary>
			/// Indexed by primary order type; gives how many field-flag bytes that type normally
			/// carries. Types past its end are rejected in FromStream.
			/// </summary>
			private static int[] fieldBytes = new int[] { 1, 2, 1, 0, 0, 0, 0, 1, 1, 2, 1, 1, 0, 2, 3, 1, 2, 2, 2, 2, 1, 2, 1, 0, 2, 1, 2, 3 };

			/// <summary>
			/// Indexed by the raw operation byte from the stream; orders store the table entry, not
			/// the byte, and a new order starts with entry 0.
			/// </summary>
			public static UInt32[] rop3CodeTable = new UInt32[] {0x00000042,0x00010289,0x00020C89,0x000300AA,0x00040C88,0x000500A9,0x00060865,0x000702C5,
	        0x00080F08,0x00090245,0x000A0329,0x000B0B2A,0x000C0324,0x000D0B25,0x000E08A5,0x000F0001,0x00100C85,0x001100A6,0x00120868,0x001302C8,0x00140869,
	        0x001502C9,0x00165CCA,0x00171D54,0x00180D59,0x00191CC8,0x001A06C5,0x001B0768,0x001C06CA,0x001D0766,0x001E01A5,0x001F0385,0x00200F09,0x00210248,
	        0x00220326,0x00230B24,0x00240D55,0x00251CC5,0x002606C8,0x00271868,0x00280369,0x002916CA,0x002A0CC9,0x002B1D58,0x002C0784,0x002D060A,0x002E064A,
	        0x002F0E2A,0x0030032A,0x00310B28,0x00320688,0x00330008,0x003406C4,0x00351864,0x003601A8,0x00370388,0x0038078A,0x00390604,0x003A0644,0x003B0E24,
	        0x003C004A,0x003D18A4,0x003E1B24,0x003F00EA,0x00400F0A,0x00410249,0x00420D5D,0x00431CC4,0x00440328,0x00450B29,0x004606C6,0x0047076A,0x00480368,
	        0x004916C5,0x004A0789,0x004B0605,0x004C0CC8,0x004D1954,0x004E0645,0x004F0E25,0x00500325,0x00510B26,0x005206C9,0x00530764,0x005408A9,0x00550009,
	        0x005601A9,0x00570389,0x00580785,0x00590609,0x005A0049,0x005B18A9,0x005C0649,0x005D0E29,0x005E1B29,0x005F00E9,0x00600365,0x006116C6,0x00620786,
	        0x00630608,0x00640788,0x00650606,0x00660046,0x006718A8,0x006858A6,0x00690145,0x006A01E9,0x006B178A,0x006C01E8,0x006D1785,0x006E1E28,0x006F0C65,
	        0x00700CC5,0x00711D5C,0x00720648,0x00730E28,0x00740646,0x00750E26,0x00761B28,0x007700E6,0x007801E5,0x00791786,0x007A1E29,0x007B0C68,0x007C1E24,
	        0x007D0C69,0x007E0955,0x007F03C9,0x008003E9,0x00810975,0x00820C49,0x00831E04,0x00840C48,0x00851E05,0x008617A6,0x008701C5,0x008800C6,0x00891B08,
	        0x008A0E06,0x008B0666,0x008C0E08,0x008D0668,0x008E1D7C,0x008F0CE5,0x00900C45,0x00911E08,0x009217A9,0x009301C4,0x009417AA,0x009501C9,0x00960169,
	        0x0097588A,0x00981888,0x00990066,0x009A0709,0x009B07A8,0x009C0704,0x009D07A6,0x009E16E6,0x009F0345,0x00A000C9,0x00A11B05,0x00A20E09,0x00A30669,
	        0x00A41885,0x00A50065,0x00A60706,0x00A707A5,0x00A803A9,0x00A90189,0x00AA0029,0x00AB0889,0x00AC0744,0x00AD06E9,0x00AE0B06,0x00AF0229,0x00B00E05,
	        0x00B10665,0x00B21974,0x00B30CE8,0x00B4070A,0x00B507A9,0x00B616E9,0x00B70348,0x00B8074A,0x00B906E6,0x00BA0B09,0x00BB0226,0x00BC1CE4,0x00BD0D7D,
	        0x00BE0269,0x00BF08C9,0x00C000CA,0x00C11B04,0x00C21884,0x00C3006A,0x00C40E04,0x00C50664,0x00C60708,0x00C707AA,0x00C803A8,0x00C90184,0x00CA0749,
	        0x00CB06E4,0x00CC0020,0x00CD0888,0x00CE0B08,0x00CF0224,0x00D00E0A,0x00D1066A,0x00D20705,0x00D307A4,0x00D41D78,0x00D50CE9,0x00D616EA,0x00D70349,
	        0x00D80745,0x00D906E8,0x00DA1CE9,0x00DB0D75,0x00DC0B04,0x00DD0228,0x00DE0268,0x00DF08C8,0x00E003A5,0x00E10185,0x00E20746,0x00E306EA,0x00E40748,
	        0x00E506E5,0x00E61CE8,0x00E70D79,0x00E81D74,0x00E95CE6,0x00EA02E9,0x00EB0849,0x00EC02E8,0x00ED0848,0x00EE0086,0x00EF0A08,0x00F00021,0x00F10885,
	        0x00F20B05,0x00F3022A,0x00F40B0A,0x00F50225,0x00F60265,0x00F708C5,0x00F802E5,0x00F90845,0x00FA0089,0x00FB0A09,0x00FC008A,0x00FD0A0A,0x00FE02A9,
	        0x00FF0062};
			public bool HasBounds { get {
				return hasBounds; }
				set {
					hasBounds = value; }
			}
			public short BoundsLeft { get {
				return boundsLeft; }
				set {
					boundsLeft = value; }
			}
			public short BoundsTop { get {
				return boundsTop; }
				set {
					boundsTop = value; }
			}
			public short BoundsRight { get {
				return boundsRight; }
				set {
					boundsRight = value; }
			}
			public short BoundsBottom { get {
				return boundsBottom; }
				set {
					boundsBottom = value; }
			}



			public byte PrimaryOrderType()
			{
				return primaryOrderType;
			}

			public uint FieldFlags()
			{
				return fieldFlags;
			}

			public bool AllCoordsAreDeltas()
			{
				return allCoordsAreDeltas;
			}

			/// <summary>
			/// Fills the header from the control byte and stream, reusing o when it is given; a
			/// null o creates a new header.
			/// </summary>
			public static PrimaryOrderCommon FromStream(PrimaryOrderCommon o, byte controlFlags, MemoryStream ms)
			{

				if (o == null)
				{
					o = new PrimaryOrderCommon();
				}

				// Without 0x08 the order type is not sent and the previous order's type is used.
				if ((controlFlags & 0x08) == 0x08)
				{
					o.primaryOrderType = (byte)ms.ReadByte();
				}

				byte orderType = o.primaryOrderType;

				if (orderType >= fieldBytes.Length)
				{
					throw new InvalidDataException("Unknown primary order type.");
				}

				// 0x40 drops one field-flag byte and 0x80 drops two more, never below zero; a
				// table count of 3 with both flags set leaves 0 bytes, and a count of 0 with 0x40
				// gives -1, which reads nothing.
				int fieldBytesToRead = fieldBytes[orderType];
				if ((controlFlags & 0x40) == 0x40)
				{
					fieldBytesToRead--;
				}
				if ((controlFlags & 0x80) == 0x80)
				{
					if (fieldBytesToRead > 1)
					{
						fieldBytesToRead -= 2;
					}
					else
					{
						fieldBytesToRead = 0;
					}
				}

				// Field-flag bytes are little-endian and absent high bytes stay zero: bytes 0x21,
				// 0x01 give 0x0121.
				o.fieldFlags = 0;
				for (int i = 0; i < fieldBytesToRead; i++)
				{
					o.fieldFlags = (uint)(o.fieldFlags | (ms.ReadByte() << (i * 8)));
				}

				// Reset on every order, so bounds read from an earlier order are only used when
				// this order asks for them.
				o.boundsFlags = 0x0F;
				o.hasBounds = false;
				if ((controlFlags & 0x04) == 0x04)
				{
					o.hasBounds = true;
					// With 0x04 and 0x20 both set, bounds apply but no bytes are read, so the
					// previous edges are reused.
					if ((controlFlags & 0x20) == 0)
					{
						o.boundsFlags = (byte)ms.ReadByte();

						// For each edge a low-nibble bit reads an absolute 16-bit value, the
						// matching high-nibble bit adds a signed byte, and neither keeps the old
						// value; left 50 with flag 0x10 and byte 0x05 becomes 55.
						if ((o.boundsFlags & 0x01) == 0x01)
						{
							o.boundsLeft = (short)LittleEndian.ReadUInt16(ms);
						}
						else if ((o.boundsFlags & 0x10) == 0x10)
						{
							o.boundsLeft = (short)(o.boundsLeft + (sbyte)ms.ReadByte());
						}
						if ((o.boundsFlags & 0x02) == 0x02)
						{
							o.boundsTop = (short)LittleEndian.ReadUInt16(ms);
						}
						else if ((o.boundsFlags & 0x20) == 0x20)
						{
							o.boundsTop = (short)(o.boundsTop + (sbyte)ms.ReadByte());
						}
						if ((o.boundsFlags & 0x04) == 0x04)
						{
							o.boundsRight = (short)LittleEndian.ReadUInt16(ms);
						}
						else if ((o.boundsFlags & 0x40) == 0x40)
						{
							o.boundsRight = (short)(o.boundsRight + (sbyte)ms.ReadByte());
						}
						if ((o.boundsFlags & 0x08) == 0x08)
						{
							o.boundsBottom = (short)LittleEndian.ReadUInt16(ms);
						}
						else if ((o.boundsFlags & 0x80) == 0x80)
						{
							o.boundsBottom = (short)(o.boundsBottom + (sbyte)ms.ReadByte());
						}
					}
				}

				// When set, every coordinate field in the order reader is a signed one-byte change
				// to its previous value.
				o.allCoordsAreDeltas = false;
				if ((controlFlags & 0x10) == 0x10)
				{
					o.allCoordsAreDeltas = true;
				}

				return o;
			}

		}

		/// <summary>
		/// A cached-bitmap copy order. Instances are reused across orders, so only fields named by
		/// the header's field flags change.
		/// </summary>
		public class MemBlt : DrawingOrder
		{
			private ushort cacheId;
			private ushort cacheColorTableId;
			private short left;
			private short top;
			private short width;
			private short height;
			private uint rop;
			public short SrcX;
			public short SrcY;
			private ushort cacheIndex;


			public short Left { get {
				return left; }
				set {
					left = value; }
			}
			public short Top { get {
				return top; }
				set {
					top = value; }
			}
			public short Width { get {
				return width; }
				set {
					width = value; }
			}
			public short Height { get {
				return height; }
				set {
					height = value; }
			}
			public UInt32 Rop { get {
				return rop; }
				set {
					rop = value; }
			}
			public ushort CacheId { get {
				return cacheId; }
				set {
					cacheId = value; }
			}
			public ushort CacheIndex { get {
				return cacheIndex; }
				set {
					cacheIndex = value; }
			}

			public static MemBlt FromStream(MemBlt o, PrimaryOrderCommon poc, MemoryStream ms)
			{

				// A new instance begins with all coordinates zero and operation table entry 0.
				if (o == null)
				{
					o = new MemBlt();
					o.rop = PrimaryOrderCommon.rop3CodeTable[0];

				}

				UInt32 fieldFlags = poc.FieldFlags();
				bool deltaCoords = poc.AllCoordsAreDeltas();

				if ((fieldFlags & 0x00000001) == 0x00000001)
				{
					o.cacheId = LittleEndian.ReadUInt16(ms);
				}
				// The 16-bit cache field carries two values: its high byte is kept as the color
				// table id and its low byte as the cache id, so 0x0203 gives table 2 and cache 3.
				o.cacheColorTableId = (ushort)(o.cacheId >> 8);
				o.cacheId = (ushort)(o.cacheId & 0x00FF);

				if ((fieldFlags & 0x00000002) == 0x00000002)
				{
					ReadCoordinate(ref o.left, deltaCoords, ms);
				}
				if ((fieldFlags & 0x00000004) == 0x00000004)
				{
					ReadCoordinate(ref o.top, deltaCoords, ms);
				}
				if ((fieldFlags & 0x00000008) == 0x00000008)
				{
					ReadCoordinate(ref o.width, deltaCoords, ms);
				}
				if ((fieldFlags & 0x00000010) == 0x00000010)
				{
					ReadCoordinate(ref o.height, deltaCoords, ms);
				}
				if ((fieldFlags & 0x00000020) == 0x00000020)
				{
					// One byte selects an entry from the operation table; the entry, not the byte,
					// is stored.
					o.rop = PrimaryOrderCommon.rop3CodeTable[ms.ReadByte()];
				}
				if ((fieldFlags & 0x00000040) == 0x00000040)
				{
					ReadCoordinate(ref o.SrcX, deltaCoords, ms);
				}
				if ((fieldFlags & 0x00000080) == 0x00000080)
				{
					ReadCoordinate(ref o.SrcY, deltaCoords, ms);
				}
				if ((fieldFlags & 0x00000100) == 0x00000100)
				{
					o.cacheIndex = LittleEndian.ReadUInt16(ms);
				}

				return o;
			}
		}

		/// <summary>
		/// A screen-to-screen copy order: bits 0x01 to 0x08 carry the destination rectangle, 0x10
		/// the operation byte, and 0x20 and 0x40 the source point.
		/// </summary>
		public class ScrBlt : DrawingOrder
		{
			private short left;
			private short top;
			private short width;
			private short height;
			private uint rop;
			private short srcX;
			private short srcY;


			public short Left { get {
				return left; }
				set {
					left = value; }
			}
			public short Top { get {
				return top; }
				set {
					top = value; }
			}
			public short Width { get {
				return width; }
				set {
					width = value; }
			}
			public short Height { get {
				return height; }
				set {
					height = value; }
			}
			public UInt32 Rop { get {
				return rop; }
				set {
					rop = value; }
			}
			public short SrcX { get {
				return srcX; }
				set {
					srcX = value; }
			}
			public short SrcY { get {
				return srcY; }
				set {
					srcY = value; }
			}


			public static ScrBlt FromStream(ScrBlt o, PrimaryOrderCommon poc, MemoryStream ms)
			{
				if (o == null)
				{
					o = new ScrBlt();
					o.rop = PrimaryOrderCommon.rop3CodeTable[0];
				}

				UInt32 fieldFlags = poc.FieldFlags();
				bool deltaCoords = poc.AllCoordsAreDeltas();

				if ((fieldFlags & 0x00000001) == 0x00000001)
				{
					ReadCoordinate(ref o.left, deltaCoords, ms);
				}
				if ((fieldFlags & 0x00000002) == 0x00000002)
				{
					ReadCoordinate(ref o.top, deltaCoords, ms);
				}
				if ((fieldFlags & 0x00000004) == 0x00000004)
				{
					ReadCoordinate(ref o.width, deltaCoords, ms);
				}
				if ((fieldFlags & 0x00000008) == 0x00000008)
				{
					ReadCoordinate(ref o.height, deltaCoords, ms);
				}
				if ((fieldFlags & 0x00000010) == 0x00000010)
				{
					o.rop = PrimaryOrderCommon.rop3CodeTable[ms.ReadByte()];
				}
				if ((fieldFlags & 0x00000020) == 0x00000020)
				{
					ReadCoordinate(ref o.srcX, deltaCoords, ms);
				}
				if ((fieldFlags & 0x00000040) == 0x00000040)
				{
					ReadCoordinate(ref o.srcY, deltaCoords, ms);
				}

				return o;
			}
		}

		/// <summary>
		/// A destination-only order: the same rectangle and operation fields as ScrBlt at the same
		/// flag bits, with no source point read.
		/// </summary>
		public class DstBlt : DrawingOrder
		{
			private short left;
			private short top;
			private short width;
			private short height;
			private uint rop;
			private short srcX;
			private short srcY;


			public short Left { get {
				return left; }
				set {
					left = value; }
			}
			public short Top { get {
				return top; }
				set {
					top = value; }
			}
			public short Width { get {
				return width; }
				set {
					width = value; }
			}
			public short Height { get {
				return height; }
				set {
					height = value; }
			}
			public UInt32 Rop { get {
				return rop; }
				set {
					rop = value; }
			}
			public short SrcX { get {
				return srcX; }
				set {
					srcX = value; }
			}
			public short SrcY { get {
				return srcY; }
				set {
					srcY = value; }
			}

			public static DstBlt FromStream(DstBlt o, PrimaryOrderCommon poc, MemoryStream ms)
			{

				if (o == null)
				{
					o = new DstBlt();
					o.rop = PrimaryOrderCommon.rop3CodeTable[0];

				}

				UInt32 fieldFlags = poc.FieldFlags();
				bool deltaCoords = poc.AllCoordsAreDeltas();

				if ((fieldFlags & 0x00000001) == 0x00000001)
				{
					ReadCoordinate(ref o.left, deltaCoords, ms);
				}
				if ((fieldFlags & 0x00000002) == 0x00000002)
				{
					ReadCoordinate(ref o.top, deltaCoords, ms);
				}
				if ((fieldFlags & 0x00000004) == 0x00000004)
				{
					ReadCoordinate(ref o.width, deltaCoords, ms);
				}
				if ((fieldFlags & 0x00000008) == 0x00000008)
				{
					ReadCoordinate(ref o.height, deltaCoords, ms);
				}
				if ((fieldFlags & 0x00000010) == 0x00000010)
				{
					o.rop = PrimaryOrderCommon.rop3CodeTable[ms.ReadByte()];
				}

				return o;
			}
		}

		/// <summary>
		/// A pattern fill order whose fields persist across orders like the other primary orders;
		/// it reads rectangle, operation, two colors and brush fields.
		/// </summary>
		public class PatBlt : DrawingOrder
		{
			private short left;
			private short top;
			private short width;
			private short height;
			private uint rop;
			private uint backColor;
			private uint foreColor;
			private int brushOrgX;
			private int brushOrgY;
			private byte brushStyle;
			private byte brushHatch;
			private byte[] brushExtra;
			private uint index;
			private uint bpp;


			public short Left { get {
				return left; }
				set {
					left = value; }
			}
			public short Top { get {
				return top; }
				set {
					top = value; }
			}
			public short Width { get {
				return width; }
				set {
					width = value; }
			}
			public short Height { get {
				return height; }
				set {
					height = value; }
			}
			public uint Rop { get {
				return rop; }
				set {
					rop = value; }
			}
			public uint BackColor { get {
				return backColor; }
				set {
					backColor = value; }
			}
			public uint ForeColor { get {
				return foreColor; }
				set {
					foreColor = value; }
			}
			public int BrushOrgX { get {
				return brushOrgX; }
				set {
					brushOrgX = value; }
			}
			public int BrushOrgY { get {
				return brushOrgY; }
				set {
					brushOrgY = value; }
			}
			public byte BrushStyle { get {
				return brushStyle; }
				set {
					brushStyle = value; }
			}
			public byte BrushHatch { get {
				return brushHatch; }
				set {
					brushHatch = value; }
			}
			public byte[] BrushExtra { get {
				return brushExtra; }
				set {
					brushExtra = value; }
			}
			public uint Bpp { get {
				return bpp; }
				set {
					bpp = value; }
			}




			public static PatBlt FromStream(PatBlt o, PrimaryOrderCommon poc, MemoryStream ms)
			{
				if (o == null)
				{
					o = new PatBlt();
					o.rop = PrimaryOrderCommon.rop3CodeTable[0];
				}

				// Bits 0x01 to 0x40 are tested first; brush fields start at bit 0x80.
				uint fieldFlags = poc.FieldFlags();
				bool deltaCoords = poc.AllCoordsAreDeltas();

				if ((fieldFlags & 0x00000001) == 0x00000001)
				{
					ReadCoordinate(ref o.left, deltaCoords, ms);
				}
				if ((fieldFlags & 0x00000002) == 0x00000002)
				{
					ReadCoordinate(ref o.top, deltaCoords, ms);
				}
				if ((fieldFlags & 0x00000004) == 0x00000004)
				{
					ReadCoordinate(ref o.width, deltaCoords, ms);
				}
				if ((fieldFlags & 0x00000008) == 0x00000008)
				{
					ReadCoordinate(ref o.height, deltaCoords, ms);
				}
				if ((fieldFlags & 0x00000010) == 0x00000010)
				{
					o.rop = PrimaryOrderCommon.rop3CodeTable[(ms.ReadByte())];
				}
				if ((fieldFlags & 0x00000020) == 0x00000020)
				{
					o.backColor = ReadGenericColor(ms);
				}
				if ((fieldFlags & 0x00000040) == 0x00000040)
				{
					o.foreColor = ReadGenericColor(ms);
				}

				// After the shift, bit 0x80 of the original flags is tested as 0x01, 0x100 as
				// 0x02, and so on.
				fieldFlags >>= 7;
				if ((fieldFlags & 0x00000001) == 0x00000001)
				{
					// Brush origins are read as unsigned bytes, 0 to 255.
					o.brushOrgX = ms.ReadByte();
				}
				if ((fieldFlags & 0x00000002) == 0x00000002)
				{
					o.brushOrgY = ms.ReadByte();
				}
				if ((fieldFlags & 0x00000004) == 0x00000004)
				{
					o.brushStyle = (byte)(ms.ReadByte());
				}
				if ((fieldFlags & 0x00000008) == 0x00000008)
				{
					o.brushHatch = (byte)(ms.ReadByte());
				}

				// The brush style checked here may come from an earlier order when this order does
				// not resend it. With 0x80 set, the hatch byte becomes an index and the low nibble
				// a depth code; 0x03 maps to 8 and an unlisted code such as 0x02 stays as 2.
				if ((o.brushStyle & 0x80) == 0x80)
				{
					o.index = o.brushHatch;

					o.bpp = (uint)(o.brushStyle & 0x0f);
					switch (o.bpp)
					{
						case 0x01:
							o.bpp = 1;
							break;
						case 0x03:
							o.bpp = 8;
							break;
						case 0x04:
							o.bpp = 16;
							break;
						case 0x05:
							o.bpp = 24;
							break;
						case 0x06:
							o.bpp = 32;
							break;
					}
				}

				// Seven further bytes are stored in reverse, from index 7 down to 1, and index 0
				// takes the hatch byte, so the eight bytes form one pattern.
				if ((fieldFlags & 0x00000010) == 0x00000010)
				{
					o.brushExtra = new byte[8];
					o.brushExtra[7] = (byte)(ms.ReadByte());
					o.brushExtra[6] = (byte)(ms.ReadByte());
					o.brushExtra[5] = (byte)(ms.ReadByte());
					o.brushExtra[4] = (byte)(ms.ReadByte());
					o.brushExtra[3] = (byte)(ms.ReadByte());
					o.brushExtra[2] = (byte)(ms.ReadByte());
					o.brushExtra[1] = (byte)(ms.ReadByte());
					o.brushExtra[0] = o.brushHatch;
				}

				return o;
			}

		}

		/// <summary>
		/// A solid rectangle order; its color is kept across orders and changed one byte at a time.
		/// </summary>
		public class OpaqueRect : DrawingOrder
		{
			private short left;
			private short top;
			private short width;
			private short height;
			private uint rop;
			private short srcX;
			private short srcY;
			private uint color;


			public short Left { get {
				return left; }
				set {
					left = value; }
			}
			public short Top { get {
				return top; }
				set {
					top = value; }
			}
			public short Width { get {
				return width; }
				set {
					width = value; }
			}
			public short Height { get {
				return height; }
				set {
					height = value; }
			}
			public uint Rop { get {
				return rop; }
				set {
					rop = value; }
			}
			public short SrcX { get {
				return srcX; }
				set {
					srcX = value; }
			}
			public short SrcY { get {
				return srcY; }
				set {
					srcY = value; }
			}
			public uint Color { get {
				return color; }
				set {
					color = value; }
			}

			/// <summary>
			/// Unlike the other readers a new instance gets no operation table entry; its color and
			/// operation start at zero.
			/// </summary>
			public static OpaqueRect FromStream(OpaqueRect o, PrimaryOrderCommon poc, MemoryStream ms)
			{
				if (o == null)
				{
					o = new OpaqueRect();
				}

				uint fieldFlags = poc.FieldFlags();
				bool deltaCoords = poc.AllCoordsAreDeltas();

				if ((fieldFlags & 0x00000001) == 0x00000001)
				{
					ReadCoordinate(ref o.left, deltaCoords, ms);
				}
				if ((fieldFlags & 0x00000002) == 0x00000002)
				{
					ReadCoordinate(ref o.top, deltaCoords, ms);
				}
				if ((fieldFlags & 0x00000004) == 0x00000004)
				{
					ReadCoordinate(ref o.width, deltaCoords, ms);
				}
				if ((fieldFlags & 0x00000008) == 0x00000008)
				{
					ReadCoordinate(ref o.height, deltaCoords, ms);
				}
				// Each color bit replaces one byte and keeps the others; color 0x00112233 with
				// only 0x10 set and byte 0xAA becomes 0x001122AA.
				if ((fieldFlags & 0x00000010) == 0x00000010)
				{
					o.color = (uint)((o.color & 0xFFFFFF00) | (uint)ms.ReadByte());
				}
				if ((fieldFlags & 0x00000020) == 0x00000020)
				{
					o.color = (uint)((o.color & 0xFFFF00FF) | (uint)(ms.ReadByte() << 8));
				}
				if ((fieldFlags & 0x00000040) == 0x00000040)
				{
					o.color = (uint)((o.color & 0xFF00FFFF) | (uint)((ms.ReadByte() << 16)));
				}

				return o;
			}

		}

		private class CacheBitmapUncompressed : DrawingOrder
		{
			public static CacheBitmapUncompressed FromStream(ushort orderLength, ushort extraFlags, MemoryStream ms)
			{
				throw new MissingMethodException();
			}
		}

		private class CacheColorTable : DrawingOrder
		{

			public static CacheColorTable FromStream(ushort orderLength, ushort extraFlags, MemoryStream ms)
			{
				throw new MissingMethodException();
			}
		}

		private class CacheBitmapCompressed : DrawingOrder
		{
			public static CacheBitmapCompressed FromStream(ushort orderLength, ushort extraFlags, MemoryStream ms)
			{
				throw new MissingMethodException();
			}
		}

		/// <summary>
		/// Text is not drawn (no glyph cache is offered, though a server may send glyphs anyway),
		/// so the glyphs are read past: the order length counts from the control byte, less 13,
		/// and the control byte, length, extra flags and type (6 bytes) are already read.
		/// </summary>
		private class CacheGlyph : DrawingOrder
		{
			public static CacheGlyph FromStream(ushort orderLength, ushort extraFlags, MemoryStream ms)
			{
				// An order length of 20 moves the position on by 27 bytes, past the whole glyph
				// order.
				ms.Position += orderLength + 13 - 6;
				return new CacheGlyph();
			}
		}

		/// <summary>
		/// Text from the glyph cache, read past like CacheGlyph: the fields the field flags name,
		/// whose coordinates are plain 2-byte values, and the glyph data counted by its first byte.
		/// </summary>
		private class GlyphIndex : DrawingOrder
		{
			/// <summary>
			/// Byte counts for field-flag bits 0 to 20, in bit order; bit 21 is handled separately
			/// below.
			/// </summary>
			private static int[] fieldSizes = new int[] { 1, 1, 1, 1, 3, 3, 2, 2, 2, 2, 2, 2, 2, 2, 1, 1, 1, 1, 7, 2, 2 };

			public static GlyphIndex FromStream(PrimaryOrderCommon poc, MemoryStream ms)
			{
				uint fieldFlags = poc.FieldFlags();
				// Fields are skipped in ascending bit order; flags 0x11 skip 1 byte for bit 0 and
				// 3 for bit 4.
				for (int i = 0; i < fieldSizes.Length; i++)
				{
					if ((fieldFlags & (1u << i)) != 0)
					{
						ms.Position += fieldSizes[i];
					}
				}
				// Bit 21 marks glyph data whose length is its first byte; a length of 10 moves the
				// position past 11 bytes in all.
				if ((fieldFlags & 0x00200000) != 0)
				{
					int cbData = ms.ReadByte();
					ms.Position += cbData;
				}
				return new GlyphIndex();
			}
		}

		/// <summary>
		/// A cache-bitmap order of the second revision, used for both the compressed and
		/// uncompressed type; the caller passes which one it is.
		/// </summary>
		public class CacheBitmapRev2 : DrawingOrder
		{
			private bool isCompressed;

			private ushort cacheId;
			private ushort bitsPerPixel;
			private ushort flags;
			private uint key1;
			private uint key2;
			private ushort bitmapWidth;
			private ushort bitmapHeight;
			private UInt32 bitmapLength;
			private ushort cacheIndex;
			private ushort cbCompFirstRowSize;
			private ushort cbCompMainBodySize;
			private ushort cbScanWidth;
			private ushort cbUncompressedSize;
			private byte[] bitmapDataStream;


			public bool IsCompressed { get {
				return isCompressed; }
				set {
					isCompressed = value; }
			}
			public ushort CacheId { get {
				return cacheId; }
				set {
					cacheId = value; }
			}
			public ushort BitsPerPixel { get {
				return bitsPerPixel; }
				set {
					bitsPerPixel = value; }
			}
			public ushort BitmapWidth { get {
				return bitmapWidth; }
				set {
					bitmapWidth = value; }
			}
			public ushort BitmapHeight { get {
				return bitmapHeight; }
				set {
					bitmapHeight = value; }
			}
			public ushort CacheIndex { get {
				return cacheIndex; }
				set {
					cacheIndex = value; }
			}
			public byte[] BitmapDataStream { get {
				return bitmapDataStream; }
				set {
					bitmapDataStream = value; }
			}

			public static CacheBitmapRev2 FromStream(ushort orderLength, ushort extraFlags, bool isCompressed, MemoryStream ms)
			{
				CacheBitmapRev2 o = new CacheBitmapRev2();

				o.IsCompressed = isCompressed;

				// Extra flags pack three values: cache id in bits 0-1, depth code in bits 3-6 and
				// order flags in bits 7-15. 0x0099 gives cache 1, depth code 3 (8 bits per pixel)
				// and flags 0x0001.
				o.cacheId = (ushort)(extraFlags & 0x0003);
				o.bitsPerPixel = (ushort)((extraFlags & 0x0078) >> 3);
				// Depth codes outside 3 to 6 are kept as the raw code.
				switch (o.bitsPerPixel)
				{
					case 0x03:
						o.bitsPerPixel = 8;
						break;
					case 0x04:
						o.bitsPerPixel = 16;
						break;
					case 0x05:
						o.bitsPerPixel = 24;
						break;
					case 0x06:
						o.bitsPerPixel = 32;
						break;
				}
				o.flags = (ushort)((extraFlags & 0xFF80) >> 7);

				// Flag 0x0002 adds two 32-bit keys before the size fields.
				if ((o.flags & 0x0002) == 0x0002)
				{
					o.key1 = LittleEndian.ReadUInt32(ms);
					o.key2 = LittleEndian.ReadUInt32(ms);
				}

				// Flag 0x0001 sends one dimension for a square bitmap, used for both width and
				// height.
				if ((o.flags & 0x0001) == 0x0001)
				{
					o.bitmapWidth = BigEndian.ReadUInt16Var(ms);
					o.bitmapHeight = o.bitmapWidth;
				}
				else
				{
					o.bitmapWidth = BigEndian.ReadUInt16Var(ms);
					o.bitmapHeight = BigEndian.ReadUInt16Var(ms);
				}

				o.bitmapLength = BigEndian.ReadUInt32Var(ms);
				o.cacheIndex = BigEndian.ReadUInt16Var(ms);

				// Flag 0x0010 replaces whatever index was read with 0x7FFF.
				if ((o.flags & 0x0010) == 0x0010)
				{
					o.cacheIndex = 0x7FFF;
				}

				// A compressed bitmap has an 8-byte header before its data unless 0x0008 is set.
				// Its main body size then replaces the length read above.
				if (isCompressed && (o.flags & 0x0008) == 0)
				{
					o.cbCompFirstRowSize = (ushort)LittleEndian.ReadUInt16(ms);
					o.cbCompMainBodySize = (ushort)LittleEndian.ReadUInt16(ms);
					o.cbScanWidth = (ushort)LittleEndian.ReadUInt16(ms);
					o.cbUncompressedSize = (ushort)LittleEndian.ReadUInt16(ms);

					o.bitmapLength = o.cbCompMainBodySize;
				}

				// The length is checked against the bytes left in the stream, so a length that
				// overruns the stream throws instead of allocating or reading past the end.
				if (o.bitmapLength > ms.Length - ms.Position)
				{
					throw new InvalidDataException("Bitmap length exceeds the available data.");
				}

				o.bitmapDataStream = new byte[o.bitmapLength];
				ms.Read(o.bitmapDataStream, 0, ((int)o.bitmapLength));

				return o;
			}
		}

		/// <summary>
		/// A cache-brush order: an entry number, a format mapped to a bit depth, sizes, style and
		/// the pattern bytes.
		/// </summary>
		public class CacheBrush : DrawingOrder
		{
			private byte cacheEntry;
			private byte bitmapFormat;
			private uint bpp;
			private byte cx;
			private byte cy;
			private byte style;
			private byte bytes;
			private byte[] brushData;
			/// <summary>
			/// Maps the format byte to bits per pixel; formats 0 and 2 map to 0, and formats 7 or
			/// higher throw.
			/// </summary>
			private static uint[] bitmapFormatToBpp = new uint[] { 0, 1, 0, 8, 16, 24, 32 };


			public uint Bpp { get {
				return bpp; }
				set {
					bpp = value; }
			}
			public byte CacheEntry { get {
				return cacheEntry; }
				set {
					cacheEntry = value; }
			}
			public byte[] BrushData { get {
				return brushData; }
				set {
					brushData = value; }
			}


			public static CacheBrush FromStream(ushort orderLength, ushort extraFlags, MemoryStream ms)
			{
				CacheBrush o = new CacheBrush();

				o.cacheEntry = (byte)(ms.ReadByte());
				o.bitmapFormat = (byte)(ms.ReadByte());
				if (o.bitmapFormat >= bitmapFormatToBpp.Length)
				{
					throw new InvalidDataException("Unknown brush bitmap format.");
				}
				o.bpp = bitmapFormatToBpp[o.bitmapFormat];
				o.cx = (byte)(ms.ReadByte());
				o.cy = (byte)(ms.ReadByte());
				o.style = (byte)(ms.ReadByte());
				o.bytes = (byte)(ms.ReadByte());

				// A 1-bit brush is eight bytes read in reverse, so the first byte read lands at
				// index 7.
				if (o.bpp == 1)
				{
					o.brushData = new byte[8];
					for (int i = 7; i >= 0; i--)
					{
						o.brushData[i] = (byte)(ms.ReadByte());
					}
				}
				else
				{
					// Rows are read last row first; at 8 bits per pixel each row is 8 bytes, so
					// the first row read lands at offset 56 and the last at 0. A depth of 0 gives
					// an empty array and reads nothing.
					o.brushData = new byte[64 * o.bpp];
					uint scanline = (uint)(o.bpp / 8 * 8);
					for (int i = 7; i >= 0; i--)
					{
						ms.Read(o.brushData, (int)(i * scanline), (int)scanline);
					}
				}

				return o;
			}
		}

		private class CacheBitmapCompressedRev3 : DrawingOrder
		{
			public static CacheBitmapCompressedRev3 FromStream(ushort orderLength, ushort extraFlags, MemoryStream ms)
			{
				throw new MissingMethodException();
			}
		}

		/// <summary>
		/// An off-screen bitmap order: a 15-bit id, a width and height, and an optional list of
		/// 16-bit indices.
		/// </summary>
		public class OffScreenBitmap : DrawingOrder
		{
			private ushort offscreenBitmapId;
			private ushort cx;
			private ushort cy;
			private ushort cIndices;
			private List<ushort> indices;


			public ushort OffscreenBitmapId { get {
				return offscreenBitmapId; }
				set {
					offscreenBitmapId = value; }
			}
			public ushort Cx { get {
				return cx; }
				set {
					cx = value; }
			}
			public ushort Cy { get {
				return cy; }
				set {
					cy = value; }
			}
			public ushort CIndices { get {
				return cIndices; }
				set {
					cIndices = value; }
			}
			public List<ushort> Indices { get {
				return indices; }
				set {
					indices = value; }
			}



			public static OffScreenBitmap FromStream(MemoryStream ms)
			{
				OffScreenBitmap o = new OffScreenBitmap();

				// The low 15 bits of the first field give the id; the high bit says whether a
				// count and index list follow.
				ushort flags = LittleEndian.ReadUInt16(ms);
				o.offscreenBitmapId = (ushort)(flags & 0x7FFF);
				o.cx = LittleEndian.ReadUInt16(ms);
				o.cy = LittleEndian.ReadUInt16(ms);

				// The list is created only when at least one index is read, so it stays null when
				// the high bit is clear or the count is zero.
				if ((flags & 0x8000) == 0x8000)
				{
					o.cIndices = LittleEndian.ReadUInt16(ms);
					for (ushort i = 0; i < o.cIndices; i++)
					{
						if (o.indices == null)
						{
							o.indices = new List<ushort>();
						}
						o.indices.Add((ushort)LittleEndian.ReadUInt16(ms));
					}
				}
				return o;
			}


		}

		public class SwitchSurface : DrawingOrder
		{


			private ushort offscreenBitmapId;
			public ushort OffscreenBitmapId { get {
				return offscreenBitmapId; }
				set {
					offscreenBitmapId = value; }
			}

			/// <summary>
			/// The order body is a single 16-bit surface id.
			/// </summary>
			public static SwitchSurface FromStream(MemoryStream ms)
			{
				SwitchSurface o = new SwitchSurface();
				o.offscreenBitmapId = (ushort)LittleEndian.ReadUInt16(ms);
				return o;
			}

		}
	}

}
