/*
 * Drives a PCI Express board by reading and writing fixed-size packets in memory windows, with one
 * descriptor per packet type giving each window's start address. Each packet access is guarded
 * twice: by a per-type monitor, and by a request/grant flag handshake kept in the PgmPacket
 * window. Most higher-level operations (EDID, HDCP keys, flash lock, unique ID, HID input, DMA
 * frame transfers) work the same way: they build a DataIOPacket, write it to the ImageIO window,
 * then re-read that window until the board changes a flag. Frame transfers then wait on
 * per-channel DMA completion events. After Startup, a background worker re-reads the Status packet
 * every 250 ms and raises StatusPacketChanged when its bytes differ from the last copy seen.
 */
namespace Calrevel.IO.PCIe
{
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.Drawing;
	using System.Drawing.Imaging;
	using System.Linq;
	using System.Runtime.InteropServices;
	using System.Security.Cryptography;
	using System.Threading;
	using System.Threading.Tasks;
	using FENVAVEL.Inputs;
	using FENVAVEL.Logging;
	using IO.Packets.Ubi;
	using IO.PCIe.HID;
	using Calrevel.Common;
	using Calrevel.Threading.Tasks;
	using ValreTro.Common;
	using ValreTro.IO.PCIe;

	/// <summary>
	/// The ImageIO descriptor's SyncRoot serves two roles. AcquirePacketLock locks on it for single
	/// ImageIO accesses, and the DataIO helpers hold it across a whole write-then-poll exchange so
	/// that commands from different threads cannot interleave.
	/// </summary>
	public class UbiPCIInterface : PCIExpressInterface
	{
		/// <summary>
		/// Three bytes per pixel match the 24bpp layout. This constant sizes each row in
		/// ReadVideoFrameToBitmap and the total length in ReadVideoFrameToBytes.
		/// </summary>
		private const int bytesPerPixel = 3;
		private const int videoImageMemoryLocation = 0;
		/// <summary>
		/// ReadVideoFrameToBytes reads the frame in chunks of this size. A 640x480 frame is 921,600
		/// bytes, which gives ceil(28.125) = 29 transfers: 28 full chunks and a last one of 921,600
		/// - 917,504 = 4,096 bytes.
		/// </summary>
		private const int transferBlockSize = 32768;

		/// <summary>
		/// Only the eight types added in the constructor are accepted. GetPacket and WritePacket
		/// return false for any other type, and the lock helpers index this list directly.
		/// </summary>
		private readonly SortedList<Packets.PacketType, UbiPacketInfo> packetDescriptors;

		/// <summary>
		/// sendPacket and receivePacket are reused on every call to WriteDIOPacket and
		/// RequestDIOPacket respectively. They are only modified while the ImageIO SyncRoot is
		/// held.
		/// </summary>
		private readonly DataIOPacket sendPacket;
		private readonly DataIOPacket receivePacket;
		/// <summary>
		/// Created in Startup, then shut down and set to null in Shutdown, so it is null whenever
		/// the interface is not started.
		/// </summary>
		private AutoResetWorker statusPacketMonitor;

		#region HID Instancing
		/// <summary>
		/// Each HID object is built with one of these addresses. Index 0 of SendKey and
		/// SendMouseAction uses the HID1 objects, and index 1 uses the HID2 objects.
		/// </summary>
		private const byte keyboardHID1Address = 16;
		private const byte keyboardHID2Address = 18;
		private const byte mouseHID1Address = 17;
		private const byte mouseHID2Address = 19;

		private readonly KeyboardHID keyboardHID1;
		private readonly KeyboardHID keyboardHID2;
		private readonly MouseHID mouseHID1;
		private readonly MouseHID mouseHID2;
		#endregion //HID Instancing

		/// <summary>
		/// Called with 0 in the frame-write polling loops to give up the rest of the time slice
		/// between reads of the ImageIO window.
		/// </summary>
		[DllImport("kernel32.dll")]
		private static extern void Sleep(uint dwMilliseconds);

		public event StatusPacketChangedHandler StatusPacketChanged;
		/// <summary>
		/// Runs on whichever thread calls it. From the status monitor, that is the worker's thread,
		/// not the caller of Startup.
		/// </summary>
		protected void OnStatusPacketChanged(UbiStatusPacket statusPacket)
		{
			if (StatusPacketChanged != null)
			{
				StatusPacketChanged(this, statusPacket);
			}
		}

		/// <summary>
		/// Chains to the main constructor with device ID 0.
		/// </summary>
		public UbiPCIInterface()
			: this(0)
		{
		}

		public UbiPCIInterface(int deviceID)
			: base(deviceID)
		{
			this.packetDescriptors = new SortedList<Packets.PacketType, UbiPacketInfo>();

			// Windows start at 0x07000000, and from RegMap onward each is 0x200 bytes past the
			// previous one. The flag offsets rise by 4 from 0x8 and are added to the PgmPacket
			// start in AcquirePacketLock: for example, Status uses the flag word at 0x07000C00 +
			// 0x8 = 0x07000C08.
			this.packetDescriptors.Add(Packets.PacketType.Status, new UbiPacketInfo { MemoryStartAddress = 0x07000000, PacketAccessRequestFlagOffset = 0x8 });
			this.packetDescriptors.Add(Packets.PacketType.RegMap, new UbiPacketInfo { MemoryStartAddress = 0x07000400, PacketAccessRequestFlagOffset = 0xC });
			this.packetDescriptors.Add(Packets.PacketType.Config, new UbiPacketInfo { MemoryStartAddress = 0x07000600, PacketAccessRequestFlagOffset = 0x10 });
			this.packetDescriptors.Add(Packets.PacketType.RealTime, new UbiPacketInfo { MemoryStartAddress = 0x07000800, PacketAccessRequestFlagOffset = 0x14 });
			this.packetDescriptors.Add(Packets.PacketType.ImageIO, new UbiPacketInfo { MemoryStartAddress = 0x07000A00, PacketAccessRequestFlagOffset = 0x18 });
			this.packetDescriptors.Add(Packets.PacketType.PgmPacket, new UbiPacketInfo { MemoryStartAddress = 0x07000C00, PacketAccessRequestFlagOffset = 0x1C });
			this.packetDescriptors.Add(Packets.PacketType.Ident, new UbiPacketInfo { MemoryStartAddress = 0x07000E00, PacketAccessRequestFlagOffset = 0x20 });
			this.packetDescriptors.Add(Packets.PacketType.Calibration, new UbiPacketInfo { MemoryStartAddress = 0x07001000, PacketAccessRequestFlagOffset = 0x24 });

			this.keyboardHID1 = new KeyboardHID(keyboardHID1Address);
			this.keyboardHID2 = new KeyboardHID(keyboardHID2Address);
			this.mouseHID1 = new MouseHID(mouseHID1Address);
			this.mouseHID2 = new MouseHID(mouseHID2Address);

			this.sendPacket = new DataIOPacket();
			this.receivePacket = new DataIOPacket();
		}

		public override bool Startup(bool enableReceiver, bool enableTransmitter)
		{
			if (!base.Startup(enableReceiver, enableTransmitter))
			{
				return false;
			}

			// The worker is only created after the base startup succeeds, so a failed start leaves
			// statusPacketMonitor null.
			this.statusPacketMonitor = new AutoResetWorker();
			this.statusPacketMonitor.PeriodicSignallingTime = TimeSpan.FromMilliseconds(250);
			// The UbiStatusPacket passed as state is kept between runs as the last-seen copy. The
			// condition lambda is true only while the interface is running and the event has at
			// least one subscriber.
			this.statusPacketMonitor.Startup(statusPacketMonitor_DoWork, new UbiStatusPacket(), () => IsRunning && StatusPacketChanged != null);
			return true;
		}

		/// <summary>
		/// Stops the worker before the base shutdown, and the null check makes repeated calls
		/// harmless here.
		/// </summary>
		public override void Shutdown()
		{
			if (this.statusPacketMonitor != null)
			{
				this.statusPacketMonitor.Shutdown();
				this.statusPacketMonitor = null;
			}
			base.Shutdown();
		}

		/// <summary>
		/// Reads a fresh Status packet and compares its raw bytes with the stored copy. When they
		/// differ, it copies the new bytes into the state object so the next run compares against
		/// them. The event receives the new packet object, not the stored one. A failed read is
		/// traced and reported as a false result without touching the stored copy.
		/// </summary>
		private Task statusPacketMonitor_DoWork(Object state)
		{
			var lastPacket = (UbiStatusPacket)state;
			var newPacket = new UbiStatusPacket();

			if (!GetPacket(newPacket, 0, 0, Packets.PacketType.Status))
			{
				TraceQueue.TraceOld(this, TracingLevel.Warning, "Failed to read status packet");
				return Task.FromResult(false);
			}

			if (!lastPacket.Raw.SequenceEqual(newPacket.Raw))
			{
				newPacket.Raw.CopyTo(lastPacket.Raw, 0);
				OnStatusPacketChanged(newPacket);
			}

			return Task.FromResult(true);
		}

		/// <summary>
		/// Rejects a null packet or an unknown type, then takes the software and hardware lock for
		/// that type. It reads exactly pkt.Raw.Length bytes from the start of the type's window
		/// into the packet. The lock is released only if it was acquired; when AcquirePacketLock
		/// fails, it has already left the monitor itself and returns null.
		/// </summary>
		public virtual bool GetPacket(Packets.Packet pkt, int frameID, int port, Packets.PacketType type, bool useDMA)
		{
			if (pkt == null || !packetDescriptors.ContainsKey(type))
			{
				return false;
			}

			object syncToken = null;
			try
			{
				syncToken = AcquirePacketLock(type);
				if (syncToken == null)
				{
					TraceQueue.TraceOld("GetPacket failed - unable to acquire lock for packet type: " + type, TracingLevel.Error, this);
					return false;
				}

				// Stamps the packet with the window it was read from, replacing any type the
				// caller set.
				pkt.Type = type;

				ulong memStart = packetDescriptors[type].MemoryStartAddress;

				return ReadMemory(pkt.Raw, memStart, pkt.Raw.Length);
			}
			finally
			{
				if (syncToken != null)
				{
					ReleasePacketLock(type);
				}
			}
		}

		/// <summary>
		/// Forwards to the five-argument overload with useDMA false.
		/// </summary>
		public override bool GetPacket(Packets.Packet pkt, int frameID, int port, Packets.PacketType type)
		{
			return GetPacket(pkt, frameID, port, type, false);
		}

		/// <summary>
		/// Reads the packet from the window of its own type, as ReadModifyWritePacket does.
		/// </summary>
		public virtual bool GetPacket(Packets.Packet pkt)
		{
			// The null check runs first because pkt.Type is read to choose the window.
			return pkt != null && GetPacket(pkt, 0, 0, pkt.Type);
		}

		/// <summary>
		/// Mirrors GetPacket under the same lock, but copies pkt.Raw into the window instead of
		/// reading it.
		/// </summary>
		public override bool WritePacket(Packets.Packet pkt, int frameID, int port, Packets.PacketType type)
		{
			if (pkt == null || !packetDescriptors.ContainsKey(type))
			{
				return false;
			}

			object syncToken = null;
			try
			{
				syncToken = AcquirePacketLock(type);
				if (syncToken == null)
				{
					TraceQueue.TraceOld("GetPacket failed - unable to acquire lock for packet type: " + type, TracingLevel.Error, this);
					return false;
				}

				pkt.Type = type;

				ulong memStart = packetDescriptors[type].MemoryStartAddress;

				return WriteMemory(pkt.Raw, memStart, pkt.Raw.Length);
			}
			finally
			{
				if (syncToken != null)
				{
					ReleasePacketLock(type);
				}
			}
		}

		/// <summary>
		/// T's constructor supplies the packet type, so each T maps to one window. DataChanged is
		/// cleared after the read, so only changes made by modifyAction trigger a write unless
		/// forced. It returns true when no write was needed. The packet lock is taken separately
		/// for the read and for the write, not held across the modify step.
		/// </summary>
		public virtual bool ReadModifyWritePacket<T>(Action<T> modifyAction, bool writePacketEvenIfNothingHasChanged = false)
			where T : UbiPacket, new()
		{
			var pkt = new T();
			if (!GetPacket(pkt, 0, 0, pkt.Type))
			{
				TraceQueue.TraceOld(this, TracingLevel.Warning, "Failed to get {0} packet", pkt.GetType().Name);
				return false;
			}
			pkt.DataChanged = false;
			modifyAction(pkt);
			if (writePacketEvenIfNothingHasChanged || pkt.DataChanged)
			{
				if (!WritePacket(pkt, 0, 0, pkt.Type))
				{
					TraceQueue.TraceOld(this, TracingLevel.Warning, "Failed to write {0} packet", pkt.GetType().Name);
					return false;
				}
			}
			return true;
		}

		public virtual byte[] ReadRawEdidDataFromOutput(int outputIndex)
		{
			// Output index 0 maps to location 0x301, and any other index maps to 0x303.
			return this.ReadRawEdidDataFromDataIOLocation(outputIndex == 0 ? 0x301 : 0x303);
		}

		public virtual EdidData ReadEdidDataFromOutput(int outputIndex)
		{
			return this.ReadEdidDataFromDataIOLocation(outputIndex == 0 ? 0x301 : 0x303);
		}

		public virtual byte[] ReadRawEdidDataFromInput(int inputIndex)
		{
			// Input index 0 maps to location 0x300, and any other index maps to 0x302.
			// WriteRawEdidData uses the same mapping.
			return this.ReadRawEdidDataFromDataIOLocation(inputIndex == 0 ? 0x300 : 0x302);
		}

		public virtual EdidData ReadEdidDataFromInput(int inputIndex)
		{
			return this.ReadEdidDataFromDataIOLocation(inputIndex == 0 ? 0x300 : 0x302);
		}

		/// <summary>
		/// Sends a read request for 128 words and waits via ReadDataIOPacket (100 ms before the
		/// first poll, then up to 100 polls 10 ms apart, roughly 1.1 s). Because polling overwrites
		/// the packet with the board's reply, the 256 data bytes are then taken from that reply.
		/// </summary>
		private byte[] ReadRawEdidDataFromDataIOLocation(int locationID)
		{
			var pkt = new DataIOPacket
				{
					Location = (ushort)locationID,
					ReadFlag = DataIOReadFlag.ReadData,
					NumOfWords = 0x80 // 128 words, for 256 bytes
				};

			if (!ReadDataIOPacket(pkt, 100, 10, 100))
			{
				TraceQueue.TraceOld(this, TracingLevel.Warning, "Failed to read EDID (Location ID {0})", locationID);
				return null;
			}

			return pkt.GetDataBytes(0, 256);
		}

		/// <summary>
		/// Returns null both when the read fails and when the bytes do not parse as binary EDID.
		/// Callers cannot tell the two cases apart except through the trace.
		/// </summary>
		private EdidData ReadEdidDataFromDataIOLocation(int locationID)
		{
			var rawData = ReadRawEdidDataFromDataIOLocation(locationID);
			if (rawData == null)
			{
				return null;
			}

			var data = new EdidData();
			if (!data.Load(rawData, EdidFileFormat.Binary))
			{
				TraceQueue.TraceOld(this, TracingLevel.Warning, "Failed to parse EDID data read from location {0}", locationID);
				return null;
			}

			return data;
		}

		/// <summary>
		/// Empty or null input is rejected. Shorter blocks are zero-padded to 256 bytes: a 128-byte
		/// base block fills the first half, the rest stays zero, and NumOfWords becomes 128.
		/// </summary>
		public virtual bool WriteRawEdidData(byte[] edidBytes, int inputIndex)
		{
			if (edidBytes == null || edidBytes.Length == 0)
			{
				return false;
			}

			if (edidBytes.Length != 256)
			{
				var newEdid = new byte[256];
				Array.Copy(edidBytes, newEdid, edidBytes.Length);
				edidBytes = newEdid;
			}

			var pkt = new DataIOPacket
				{
					Location = (ushort)(inputIndex == 0 ? 0x300 : 0x302),
					WriteFlag = DataIOWriteFlag.WriteDataUbi,
					NumOfWords = (ushort)(edidBytes.Length / 2),
				};

			pkt.SetDataBytes(edidBytes, 0, edidBytes.Length);

			// No delay before polling, then up to 100 polls 10 ms apart for the write flag to
			// change.
			if (!WriteDataIOPacket(pkt, 0, 10, 100))
			{
				// The log shows the channel as 1-based, so index 0 is reported as channel 1.
				TraceQueue.TraceOld(this, TracingLevel.Warning, "Failed to write EDID to input channel {0}", inputIndex+1);
				return false;
			}

			return true;
		}

		public virtual bool WriteEdidData(EdidData edid, int inputIndex)
		{
			// Only data that the EdidData object reports as valid is serialized and written.
			if (edid == null || !edid.IsValidEdidData)
			{
				return false;
			}

			return WriteRawEdidData(edid.Save(EdidFileFormat.Binary), inputIndex);
		}

		/// <summary>
		/// Sends an Erase command to location 100 with row address 0xC. It waits 100 ms, then polls
		/// up to 100 times 100 ms apart, about 10 s in all.
		/// </summary>
		public virtual bool EraseHdcpKeyData()
		{
			var pkt = new DataIOPacket
				{
					Location = 100,
					RowAddr = 0xC,
					WriteFlag = DataIOWriteFlag.Erase,
				};

			if (!WriteDataIOPacket(pkt, 100, 100, 100))
			{
				TraceQueue.TraceOld(this, TracingLevel.Warning, "Failed to send erase command to HDCP location");
				return false;
			}

			return true;
		}

		/// <summary>
		/// Channel 0 and channel 1 each have a fixed pair of KSV and key row addresses. Any other
		/// index returns false without any hardware access.
		/// </summary>
		public virtual bool WriteOutputHdcpKey(int channelIndex, byte[] preEncryptedHdcpTransmitterKey)
		{
			if (channelIndex == 0)
			{
				return WriteHdcpKey(0x0, 0x20, preEncryptedHdcpTransmitterKey);
			}
			else if (channelIndex == 1)
			{
				return WriteHdcpKey(0x140, 0x160, preEncryptedHdcpTransmitterKey);
			}
			
			return false; // There are no other channels on the Ubi
		}

		public virtual bool WriteInputHdcpKey(int channelIndex, byte[] preEncryptedHdcpReceiverKey)
		{
			if (channelIndex == 0)
			{
				return WriteHdcpKey(0x500, 0x520, preEncryptedHdcpReceiverKey);
			}
			else if (channelIndex == 1)
			{
				return WriteHdcpKey(0x640, 0x660, preEncryptedHdcpReceiverKey);
			}

			return false; // There are no other channels on the Ubi
		}

		/// <summary>
		/// Writes the key in two DataIO commands to location 900. First, bytes 0–7 go as 4 words to
		/// the KSV row. Then bytes 8–287 go as 0x8C = 140 words to the key row, so the buffer is
		/// expected to hold 288 bytes. WriteDataIOPacket only confirms that the flag changed, so
		/// each step also checks that the read-back flag is NoError.
		/// </summary>
		protected virtual bool WriteHdcpKey(int ksvWriteLocation, int keyWriteLocation, byte[] preEncryptedHdcpKey)
		{
			if (preEncryptedHdcpKey == null)
			{
				TraceQueue.TraceOld(this, TracingLevel.Warning, "No HDCP Key was provided");
				return false;
			}

			var pkt = new DataIOPacket
				{
					Location = 900,
					NumOfWords = 0x0004,
					RowAddr = (ushort)ksvWriteLocation,
					WriteFlag = DataIOWriteFlag.WriteDataUbi,
				};

			pkt.SetDataBytes(preEncryptedHdcpKey, 0, 8);
			if (!WriteDataIOPacket(pkt, 100, 100, 100))
			{
				TraceQueue.TraceOld(this, TracingLevel.Warning, "Timed out writing HDCP KSV");
				return false;
			}

			// The 0 indicates Successful write operation
			if (pkt.WriteFlag != DataIOWriteFlag.NoError)
			{
				TraceQueue.TraceOld(this, TracingLevel.Warning, "Unexpected response from HDCP KSV programming operation was returned: {0}", pkt.WriteFlag);
				return false;
			}

			pkt = new DataIOPacket
			{
				Location = 900,
				NumOfWords = 0x008C,
				RowAddr = (ushort)keyWriteLocation,
				WriteFlag = DataIOWriteFlag.WriteDataUbi,
			};

			pkt.SetDataBytes(preEncryptedHdcpKey, 8, 280);
			if (!WriteDataIOPacket(pkt, 100, 100, 100))
			{
				TraceQueue.TraceOld(this, TracingLevel.Warning, "Timed out writing HDCP key");
				return false;
			}

			// The 0 indicates Successful write operation
			if (pkt.WriteFlag != DataIOWriteFlag.NoError)
			{
				TraceQueue.TraceOld(this, TracingLevel.Warning, "Unexpected response from HDCP key programming operation was returned: {0}", pkt.WriteFlag);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Gets an unmanaged copy of the frame and copies it into a 24bpp bitmap one row at a time.
		/// Bitmap rows are padded to a 4-byte stride: a width of 10 gives 30 source bytes per row
		/// but a stride of 32, so a single block copy would misalign the rows. Bytes are copied
		/// unchanged.
		/// </summary>
		public virtual Bitmap ReadVideoFrameToBitmap(int width, int height)
		{
			IntPtr pBuffer = this.ReadVideoFrameToPointer(width, height);
			if (pBuffer == IntPtr.Zero)
			{
				return null;
			}

			try
			{
				var frame = new Bitmap(width, height, PixelFormat.Format24bppRgb);
				var frameData = frame.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
				try
				{
					var row = new byte[width * bytesPerPixel];
					for (int y = 0; y < height; y++)
					{
						Marshal.Copy(IntPtr.Add(pBuffer, y * row.Length), row, 0, row.Length);
						Marshal.Copy(row, 0, IntPtr.Add(frameData.Scan0, y * frameData.Stride), row.Length);
					}
				}
				finally
				{
					frame.UnlockBits(frameData);
				}
				return frame;
			}
			finally
			{
				// The buffer from ReadVideoFrameToPointer is owned by this method and freed here,
				// even if bitmap creation or locking throws.
				if (pBuffer != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(pBuffer);
				}
			}
		}

		/// <summary>
		/// Reads the frame from memory offset 0 in fixed-size chunks into one managed array. A
		/// chunk whose read fails is skipped, which leaves that range zero-filled in the result
		/// without reporting an error.
		/// </summary>
		public virtual byte[] ReadVideoFrameToBytes(int width, int height)
		{
			int frameLength = width * height * bytesPerPixel;

			var frameBuffer = new byte[frameLength];

			int numTransfers = (int)Math.Ceiling((double)frameLength / transferBlockSize);
			var srcBuffer = new byte[transferBlockSize];

			for (int i = 0; i < numTransfers; i++)
			{
				int offset = i * transferBlockSize;
				// Every chunk is full-size except the last, which takes only the bytes that
				// remain.
				int transferSize = i < numTransfers - 1 ? transferBlockSize : frameLength - offset;

				if (ReadMemory(srcBuffer, (ulong)offset, transferSize))
				{
					Array.Copy(srcBuffer, 0, frameBuffer, i * transferBlockSize, transferSize);
				}
			}

			return frameBuffer;
		}

		public virtual IntPtr ReadVideoFrameToPointer(int width, int height)
		{
			// The literal 3 has the same value as bytesPerPixel.
			int imageSize = (width * height) * 3;
			return ReadMemory(0x0, imageSize);
		}

		public virtual Task<VideoFrameReadResult> ReadVideoFrameAsync(int inputIndex, DMAMemory memory)
		{
			// memory must be non-null here, because NumberOfBytes is read before ReadVideoFrame's
			// null check runs.
			return this.ReadVideoFrameAsync(inputIndex, memory, 0, memory.NumberOfBytes);
		}

		/// <summary>
		/// Runs the blocking ReadVideoFrame on the thread pool with waitForCompletion left at true.
		/// Any exception it throws becomes the task's fault rather than escaping Task.Run.
		/// </summary>
		public virtual Task<VideoFrameReadResult> ReadVideoFrameAsync(int inputIndex, DMAMemory memory, int startOffset, uint length)
		{
			var tcs = new TaskCompletionSource<VideoFrameReadResult>();

			Task.Run(() =>
				{
					try
					{
						var result = ReadVideoFrame(inputIndex, memory, startOffset, length);
						tcs.TrySetResult(result);
					}
					catch (Exception e)
					{
						tcs.TrySetException(e);
					}
				});

			return tcs.Task;
		}

		public virtual VideoFrameReadResult ReadVideoFrame(int inputIndex, DMAMemory memory)
		{
			return this.ReadVideoFrame(inputIndex, memory, 0, memory.NumberOfBytes, true);
		}

		/// <summary>
		/// The bounds test adds in long arithmetic, so a large start plus length cannot wrap. For
		/// example, start 900 and length 200 on a 1,000-byte buffer sum to 1,100 and fail.
		/// </summary>
		public virtual VideoFrameReadResult ReadVideoFrame(int inputIndex, DMAMemory memory, int startOffset, uint length, bool waitForCompletion = true)
		{
			if (memory == null)
			{
				return VideoFrameReadResult.Failed;
			}

			if ((long)startOffset + length > memory.NumberOfBytes)
			{
				TraceQueue.TraceOld(this, TracingLevel.Warning, "PCI ReadVideoFrame call trying to walk off the end of a {0} byte buffer:  Start Index = {1}, Length = {2}", memory.NumberOfBytes, startOffset, length);
				return VideoFrameReadResult.Failed;
			}

			var pkt = new DataIOPacket();
			pkt.ReadFlag = DataIOReadFlag.ReadData;
			pkt.WriteFlag = DataIOWriteFlag.OperationComplete;
			pkt.Location = (ushort)inputIndex;
			// The length is carried in whole thousands of bytes with truncation: 1,920,500 becomes
			// 1920, and the remaining 500 bytes are not encoded.
			pkt.NumOfWords = (ushort)(length / 1000);
			// Addition binds tighter than the shift, so the buffer address plus offset is split
			// into two 16-bit halves. For example, 0x12345678 gives RowAddr 0x1234 and
			// StartColAddr 0x5678. Bits above 32 are dropped.
			pkt.RowAddr = (ushort)((memory.PhysicalAddress + (ulong)startOffset >> 16) & 0xFFFF);
			pkt.StartColAddr = (ushort)((memory.PhysicalAddress + (ulong)startOffset) & 0xFFFF);

			var status = new UbiStatusPacket();

			try
			{
				// Sync CPU with I/O - the two will access the same memory buffer
				memory.SyncCpu();

				// Clear any previous signals that the DMA engine has been triggered
				ResetUVIOToSBCEvent(inputIndex);

				// This is the same object AcquirePacketLock enters for ImageIO. Because Monitor is
				// reentrant, the nested WritePacket and GetPacket calls can take it again while it
				// stays held across the write and the acknowledgement poll.
				lock (packetDescriptors[Packets.PacketType.ImageIO].SyncRoot)
				{
					if (!WritePacket(pkt, 0, 0, Packets.PacketType.ImageIO))
					{
						TraceQueue.TraceOld("Failed to write DataIO message to start frame read", TracingLevel.Warning, this);
						return VideoFrameReadResult.Failed;
					}

					// Re-reads the window with no timeout until the board moves ReadFlag away from
					// ReadData. Only a failed read ends the loop early.
					while (pkt.ReadFlag == DataIOReadFlag.ReadData)
					{
						if (!GetPacket(pkt, 0, 0, Packets.PacketType.ImageIO))
						{
							TraceQueue.TraceOld("Failed to poll for dataIO transfer acknowledgement", TracingLevel.Warning, this);
							return VideoFrameReadResult.Failed;
						}
					}
				}

				// With waitForCompletion false, success is returned right after the
				// acknowledgement, and the returned status packet is never read from the board.
				if (waitForCompletion)
				{
					// Wait for the DMA engine to finish the transfer:
					if (!WaitUVIOToSBCTransferComplete(inputIndex))
					{
						TraceQueue.TraceOld(this, TracingLevel.Warning, "Timed out waiting for dma transfer to complete for channel {0}", inputIndex);
						return VideoFrameReadResult.Failed;
					}

					if (!GetPacket(status, 0, 0, Packets.PacketType.Status))
					{
						TraceQueue.TraceOld("Failed to poll status for DataIO transfer status", TracingLevel.Warning, this);
						return VideoFrameReadResult.Failed;
					}
				}
			}
			finally
			{
				// Runs on every path, including the early failure returns inside the try.
				memory.SyncIo();
			}

			return new VideoFrameReadResult(true, status, inputIndex);
		}

		/// <summary>
		/// Computes the source size from the RGBA pixel format and the destination size from NV12.
		/// It passes the RGBAToNV12 flag as the command, and the destination always starts at
		/// offset 0.
		/// </summary>
		public virtual VideoFrameReadResult ConvertVideoFrameFromRGBAToNV12(int inputIndex, DMAMemory memorySource, int memorySourceStartOffset, DMAMemory memoryDestination, ushort imageWidth, ushort imageHeight)
		{
			// Length of the source is easy to calculate - just RGBA:
			var sourceLength = (uint)UbiPixelFormat.RGBA.GetByteCount((int)imageWidth, (int)imageHeight);

			// Length of the destination is easy to calculate - just NV12:
			var destinationLength = (uint)UbiPixelFormat.NV12.GetByteCount((int)imageWidth, (int)imageHeight);

			return ConvertVideoFrameFromRGBXToNV12(DataIOWriteFlag.RGBAToNV12, inputIndex, memorySource, memorySourceStartOffset, sourceLength, imageWidth, memoryDestination, 0, destinationLength);
		}

		/// <summary>
		/// Same as the RGBA variant, except the source size uses the RGB format and the command
		/// flag is WriteData.
		/// </summary>
		public virtual VideoFrameReadResult ConvertVideoFrameFromRGBToNV12(int inputIndex, DMAMemory memorySource, int memorySourceStartOffset, DMAMemory memoryDestination, ushort imageWidth, ushort imageHeight)
		{
			// Length of the source is easy to calculate - just RGB:
			var sourceLength = (uint)UbiPixelFormat.RGB.GetByteCount((int)imageWidth, (int)imageHeight);

			// Length of the destination is easy to calculate - just NV12:
			var destinationLength = (uint)UbiPixelFormat.NV12.GetByteCount((int)imageWidth, (int)imageHeight);

			return ConvertVideoFrameFromRGBXToNV12(DataIOWriteFlag.WriteData, inputIndex, memorySource, memorySourceStartOffset, sourceLength, imageWidth, memoryDestination, 0, destinationLength);
		}

		public virtual VideoFrameReadResult ConvertVideoFrameFromRGBXToNV12(DataIOWriteFlag writeFlag,
						int inputIndex,
						DMAMemory memorySource,
						int startOffsetSource,
						uint lengthSource,
						ushort imageWidthSource,
						DMAMemory memoryDestination,
						int startOffsetDestination,
						uint lengthDestination,
						bool waitForCompletion = true)
		{

			const uint NV12_CAPTURE = 0x1000;
			// The channel index is combined with 0x1000 to form the Location, so index 1 becomes
			// 0x1001.
			var input_NV12_0 = (uint)inputIndex | NV12_CAPTURE;

			if (memorySource == null)
			{
				return VideoFrameReadResult.Failed;
			}

			if ((long)startOffsetSource + lengthSource > memorySource.NumberOfBytes)
			{
				TraceQueue.TraceOld(this, TracingLevel.Warning, "PCI ReadVideoFrame call trying to walk off the end of a {0} byte buffer:  Start Index = {1}, Length = {2}", memorySource.NumberOfBytes, startOffsetSource, lengthSource);
				return VideoFrameReadResult.Failed;
			}

			var pkt = new DataIOPacket();
			pkt.ReadFlag = DataIOReadFlag.ReadData;
			pkt.WriteFlag = writeFlag;
			pkt.Location = (ushort)(input_NV12_0);
			// The 32-bit source length is split into halves, with the high half in NumOfWords and
			// the low half in NumOfWordsLSB. A length of 8,294,400 bytes (0x7E9000) gives 0x007E
			// and 0x9000.
			pkt.NumOfWords = (ushort)((lengthSource >> 16) & 0xFFFF);
			pkt.NumOfWordsLSB = (ushort)(lengthSource & 0xFFFF);
			pkt.RowAddr = (ushort)((memorySource.PhysicalAddress + (ulong)startOffsetSource >> 16) & 0xFFFF);
			pkt.StartColAddr = (ushort)((memorySource.PhysicalAddress + (ulong)startOffsetSource) & 0xFFFF);
			// The destination address plus offset is split into high and low 16-bit halves, in the
			// same way as the source address above.
			pkt.NV12DestMSB = (ushort)((memoryDestination.PhysicalAddress + (ulong)startOffsetDestination >> 16) & 0xFFFF);
			pkt.NV12DestLSB = (ushort)((memoryDestination.PhysicalAddress + (ulong)startOffsetDestination) & 0xFFFF);
			pkt.LineLength = imageWidthSource;

			// Clear any previous signals that the DMA engine has been triggered
			ResetNV12UVIOEvent(inputIndex);

			var status = new UbiStatusPacket();

			try
			{
				// Sync CPU with I/O - the two will access the same memory buffer
				memorySource.SyncCpu();

				lock (packetDescriptors[Packets.PacketType.ImageIO].SyncRoot)
				{
					if (!WritePacket(pkt, 0, 0, Packets.PacketType.ImageIO))
					{
						TraceQueue.TraceOld("Failed to write DataIO message to start frame read", TracingLevel.Warning, this);
						return VideoFrameReadResult.Failed;
					}

					// Polls with a zero-length sleep and no timeout until the board reports
					// NoError in WriteFlag.
					while (pkt.WriteFlag != DataIOWriteFlag.NoError)
					{
						Sleep(0);
						if (!GetPacket(pkt, 0, 0, Packets.PacketType.ImageIO))
						{
							TraceQueue.TraceOld("Failed to poll for dataIO transfer acknowledgement", TracingLevel.Warning, this);
							return VideoFrameReadResult.Failed;
						}
					}
				}

				if (waitForCompletion)
				{
					// Wait for the DMA engine to finish the transfer:
					if (!WaitNV12UVIOTransferComplete(inputIndex))
					{
						TraceQueue.TraceOld(this, TracingLevel.Warning, "Timed out waiting for dma transfer to complete for NV12 channel {0}", inputIndex);
						return VideoFrameReadResult.Failed;
					}
				}
			}
			finally
			{
				memorySource.SyncIo();
			}

			// The status packet is never read in this method, so the result always carries a
			// freshly constructed one.
			return new VideoFrameReadResult(true, status, inputIndex);
		}

		public virtual Task<bool> SetVideoFrameAsync(int outputIndex, DMAMemory memory)
		{
			return this.SetVideoFrameAsync(outputIndex, memory, 0, memory.NumberOfBytes);
		}

		/// <summary>
		/// Runs SetVideoFrame on the thread pool and maps its result or exception onto the returned
		/// task, in the same way as ReadVideoFrameAsync.
		/// </summary>
		public virtual Task<bool> SetVideoFrameAsync(int outputIndex, DMAMemory memory, int startOffset, uint length)
		{
			var tcs = new TaskCompletionSource<bool>();

			Task.Run(() =>
			{
				try
				{
					var result = SetVideoFrame(outputIndex, memory, startOffset, length);
					tcs.TrySetResult(result);
				}
				catch (Exception e)
				{
					tcs.TrySetException(e);
				}
			});

			return tcs.Task;
		}

		public virtual bool SetVideoFrame(int outputIndex, DMAMemory memory)
		{
			return SetVideoFrame(outputIndex, memory, 0, memory.NumberOfBytes, true);
		}

		/// <summary>
		/// Validates the range and encodes the address and length as in ReadVideoFrame, then writes
		/// the command under the ImageIO lock. It polls until WriteFlag reads NoError, and
		/// optionally waits for the output's DMA completion event.
		/// </summary>
		public virtual bool SetVideoFrame(int outputIndex, DMAMemory memory, int startOffset, uint length, bool waitForCompletion = true)
		{
			if (memory == null)
			{
				return false;
			}

			if ((long)startOffset + length > memory.NumberOfBytes)
			{
				TraceQueue.TraceOld(this, TracingLevel.Warning, "PCI SetVideoFrame call trying to walk off the end of a {0} byte buffer:  Start Index = {1}, Length = {2}", memory.NumberOfBytes, startOffset, length);
				return false;
			}
			var pkt = new DataIOPacket();
			pkt.ReadFlag = DataIOReadFlag.OperationComplete;
			pkt.WriteFlag = DataIOWriteFlag.WriteData;
			pkt.Location = (ushort)outputIndex;
			pkt.NumOfWords = (ushort)(length / 1000);
			pkt.RowAddr = (ushort)((memory.PhysicalAddress + (ulong)startOffset >> 16) & 0xFFFF);
			pkt.StartColAddr = (ushort)((memory.PhysicalAddress + (ulong)startOffset) & 0xFFFF);

			// Clear any previous signals that the DMA engine has been triggered
			ResetSBCToUVIOEvent(outputIndex);

			// Tell Hardware to start a transfer:
			lock (packetDescriptors[Packets.PacketType.ImageIO].SyncRoot)
			{
				if (!WritePacket(pkt, 0, 0, Packets.PacketType.ImageIO))
				{
					TraceQueue.TraceOld("Failed to write DataIO message to start frame write", TracingLevel.Warning, this);
					return false;
				}

				while (pkt.WriteFlag != DataIOWriteFlag.NoError)
				{
					Sleep(0);
					if (!GetPacket(pkt, 0, 0, Packets.PacketType.ImageIO))
					{
						TraceQueue.TraceOld("Failed to poll for dataIO transfer acknowledgement", TracingLevel.Warning, this);
						return false;
					}
				}
			}

			if (waitForCompletion)
			{
				// Wait for the DMA engine to finish the transfer:
				if (!WaitSBCToUVIOTransferComplete(outputIndex))
				{
					TraceQueue.TraceOld(this, TracingLevel.Warning, "Timed out waiting for dma transfer to complete for channel {0}", outputIndex);
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Sends one command to location 2 that covers both outputs, so both buffers must be
		/// non-null. It then waits for channel 0's completion followed by channel 1's. Each length
		/// is truncated to whole thousands of bytes, as in SetVideoFrame.
		/// </summary>
		public virtual bool SetVideoFrames(
			  DMAMemory output0Memory, int output0StartOffset, uint output0Length
			, DMAMemory output1Memory, int output1StartOffset, uint output1Length)
		{
			ulong mem0 = output0Memory.PhysicalAddress + (ulong)output0StartOffset;
			ulong mem1 = output1Memory.PhysicalAddress + (ulong)output1StartOffset;

			var pkt = new DataIOPacket();
			pkt.ReadFlag = DataIOReadFlag.OperationComplete;
			pkt.WriteFlag = DataIOWriteFlag.WriteData;
			pkt.Location = 2;
			pkt.NumOfWords = 6;
			// Data words 0–2 are output 0's low address half, high address half and length in
			// thousands; words 3–5 hold the same three values for output 1.
			pkt.SetData(0, (ushort)(mem0 & 0xFFFF));
			pkt.SetData(1, (ushort)((mem0 >> 16) & 0xFFFF));
			pkt.SetData(2, (ushort)(output0Length / 1000));
			pkt.SetData(3, (ushort)(mem1 & 0xFFFF));
			pkt.SetData(4, (ushort)((mem1 >> 16) & 0xFFFF));
			pkt.SetData(5, (ushort)(output1Length / 1000));

			// Clear any previous signals that the DMA engine has been triggered
			ResetSBCToUVIOEvent(0);
			ResetSBCToUVIOEvent(1);

			// Tell Hardware to start a transfer:
			if (!WriteDataIOPacket(pkt, 0, 1, 30))
			{
				TraceQueue.TraceOld(this, TracingLevel.Warning, "Timed out polling for video DataIO message completion");
				return false;
			}

			// Wait for the DMA engine to finish the transfer:
			if (!WaitSBCToUVIOTransferComplete(0))
			{
				TraceQueue.TraceOld(this, TracingLevel.Warning, "Timed out waiting for dma transfer to complete for channel 0");
				return false;
			}

			if (!WaitSBCToUVIOTransferComplete(1))
			{
				TraceQueue.TraceOld(this, TracingLevel.Warning, "Timed out waiting for dma transfer to complete for channel 1");
				return false;
			}

			return true;
		}

		/// <summary>
		/// Holds the ImageIO lock while reading the Status packet, which orders this read against
		/// DataIO exchanges. It returns false both when the read fails and when the status says
		/// unlocked.
		/// </summary>
		public bool isFrameLocked()
		{
			var status = new UbiStatusPacket();
			lock (packetDescriptors[Packets.PacketType.ImageIO].SyncRoot)
			{

				if (!GetPacket(status, 0, 0, Packets.PacketType.Status))
				{
					TraceQueue.TraceOld("Failed to read Frame/Gen-lock Status", TracingLevel.Warning, this);
					return false;
				}
			}

			return status.IsFrameLocked();
		}

		/// <summary>
		/// A numBytes of 0 means the whole buffer. The count is cast to ushort for NumOfWords, so
		/// values above 65,535 wrap: for example, 70,000 becomes 4,464. The buffer's own physical
		/// address is used with no offset.
		/// </summary>
		public virtual bool RequestDIOPacket(ushort location, DMAMemory memory, uint numBytes = 0)
		{
			if (memory == null)
			{
				return false;
			}

			if (numBytes == 0)
			{
				numBytes = memory.NumberOfBytes;
			}

			// receivePacket is one shared instance for every call. It is only filled in after the
			// lock is taken, so callers on different threads cannot overwrite each other's fields
			// before the write.
			lock (packetDescriptors[Packets.PacketType.ImageIO].SyncRoot)
			{
				receivePacket.WriteFlag = DataIOWriteFlag.OperationComplete;
				receivePacket.ReadFlag = DataIOReadFlag.ReadData;
				receivePacket.Location = location;
				receivePacket.RowAddr = (ushort)((memory.PhysicalAddress >> 16) & 0xFFFF);
				receivePacket.StartColAddr = (ushort)((memory.PhysicalAddress)& 0xFFFF);
				receivePacket.NumOfWords = (ushort)numBytes;

				if (!WritePacket(receivePacket, 0, 0, Packets.PacketType.ImageIO))
				{
					TraceQueue.TraceOld("Failed to write DataIO message requesting a read.", TracingLevel.Warning, this);
					return false;
				}

				// Blocks with no timeout until the board changes ReadFlag away from ReadData.
				while (receivePacket.ReadFlag == DataIOReadFlag.ReadData)
				{
					if (!GetPacket(receivePacket, 0, 0, Packets.PacketType.ImageIO))
					{
						TraceQueue.TraceOld("Failed to poll for read request acknowledgement", TracingLevel.Warning, this);
						return false;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Returns true when the received flag is set, whether or not clearing succeeds; a failed
		/// clear is only traced. The Status packet is read, modified and written back while the
		/// ImageIO lock is held, so these Status updates are serialized with the DataIO exchanges.
		/// </summary>
		public bool WasReadPacketReceived(bool clear = false)
		{
			var status = new UbiStatusPacket();

			lock (packetDescriptors[Packets.PacketType.ImageIO].SyncRoot)
			{
				if (!GetPacket(status, 0, 0, Packets.PacketType.Status))
				{
					TraceQueue.TraceOld("Failed to query transfer status", TracingLevel.Warning, this);
					return false;
				}

				if (!status.WasReadPacketReceived())
				{
					return false;
				}

				if (clear)
				{
					status.ClearReadPacketReceivedFlag();
					if (!WritePacket(status, 0, 0, Packets.PacketType.Status))
					{
						TraceQueue.TraceOld("Failed to clear read received status flag.", TracingLevel.Warning, this);
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Read-modify-writes the Status packet to clear the flag without checking whether it was
		/// set. Failures are traced only.
		/// </summary>
		public void ClearReadPacketReceivedFlag()
		{
			var status = new UbiStatusPacket();

			lock (packetDescriptors[Packets.PacketType.ImageIO].SyncRoot)
			{
				if (!GetPacket(status, 0, 0, Packets.PacketType.Status))
				{
					TraceQueue.TraceOld("Failed to modify transfer status", TracingLevel.Warning, this);
					return;
				}

				status.ClearReadPacketReceivedFlag();
				if (!WritePacket(status, 0, 0, Packets.PacketType.Status))
				{
					TraceQueue.TraceOld("Failed to clear read received status flag.", TracingLevel.Warning, this);
				}
			}
		}

		/// <summary>
		/// Works like WasReadPacketReceived, but uses the write-received flag.
		/// </summary>
		public bool WasWritePacketReceived(bool clear = false)
		{
			var status = new UbiStatusPacket();

			lock (packetDescriptors[Packets.PacketType.ImageIO].SyncRoot)
			{
				if (!GetPacket(status, 0, 0, Packets.PacketType.Status))
				{
					TraceQueue.TraceOld("Failed to query transfer status", TracingLevel.Warning, this);
					return false;
				}

				if (!status.WasWritePacketReceived())
				{
					return false;
				}

				if (clear)
				{
					status.ClearWritePacketReceivedFlag();
					if (!WritePacket(status, 0, 0, Packets.PacketType.Status))
					{
						TraceQueue.TraceOld("Failed to clear read received status flag.", TracingLevel.Warning, this);
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Works like ClearReadPacketReceivedFlag, but clears the write-received flag.
		/// </summary>
		public void ClearWritePacketReceivedFlag()
		{
			var status = new UbiStatusPacket();

			lock (packetDescriptors[Packets.PacketType.ImageIO].SyncRoot)
			{
				if (!GetPacket(status, 0, 0, Packets.PacketType.Status))
				{
					TraceQueue.TraceOld("Failed to modify transfer status", TracingLevel.Warning, this);
					return;
				}

				status.ClearWritePacketReceivedFlag();
				if (!WritePacket(status, 0, 0, Packets.PacketType.Status))
				{
					TraceQueue.TraceOld("Failed to clear read received status flag.", TracingLevel.Warning, this);
				}
			}
		}

		/// <summary>
		/// Uses the shared sendPacket under the ImageIO lock. numBytes follows the same
		/// 0-means-whole-buffer rule and ushort cast as RequestDIOPacket. It polls with no timeout
		/// until WriteFlag leaves WriteData.
		/// </summary>
		public virtual bool WriteDIOPacket(ushort location, DMAMemory memory, uint numBytes = 0)
		{
			if (memory == null)
			{
				return false;
			}

			if (numBytes == 0)
			{
				numBytes = memory.NumberOfBytes;
			}

			lock (packetDescriptors[Packets.PacketType.ImageIO].SyncRoot)
			{
				sendPacket.WriteFlag = DataIOWriteFlag.WriteData;
				sendPacket.ReadFlag = DataIOReadFlag.OperationComplete;
				sendPacket.Location = location;
				sendPacket.RowAddr = (ushort)((memory.PhysicalAddress >> 16) & 0xFFFF);
				sendPacket.StartColAddr = (ushort)(memory.PhysicalAddress & 0xFFFF);
				sendPacket.NumOfWords = (ushort)numBytes;

				if (!WritePacket(sendPacket, 0, 0, Packets.PacketType.ImageIO))
				{
					TraceQueue.TraceOld("Failed to write DataIO frame.", TracingLevel.Warning, this);
					return false;
				}

				while (sendPacket.WriteFlag == DataIOWriteFlag.WriteData)
				{
					if (!GetPacket(sendPacket, 0, 0, Packets.PacketType.ImageIO))
					{
						TraceQueue.TraceOld("Failed to poll for packet write acknowledgement", TracingLevel.Warning, this);
						return false;
					}
				}
			}

			return true;
		}

		public virtual bool ReceiveFrameReportPacket(DMAMemory memory)
		{
			// Requests with a count of 0xFFFF, the largest value NumOfWords can hold.
			return RequestDIOPacket(0x0400 /* FRAME_DIO_REPORT0 */, memory, 0xFFFF);
		}

		public virtual bool ReceiveFrameCommandPacket(DMAMemory memory)
		{
			if (memory == null)
			{
				return false;
			}

			return RequestDIOPacket(0x0401 /* FRAME_DIO_COMMAND */, memory, 0xFFFF);
		}

		/// <summary>
		/// Starts a report transfer for the given byte count through WriteDIOPacket.
		/// </summary>
		public virtual bool StartFrameReportPacket(DMAMemory memory, uint numBytes)
		{
			return WriteDIOPacket(0x0400 /* FRAME_DIO_REPORT0 */, memory, numBytes);
		}

		public virtual bool SendFrameCommandPacket(DMAMemory memory, uint numBytes)
		{
			WriteDIOPacket(0x0401 /* FRAME_DIO_COMMAND */, memory, numBytes);
			return true;
		}

		public virtual bool SendFrameReportPacketPortion(DMAMemory memory, uint numBytes)
		{
			return WriteDIOPacket(0x0400 /* FRAME_DIO_REPORT0 */, memory, numBytes);
		}

		#region Keyboard/Mouse HID
		/// <summary>
		/// Index 0 uses the first keyboard HID object and index 1 the second. Each builds a packet
		/// that is written once to the ImageIO window with no acknowledgement poll. Other indices
		/// send nothing.
		/// </summary>
		public virtual bool SendKey(int inputIndex, KeyboardAction action)
		{
			if (inputIndex == 0)
			{
				WritePacket(keyboardHID1.SendKey(action), 0, 0, Packets.PacketType.ImageIO);
			}

			if (inputIndex == 1)
			{
				WritePacket(keyboardHID2.SendKey(action), 0, 0, Packets.PacketType.ImageIO);
			}

			return true;
		}

		/// <summary>
		/// The display size goes to the HID object, which builds the mouse packet. The packet is
		/// written once to ImageIO with no acknowledgement poll, and only indices 0 and 1 send
		/// anything.
		/// </summary>
		public virtual bool SendMouseAction(int inputIndex, CursorAction action, int displayWidth, int displayHeight)
		{
			TraceQueue.TraceOld(string.Format("UbiPCIInterface.SendMouseAction {0}, {1}, {2}, {3}", inputIndex, action, displayWidth, displayHeight), TracingLevel.Verbose, this);

			if (inputIndex == 0)
			{
				WritePacket(mouseHID1.MouseCommand(action, displayWidth, displayHeight), 0, 0, Packets.PacketType.ImageIO);
			}

			if (inputIndex == 1)
			{
				WritePacket(mouseHID2.MouseCommand(action, displayWidth, displayHeight), 0, 0, Packets.PacketType.ImageIO);
			}

			return true;
		}

		#endregion //Keyboard/Mouse HID

		/// <summary>
		/// Reads 8 words (16 bytes) from location 900's neighbour, location 901. It waits the
		/// caller's delay, then polls up to 500 times 50 ms apart, about 25 s. All-zero or all-0xFF
		/// bytes are treated as unavailable, and any exception is traced and turned into null.
		/// </summary>
		public byte[] GetBoardUniqueIdentifier(int delayBeforePoll)
		{
			try
			{
				var pkt = new DataIOPacket
				{
					ReadFlag = DataIOReadFlag.ReadData,
					Location = 901,
					NumOfWords = 0x0008
				};

				if (!ReadDataIOPacket(pkt, delayBeforePoll, 50, 500))
				{
					TraceQueue.TraceOld(this, TracingLevel.Warning, "Failed to read DataIO packet for unique identifier");
					return null;
				}

				var uniqueId = pkt.GetDataBytes(0, 16);

				if (uniqueId.All(current => current == 0) || uniqueId.All(current => current == 255))
				{
					TraceQueue.TraceOld(this, TracingLevel.Warning, "Unique identifier unavailable.  EEPROM may be missing or faulty");
					return null;
				}

				return uniqueId;
			}
			catch (Exception e)
			{
				TraceQueue.TraceOld(this, TracingLevel.Warning, "{0} occurred while retrieving unique identifier for Ubi board: {1}", e.GetType().Name, e.Message);
				return null;
			}
		}

		// Reserves a lock on the interface.
		// This should only be used by low level communication mechanisms (e.g., ReadPacket/WritePacket)
		protected override object AcquirePacketLock(Packets.PacketType type)
		{
			// Get the lock:
			var syncToken = packetDescriptors[type].SyncRoot;
			Monitor.Enter(syncToken);

			bool isToBeReleasedImmediately = true;

			try
			{
				// Read in the packet access flags for the pgm memory
				var buffer = new byte[4];
				var pgmFlags = packetDescriptors[Packets.PacketType.PgmPacket].MemoryStartAddress + (ulong)packetDescriptors[type].PacketAccessRequestFlagOffset;

				if (!ReadMemory(buffer, pgmFlags, buffer.Length))
				{
					TraceQueue.TraceOld("Failed to obtain packet lock because get access flags call failed", TracingLevel.Error, this);
					return null;
				}

				// Both flags set at entry is treated as a leftover state, so both are cleared
				// before a new request is made. A failure to clear is traced but does not stop the
				// attempt.
				if ((buffer[0] & 1) > 0 && (buffer[2] & 1) > 0)
				{
					TraceQueue.TraceOld("Found packet access flags both set - resetting...", TracingLevel.Warning, this);
					buffer[0] = 0;
					buffer[2] = 0;

					if (!WriteMemory(buffer, pgmFlags, buffer.Length))
					{
						TraceQueue.TraceOld("Failed to clear packet access flags in hardware", TracingLevel.Warning, this);
					}
				}

				// Attempt to get a 'hardware' based lock on the packet.
				int attemptCount = 0;
				bool needRequest = true;

				// Loops with no attempt limit and no delay until the grant bit is read. Only a
				// failed memory access ends the loop otherwise.
				while (true)
				{
					attemptCount++;

					// Only signals the host if needed.
					if (needRequest)
					{
						needRequest = false;

						// First, signal that there is a request for access:
						buffer[0] = 1;
						// Only the first 2 bytes are written, so the host sets the request byte
						// without overwriting the grant byte at offset 2.
						if (!WriteMemory(buffer, pgmFlags, 2))
						{
							TraceQueue.TraceOld("Failed to obtain packet lock because set request flag call failed", TracingLevel.Error, this);
							return null;
						}
					}

					if (!ReadMemory(buffer, pgmFlags, buffer.Length))
					{
						TraceQueue.TraceOld("Failed to obtain packet lock because get access flags call failed(2)", TracingLevel.Warning, this);
						return null;
					}

					// Check for the ack that we have access:
					if ((buffer[2] & 1) == 1)
					{
						isToBeReleasedImmediately = false;
						return syncToken;
					}

					// If processor is taking a while to respond, or if something went wrong:
					// then check if we need to resignal the request signal
					if ((buffer[0] & 1) != 1)
					{
						TraceQueue.TraceOld(this, TracingLevel.Warning, "Detected that {0} 'request access' packet flag was low while polling for 'access granted'.  Resetting...", type);
						needRequest = true;
					}
				}
			}
			finally
			{
				if (isToBeReleasedImmediately)
				{
					Monitor.Exit(syncToken);
				}
			}
		}

		/// <summary>
		/// Writes four zero bytes to clear both the request and grant flags for the type, then
		/// exits the monitor. The monitor is exited even if the write fails, and it must be the
		/// thread that acquired the lock, because Monitor.Exit requires ownership.
		/// </summary>
		protected override void ReleasePacketLock(Packets.PacketType type)
		{
			// Read in the packet access flags for the pgm memory
			var buffer = new byte[4];

			var pgmPacketFlagMemoryAddress = packetDescriptors[Packets.PacketType.PgmPacket].MemoryStartAddress;
			var accessFlagsOffsetForPacketType = (ulong)packetDescriptors[type].PacketAccessRequestFlagOffset;

			var accessFlagsMemoryAddress = pgmPacketFlagMemoryAddress + accessFlagsOffsetForPacketType;

			if (!WriteMemory(buffer, accessFlagsMemoryAddress, buffer.Length))
			{
				TraceQueue.TraceOld("Packet flags clearing operation failed", TracingLevel.Warning, this);
			}

			Monitor.Exit(packetDescriptors[type].SyncRoot);
		}

		/// <summary>
		/// Writes the command and then re-reads the ImageIO window into the same packet. Success
		/// requires ReadFlag to differ from its value at send time and Location to be unchanged. On
		/// success, pkt holds the board's reply, which callers then read data from. The ImageIO
		/// lock is held throughout, so the worst-case wait is about delayBeforePoll plus pollCount
		/// times delayBetweenPolls.
		/// </summary>
		public virtual bool ReadDataIOPacket(DataIOPacket pkt, int delayBeforePoll, int delayBetweenPolls, int pollCount)
		{
			if (pkt == null)
			{
				return false;
			}

			lock (packetDescriptors[Packets.PacketType.ImageIO].SyncRoot)
			{
				var originalReadFlag = pkt.ReadFlag;
				var originalLocation = pkt.Location;

				if (!WritePacket(pkt, 0, 0, Packets.PacketType.ImageIO))
				{
					TraceQueue.TraceOld("Failed to write DataIO message to start frame read", TracingLevel.Warning, this);
					return false;
				}

				if (delayBeforePoll > 0)
				{
					Thread.Sleep(delayBeforePoll);
				}

				for (int i = 0; i < pollCount; i++)
				{
					if (!GetPacket(pkt, 0, 0, Packets.PacketType.ImageIO))
					{
						TraceQueue.TraceOld("Failed to poll for dataIO transfer acknowledgement", TracingLevel.Warning, this);
						return false;
					}

					// The packet's flag should have been changed to something else and the location should be the same
					if (pkt.ReadFlag != originalReadFlag && pkt.Location == originalLocation)
					{
						return true;
					}

					if (delayBetweenPolls > 0)
					{
						Thread.Sleep(delayBetweenPolls);
					}
				}

				TraceQueue.TraceOld(this, TracingLevel.Warning, "Poll count reached for DataIO read packet.  Returning failure.");
				return false;
			}
		}

		/// <summary>
		/// Same write-then-poll pattern as ReadDataIOPacket, but success only needs WriteFlag to
		/// change to any other value. Callers that care about the result value check it themselves.
		/// </summary>
		public virtual bool WriteDataIOPacket(DataIOPacket pkt, int delayBeforePoll, int delayBetweenPolls, int pollCount)
		{
			if (pkt == null)
			{
				return false;
			}

			lock (packetDescriptors[Packets.PacketType.ImageIO].SyncRoot)
			{
				var originalWriteFlag = pkt.WriteFlag;

				if (!WritePacket(pkt, 0, 0, Packets.PacketType.ImageIO))
				{
					TraceQueue.TraceOld("Failed to write DataIO message to start frame read", TracingLevel.Warning, this);
					return false;
				}

				if (delayBeforePoll > 0)
				{
					Thread.Sleep(delayBeforePoll);
				}

				for (int i = 0; i < pollCount; i++)
				{
					if (!GetPacket(pkt, 0, 0, Packets.PacketType.ImageIO))
					{
						TraceQueue.TraceOld("Failed to poll for dataIO transfer acknowledgement", TracingLevel.Warning, this);
						return false;
					}

					// The packet's flag should have been changed to something else
					if (pkt.WriteFlag != originalWriteFlag)
					{
						return true;
					}

					if (delayBetweenPolls > 0)
					{
						Thread.Sleep(delayBetweenPolls);
					}
				}

				TraceQueue.TraceOld(this, TracingLevel.Warning, "Poll count reached for DataIO write packet.  Returning failure.");
				return false;
			}
		}

		/// <summary>
		/// A failed Status read is reported as unlocked. The setter discards SetFlashLock's result.
		/// </summary>
		public bool IsFlashLocked
		{
			get
			{
				bool isLocked;

				var statusRead = GetIsFlashLocked(out isLocked);

				return statusRead ? isLocked : false;
			}

			set
			{
				SetFlashLock(value);
			}
		}

		public bool UnlockFlash()
		{
			return SetFlashLock(false);
		}

		public bool LockFlash()
		{
			return SetFlashLock(true);
		}

		/// <summary>
		/// The return value says whether the Status read succeeded; isLocked is set to false when
		/// it did not.
		/// </summary>
		public bool GetIsFlashLocked(out bool isLocked)
		{
			var status = new UbiStatusPacket();

			if (GetPacket(status, 0, 0, Packets.PacketType.Status))
			{
				isLocked = status.ProtectedFlashLocked;
				return true;
			}
			else
			{
				isLocked = false;
				return false;
			}
		}

		/// <summary>
		/// Sends a DataIO write to location 101. Locking sends no data words, and unlocking loads a
		/// fixed sequence. A failed write is only traced: the method still waits and then reports
		/// success solely from the Status read-back matching the requested state.
		/// </summary>
		protected bool SetFlashLock(bool setLocked)
		{
			var packet = new DataIOPacket
				{
					PortID = 0,
					FrameID = 0,
					Location = 101,
					WriteFlag = DataIOWriteFlag.WriteData,
				};

			if (!setLocked)
			{
				// Write a pre-defined 10-word sequence that releases the flash write lock
				packet.SetData(0, 0xC0C0);
				packet.SetData(1, 0x466C);
				packet.SetData(2, 0x6173);
				packet.SetData(3, 0x6820);
				packet.SetData(4, 0x2055);
				packet.SetData(5, 0x6E70);
				packet.SetData(6, 0x726F);
				packet.SetData(7, 0x7465);
				packet.SetData(8, 0x6374);
				packet.SetData(9, 0xC0C0); 
			}

			// 1 ms before the first poll, then up to 25 polls 1 ms apart.
			if (!WriteDataIOPacket(packet, 1, 1, 25))
			{
				TraceQueue.TraceOld(this, TracingLevel.Warning, "Failed to write DataIO packet to {0} flash", setLocked ? "lock" : "unlock");
			}

			// Gives the board half a second before the lock state is read back from the Status
			// packet.
			Thread.Sleep(500);

			bool isLocked;
			if (GetIsFlashLocked(out isLocked) && isLocked == setLocked)
			{
				return true;
			}

			TraceQueue.TraceOld(string.Format("Failed to {0} flash.", setLocked ? "lock" : "unlock"), TracingLevel.Warning, this);
			return false;
		}
	}
}
