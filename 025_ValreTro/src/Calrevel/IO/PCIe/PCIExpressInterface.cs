/*
 * Drives a PCIe board through the Jungo WinDriver board library, and leaves the packet reads and
 * writes to subclasses. Startup opens the board at DeviceID and Shutdown tears everything down.
 * StartupInterrupts needs the open device, so it must be called after a successful Startup. It
 * registers interruptEvent, which turns status-register bits into the public frame and BC events
 * and into the six manual-reset events the Wait methods block on. DMA buffers come from a best-fit
 * pool guarded by dmaPoolLock. Raw block reads and writes go through WDC_ReadAddrBlock and
 * WDC_WriteAddrBlock on address space 0.
 */
namespace Calrevel.IO.PCIe
{
    using FENVAVEL.Logging;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;
    using Calrevel.IO.Packets;
    using ValreTro.IO.PCIe;

    /// <summary>
    /// Subclasses supply GetPacket and WritePacket, and can override the packet-lock hooks, the
    /// memory helpers, Startup, Shutdown and StartupInterrupts.
    /// </summary>
    public abstract class PCIExpressInterface : IPCIExpressInterface
    {
        //
        // Events and flags for signaling completion of packet transfers between the UVIO and SBC
        //
        readonly ManualResetEvent uvioToSBC1TransferComplete;
        readonly ManualResetEvent uvioToSBC2TransferComplete;
        readonly ManualResetEvent sbcToUVIO1TransferComplete;
        readonly ManualResetEvent sbcToUVIO2TransferComplete;
        readonly ManualResetEvent NV12UVIO1TransferComplete;
        readonly ManualResetEvent NV12UVIO2TransferComplete;

        const ulong dmaDescriptorBlockAddress = 0x9000000C;

        /// <summary>
        /// Device addresses of the frame counters, which the counter properties read and the Clear
        /// methods zero.
        /// </summary>
        const ulong framesTransmittedAddress  = 0x07000008;
        const ulong input1framesReceivedAddress = 0x07000018;
        const ulong input2framesReceivedAddress = 0x07000038;
        const ulong input1receiverAddress = 0x07000010;
        const ulong input2receiverAddress = 0x07000030;
        const ulong output1TransmitterAddress = 0x07000000;
        const ulong output2TransmitterAddress = 0x07000020;


        /// <summary>
        /// Created by Startup and disposed and nulled by Shutdown, so DeviceCount throws
        /// NullReferenceException outside a successful Startup.
        /// </summary>
        Jungo.alteraboard_lib.ALTERABOARD_DeviceList deviceList = null;
        protected Jungo.alteraboard_lib.ALTERABOARD_Device device = null;
        /// <summary>
        /// Set by Startup before the device is opened; they choose which interrupt groups
        /// StartupInterrupts unmasks and which bits interruptEvent handles.
        /// </summary>
        bool isTransmitter = false;
        bool isReceiver = false;

        public abstract bool GetPacket(Packet pkt, int frameID, int port, PacketType type);

        public abstract bool WritePacket(Packet pkt, int frameID, int port, PacketType type);

        public event InterruptDelegate FrameInput1ReceivedEvent;
        public event InterruptDelegate FrameInput2ReceivedEvent;
        public event InterruptDelegate FrameTransmittedEvent;

        public event InterruptDelegateNoArgs BCPacketReceivedEvent;
        readonly object lockObject = new object();

        /// <summary>
        /// Gets the lock.
        /// </summary>
        /// <value>The lock.</value>
        public object Lock
        {
            get { return lockObject; }
        }

        /// <summary>
        /// Set true at the start of Startup even before the board opens; any failure path calls
        /// Shutdown, which puts it back to false.
        /// </summary>
        public bool IsRunning { get; private set; }

        public uint Input1FramesReceived
        {
            // Reads the live counter register each time it is called, so device must be open or
            // this throws NullReferenceException.
            get { return device.ReadMemoryLocation(0x2, input1framesReceivedAddress); }
        }

        public uint Input2FramesReceived
        {
            get { return device.ReadMemoryLocation(0x2, input2framesReceivedAddress); }
        }

        public uint FramesTransmitted
        {
            get { return device.ReadMemoryLocation(0x2, framesTransmittedAddress); }
        }

        public bool IsConnected
        {
            get
            {
                // True only once Startup has assigned a device whose handle is non-zero; after
                // Shutdown device is null again.
                if (device == null || device.Handle == IntPtr.Zero)
                {
                    return false;
                }
                return true;
            }
        }

        public int DeviceCount
        {
            get { return deviceList.Count; }
        }

        public int DeviceID
        {
            get;
            private set;
        }

        /// <summary>
        /// Blocks for at most 1000 ms and returns false on timeout; an index other than 0 or 1
        /// returns false at once without waiting. The events are manual-reset, so once set they
        /// stay set until ResetUVIOToSBCEvent is called, and later waits return true at once.
        /// </summary>
        public bool WaitUVIOToSBCTransferComplete(int inputIndex)
        {
            bool rc = false;
            switch (inputIndex)
            {
                case 0:
                    rc = uvioToSBC1TransferComplete.WaitOne(1000);
                    break;
                case 1:
                    rc = uvioToSBC2TransferComplete.WaitOne(1000);
                    break;
            }
            return rc;
        }

        /// <summary>
        /// Call this before starting a transfer whose completion you will wait for. A set left by
        /// an earlier interrupt, or by Shutdown, would otherwise satisfy the next wait at once.
        /// Indexes other than 0 or 1 are ignored.
        /// </summary>
        public void ResetUVIOToSBCEvent(int inputIndex)
        {
            switch (inputIndex)
            {
                case 0:
                    uvioToSBC1TransferComplete.Reset();
                    break;
                case 1:
                    uvioToSBC2TransferComplete.Reset();
                    break;
            }
        }

        /// <summary>
        /// Same contract as the UVIO-to-SBC wait: 1000 ms timeout, false for an unknown index. The
        /// event is set by interruptEvent only when the interface was started as a transmitter.
        /// </summary>
        public bool WaitSBCToUVIOTransferComplete(int outputIndex)
        {
            bool rc = false;
            switch (outputIndex)
            {
                case 0:
                    rc = sbcToUVIO1TransferComplete.WaitOne(1000);
                    break;
                case 1:
                    rc = sbcToUVIO2TransferComplete.WaitOne(1000);
                    break;
            }
            return rc;
        }

        public void ResetSBCToUVIOEvent(int outputIndex)
        {
            switch (outputIndex)
            {
                case 0:
                    sbcToUVIO1TransferComplete.Reset();
                    break;
                case 1:
                    sbcToUVIO2TransferComplete.Reset();
                    break;
            }
        }

        /// <summary>
        /// The NV12 completion events are set only in the receiver branch of interruptEvent, so
        /// with isReceiver false these waits can end only by timeout or by Shutdown setting them.
        /// </summary>
        public bool WaitNV12UVIOTransferComplete(int outputIndex)
        {
            bool rc = false;
            switch (outputIndex)
            {
                case 0:
                    rc = NV12UVIO1TransferComplete.WaitOne(1000);
                    break;
                case 1:
                    rc = NV12UVIO2TransferComplete.WaitOne(1000);
                    break;
            }
            return rc;
        }

        public void ResetNV12UVIOEvent(int outputIndex)
        {
            switch (outputIndex)
            {
                case 0:
                    NV12UVIO1TransferComplete.Reset();
                    break;
                case 1:
                    NV12UVIO2TransferComplete.Reset();
                    break;
            }
        }

        /// <summary>
        /// Guards dmaPool. Monitor locks are re-entrant, so ReleaseDMAMemory can be called while
        /// this lock is already held, as the size-based release and Shutdown do.
        /// </summary>
        readonly object dmaPoolLock = new object();
        readonly List<DMAMemoryPoolInstance> dmaPool = new List<DMAMemoryPoolInstance>();
        /// <summary>
        /// Uses device index 0, the first board in the list Startup builds.
        /// </summary>
        public PCIExpressInterface() : this(0)
        {
        }

        public PCIExpressInterface(int deviceID)
        {
            DeviceID = deviceID;

            // All completion events start unsignalled, so a wait before any interrupt blocks until
            // timeout.
            this.uvioToSBC1TransferComplete = new ManualResetEvent(false);
            this.uvioToSBC2TransferComplete = new ManualResetEvent(false);
            this.sbcToUVIO1TransferComplete = new ManualResetEvent(false);
            this.sbcToUVIO2TransferComplete = new ManualResetEvent(false);
            this.NV12UVIO1TransferComplete = new ManualResetEvent(false);
            this.NV12UVIO2TransferComplete = new ManualResetEvent(false);
        }

        public bool ClearFramesTransmitted()
        {
            return device.WriteMemoryLocation(0x2, framesTransmittedAddress, 0);
        }
        public bool ClearFramesReceived(bool channel1)
        {
            // true selects the input 1 counter and false the input 2 counter; the result is
            // whatever the device write reports.
            return device.WriteMemoryLocation(0x2, (channel1) ? input1framesReceivedAddress : input2framesReceivedAddress, 0);
        }
        /// <summary>
        /// Registered with the driver by StartupInterrupts and called with the interrupt status
        /// register value. Each flag is tested on its own, so one call can raise several events.
        /// Receive-side bits are handled only when isReceiver is set, and transmit-side bits only
        /// when isTransmitter is set. The BC receive bit is checked in every case.
        /// </summary>
        private void interruptEvent(Jungo.alteraboard_lib.ALTERABOARD_Device tmpDevice, UInt32 intStatRegValue)
        {
            if (isReceiver)
            {
                if (FrameInput1ReceivedEvent != null && device.IsRx1Interrupt(intStatRegValue))
                {
                    // The handler gets the counter value read from the device at this moment, not
                    // a count kept by this class.
                    FrameInput1ReceivedEvent(Input1FramesReceived);
                }
                if (FrameInput2ReceivedEvent != null && device.IsRx2Interrupt(intStatRegValue))
                {
                    FrameInput2ReceivedEvent(Input2FramesReceived);
                }
                if (device.IsUVIOToSBC1Interrupt(intStatRegValue))
                {
                    uvioToSBC1TransferComplete.Set();
                }
                if (device.IsUVIOToSBC2Interrupt(intStatRegValue))
                {
                    uvioToSBC2TransferComplete.Set();
                }
                if (device.IsNV12UVIO1Interrupt(intStatRegValue))
                {
                    NV12UVIO1TransferComplete.Set();
                }
                if (device.IsNV12UVIO2Interrupt(intStatRegValue))
                {
                    NV12UVIO2TransferComplete.Set();
                }
            }

            if (isTransmitter)
            {
                // Only the Tx1 status bit raises FrameTransmittedEvent; it passes the current
                // transmitted-frame counter.
                if (FrameTransmittedEvent != null && device.IsTx1Interrupt(intStatRegValue))
                {
                    FrameTransmittedEvent(FramesTransmitted);
                }
                if (device.IsSBCToUVIO1Interrupt(intStatRegValue))
                {
                    sbcToUVIO1TransferComplete.Set();
                }
                if (device.IsSBCToUVIO2Interrupt(intStatRegValue))
                {
                    sbcToUVIO2TransferComplete.Set();
                }
            }
            if (device.IsBcRxInterrupt(intStatRegValue))
            {
                if (BCPacketReceivedEvent != null)
                {
                    BCPacketReceivedEvent();
                }
            }
        }

        public int getBCInterruptSyncVal()
        {
            return device.getBCSyncVal();
        }


        public virtual bool StartupInterrupts()
        {
            // Like ShutdownInterrupts, this needs an open device; the firmware updater calls it
            // after every run, also when no board was found.
            if (this.device == null)
            {
                return false;
            }

            // If interrupts are already enabled this returns true without applying the masks
            // again. A role change between calls therefore takes effect only after
            // ShutdownInterrupts, which Startup does through Shutdown.
            if(this.device.IsEnabledInt())
            {
                return true;
            }

            // Hands interruptEvent to the driver as the callback. Any non-zero WinDriver error
            // code aborts before the interrupt masks are touched.
            Jungo.wdapi_dotnet.WD_ERROR_CODES ec = (Jungo.wdapi_dotnet.WD_ERROR_CODES)this.device.EnableInterrupts(this.interruptEvent, this.device.Handle);
            if (ec != 0)
            {
                TraceQueue.TraceOld("Failed to Enable Interrupts: " + ec, TracingLevel.Debug, this);
                return false;
            }

            // The mask is cleared first, and then each group is enabled or disabled to match the
            // flags from Startup. The BC receive interrupt is enabled whatever the role.
            device.ClearInterruptMask();

            if (isReceiver)
            {
                device.EnableReceiverInterrupts();
                device.EnableNV12Interrupts();
            }
            else
            {
                device.DisableReceiverInterrupts();
            }

            if (isTransmitter)
            {
                device.EnableTransmitterInterrupts();
            }
            else
            {
                device.DisableTransmitterInterrupts();
            }

            device.EnableBcRxInterrupt();
            device.ClearInterrupts();

            return true;
        }

        /// <summary>
        /// Masks every interrupt group before disabling driver interrupts as a whole, and does
        /// nothing while no device is open. Shutdown calls it before releasing DMA memory and the
        /// device.
        /// </summary>
        public void ShutdownInterrupts()
        {
            if (device == null)
            {
                return;
            }

            device.DisableReceiverInterrupts();
            device.DisableNV12Interrupts();
            device.DisableTransmitterInterrupts();
            device.DisableBcRxInterrupt();

            if (device.IsEnabledInt())
            {
                device.DisableInterrupts();
            }
        }

        /// <summary>
        /// Best fit: takes the smallest free pooled buffer that is at least memorySize bytes. For
        /// example, with free 4096- and 65536-byte buffers, a 3000-byte request gets the 4096
        /// buffer. The buffer returned can therefore be larger than requested. With no fit, a new
        /// buffer is locked at exactly memorySize and added to the pool as in use. Returns null if
        /// locking fails.
        /// </summary>
        public DMAMemory AllocateDMAMemory(uint memorySize)
        {
            lock (this.dmaPoolLock)
            {
                DMAMemoryPoolInstance dmaAllocation =
                        (from item in dmaPool
                         orderby item.Memory.NumberOfBytes // get the smallest available mempool buffer that's big enough
                         where !item.IsInUse && item.Memory.NumberOfBytes >= memorySize
                         select item).FirstOrDefault();

                if (dmaAllocation != null)
                {
                    dmaAllocation.IsInUse = true;
                    return dmaAllocation.Memory;
                }
                else
                {
                    DMAMemory newMem = new DMAMemory(this.device);
                    if (newMem.LockMemory(memorySize))
                    {
                        dmaPool.Add(new DMAMemoryPoolInstance() { IsInUse = true, Memory = newMem });
                        return newMem;
                    }
                    else
                    {
                        TraceQueue.TraceOld("Failed to allocate DMA buffer", TracingLevel.Debug, this);
                        return null;
                    }
                }
            }
        }

        /// <summary>
        /// Finds the pool entry by == against the given DMAMemory, and returns false with a trace
        /// if it is not pooled. With allowReuse the buffer stays locked in the pool and is only
        /// marked free, so later allocations can take it. Otherwise it is removed and disposed.
        /// Releasing an already-free buffer with allowReuse still returns true.
        /// </summary>
        public bool ReleaseDMAMemory(DMAMemory memoryToRelease, bool allowReuse = true)
        {
            lock (this.dmaPoolLock)
            {
                DMAMemoryPoolInstance dmaAllocation =
                    (from item in dmaPool
                     where item.Memory == memoryToRelease
                     select item).FirstOrDefault();

                if (dmaAllocation == null)
                {
                    TraceQueue.TraceOld("Provided memory to release was not found in the pool.", TracingLevel.Debug, this);
                    return false;
                }

                if (allowReuse)
                {
                    dmaAllocation.IsInUse = false;
                }
                else
                {
                    dmaPool.Remove(dmaAllocation);
                    memoryToRelease.Dispose();
                }
                return true;
            }
        }

        /// <summary>
        /// Matches only buffers that are currently in use, by their DataBuffer pointer. A pointer
        /// to a freed pooled buffer yields null.
        /// </summary>
        public DMAMemory LookupDMAMemoryFromPointer(IntPtr dataBuffer)
        {
            lock (this.dmaPoolLock)
            {
                foreach (var item in dmaPool) { if (item.IsInUse && item.Memory != null && item.Memory.DataBuffer == dataBuffer) { return item.Memory; } }
                return null;
            }
        }

        /// <summary>
        /// Disposes every free pooled buffer whose size equals memorySize exactly. Buffers that are
        /// in use or of another size are kept. It returns true whatever it finds.
        /// </summary>
        public bool ReleaseDMAMemory(uint memorySize)
        {
            lock (this.dmaPoolLock)
            {
                int i = 0;
                while (i < dmaPool.Count)
                {
                    // The index advances only when nothing was removed. Removing an entry shifts
                    // the next one down into slot i, so incrementing there would skip it.
                    DMAMemoryPoolInstance pool = dmaPool[i];
                    if (!pool.IsInUse && pool.Memory.NumberOfBytes == memorySize)
                    {
                        ReleaseDMAMemory(pool.Memory, false);
                    }
                    else
                    {
                        if (pool.IsInUse)
                        {
                            TraceQueue.TraceOld("DMA Memory Item in use -- skipping release.", TracingLevel.Debug, this);
                        }
                        i++;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Calls Shutdown first, so a repeated Startup releases the previous device, DMA pool and
        /// interrupts before opening again. Every failure path calls Shutdown and returns false.
        /// Interrupts are not enabled here; StartupInterrupts must follow.
        /// </summary>
        public virtual bool Startup(bool enableReceiver, bool enableTransmitter)
        {
            this.Shutdown();

            IsRunning = true;
            this.isTransmitter = enableTransmitter;
            this.isReceiver = enableReceiver;

            try
            {
                uint version = 0;
                // WDC_Version fills this builder with the driver version text, which is only
                // traced.
                StringBuilder name = new StringBuilder(1024);
                Jungo.wdapi_dotnet.wdc_lib_decl.WDC_Version(name, ref version);
                TraceQueue.TraceOld(name.ToString(), TracingLevel.Microtrace, this);

                this.deviceList = new Jungo.alteraboard_lib.ALTERABOARD_DeviceList();
                Jungo.wdapi_dotnet.WD_ERROR_CODES retVal = (Jungo.wdapi_dotnet.WD_ERROR_CODES)this.deviceList.Init();
                if (retVal != 0)
                {
                    TraceQueue.TraceOld("Failed to init PCI device list: " + retVal, TracingLevel.Debug, this);
                    this.Shutdown();
                    return false;
                }

                // DeviceID is a zero-based index into the enumerated boards. With two boards, IDs
                // 0 and 1 are valid and 2 fails here.
                if (DeviceID >= deviceList.Count)
                {
                    TraceQueue.TraceOld(this, TracingLevel.Debug, "Unable to initialize Device ID {0} becuase only {1} device(s) are available.", DeviceID, deviceList.Count);
                    this.Shutdown();
                    return false;
                }
                else
                {
                    this.device = this.deviceList[DeviceID];
                    if (this.device == null)
                    {
                        TraceQueue.TraceOld(this, TracingLevel.Debug, "Unable to initialize PCI Express device: handle stored in local list was null");
                        this.Shutdown();
                        return false;
                    }
                }

                // The receiver and transmitter flags are passed to Open, so they must be set
                // before this call, as the lines above do.
                retVal = (Jungo.wdapi_dotnet.WD_ERROR_CODES)this.device.Open(this.isReceiver, this.isTransmitter);
                if (retVal != 0)
                {
                    TraceQueue.TraceOld("Failed to open device: " + retVal, TracingLevel.Debug, this);
                    this.Shutdown();
                    return false;
                }
            }
            catch (Exception e)
            {
                TraceQueue.TraceOld(this, TracingLevel.Debug, "{0} occurred while starting up PCI interface: {1}", e.GetType().Name, e.Message);
                this.Shutdown();
                return false;
            }

            return true;
        }


        /// <summary>
        /// Ordered teardown: interrupts are masked first so no callback runs during release, then
        /// all pooled DMA buffers are disposed, then waiters are released. The device is disposed
        /// before the list it came from. Exceptions are traced and not rethrown.
        /// </summary>
        public virtual void Shutdown()
        {
            try
            {
                IsRunning = false;
                this.ShutdownInterrupts();
                lock (this.dmaPoolLock)
                {
                    // Each release call removes dmaPool[0], so the loop ends when the pool is
                    // empty.
                    while (dmaPool.Count > 0)
                    {
                        this.ReleaseDMAMemory(dmaPool[0].Memory, false);
                    }
                }

                //Release any remaining blocked interrupt event waiters
                if (sbcToUVIO1TransferComplete != null) { sbcToUVIO1TransferComplete.Set(); }
                if (sbcToUVIO2TransferComplete != null) { sbcToUVIO2TransferComplete.Set(); }
                if (uvioToSBC1TransferComplete != null) { uvioToSBC1TransferComplete.Set(); }
                if (uvioToSBC2TransferComplete != null) { uvioToSBC2TransferComplete.Set(); }
                if (NV12UVIO1TransferComplete != null) { NV12UVIO1TransferComplete.Set(); }
                if (NV12UVIO2TransferComplete != null) { NV12UVIO2TransferComplete.Set(); }

                if (this.device != null)
                {
                    this.device.Dispose();
                    this.device = null;
                }

                if (this.deviceList != null)
                {
                    this.deviceList.Dispose();
                    this.deviceList = null;
                }
            }
            catch (Exception e)
            {
                TraceQueue.TraceOld(this, TracingLevel.Debug, "{0} occurred while shutting down PCI Express interface: {1}", e.GetType().Name, e.Message);
            }
        }

        /// <summary>
        /// Default hooks that do nothing; subclasses can override them to serialise packet access
        /// per PacketType.
        /// </summary>
        protected virtual object AcquirePacketLock(PacketType type)
        {
            return null;
        }

        protected virtual void ReleasePacketLock(PacketType type)
        {
        }

        /// <summary>
        /// Copies length bytes from the device into buffer, and frees the unmanaged block from the
        /// pointer overload after copying. Returns false if the read failed or no device is open.
        /// </summary>
        protected virtual bool ReadMemory(byte[] buffer, UInt64 readStartLocation, int length)
        {
            IntPtr pBuff = ReadMemory(readStartLocation, length);
            if (pBuff == IntPtr.Zero)
                return false;

            Marshal.Copy(pBuff, buffer, 0, length);
            Marshal.FreeHGlobal(pBuff);
            return true;
        }

        /// <summary>
        /// On success the caller owns the returned HGlobal block and must free it with
        /// Marshal.FreeHGlobal. On a driver error the block is freed here and IntPtr.Zero is
        /// returned.
        /// </summary>
        protected virtual IntPtr ReadMemory(UInt64 readStartLocation, int length)
        {
            if (device == null || device.Handle == IntPtr.Zero)
            {
                return IntPtr.Zero;
            }

            IntPtr pBuff = Marshal.AllocHGlobal(length);
            if (pBuff == IntPtr.Zero)
                return IntPtr.Zero;

            Jungo.wdapi_dotnet.WD_ERROR_CODES retVal = (Jungo.wdapi_dotnet.WD_ERROR_CODES)0;
            // Reads from address space 0 at readStartLocation, with an access width chosen from
            // length by GetMemoryTransferMode.
            retVal = (Jungo.wdapi_dotnet.WD_ERROR_CODES)Jungo.wdapi_dotnet.wdc_lib_decl.WDC_ReadAddrBlock(device.Handle, 0,
                                                                                             readStartLocation,
                                                                                             (uint)length, pBuff, GetMemoryTransferMode(length),
                                                                                             Jungo.wdapi_dotnet.WDC_ADDR_RW_OPTIONS.WDC_ADDR_RW_DEFAULT);
            if (retVal != 0)
            {
                TraceQueue.TraceOld("Error response when sending PCI read command: " + retVal, TracingLevel.Debug, this);
                Marshal.FreeHGlobal(pBuff);
                return IntPtr.Zero;
            }
            return pBuff;
        }

        /// <summary>
        /// Stages buffer in a temporary unmanaged block and frees it whether the write succeeds or
        /// not. A length longer than buffer makes Marshal.Copy throw.
        /// </summary>
        protected virtual bool WriteMemory(byte[] buffer, UInt64 writeStartLocation, int length)
        {
            IntPtr pBuff = Marshal.AllocHGlobal(length);
            if (pBuff == IntPtr.Zero)
                return false;

            Marshal.Copy(buffer, 0, pBuff, length);
            bool ret = WriteMemory(pBuff, writeStartLocation, length);
            Marshal.FreeHGlobal(pBuff);
            return ret;
        }

        /// <summary>
        /// Writes length bytes from bufferPointer to address space 0 at writeStartLocation. It
        /// returns false without calling the driver when no device is open or the pointer is zero.
        /// </summary>
        protected virtual bool WriteMemory(IntPtr bufferPointer, UInt64 writeStartLocation, int length)
        {
            if (device == null || device.Handle == IntPtr.Zero || bufferPointer == IntPtr.Zero)
            {
                return false;
            }

            Jungo.wdapi_dotnet.WD_ERROR_CODES retVal = (Jungo.wdapi_dotnet.WD_ERROR_CODES)0;
            retVal = (Jungo.wdapi_dotnet.WD_ERROR_CODES)Jungo.wdapi_dotnet.wdc_lib_decl.WDC_WriteAddrBlock(device.Handle, 0,
                                                                                             writeStartLocation,
                                                                                             (uint)length, bufferPointer,
                                                                                             GetMemoryTransferMode(length),
                                                                                             Jungo.wdapi_dotnet.WDC_ADDR_RW_OPTIONS.WDC_ADDR_RW_DEFAULT);
            if (retVal != 0)
            {
                TraceQueue.TraceOld("Error response when sending PCI write command: " + retVal, TracingLevel.Debug, this);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Picks the driver access width from the transfer length: 1 byte uses 8-bit, 2 bytes
        /// 16-bit, 3 or 4 bytes 32-bit, and anything over 16 bytes 64-bit access.
        /// </summary>
        Jungo.wdapi_dotnet.WDC_ADDR_MODE GetMemoryTransferMode(int dataLength)
        {
            if (dataLength <= 1)
                return Jungo.wdapi_dotnet.WDC_ADDR_MODE.WDC_MODE_8;
            else if (dataLength <= 2)
                return Jungo.wdapi_dotnet.WDC_ADDR_MODE.WDC_MODE_16;
            else if (dataLength <= 4)
                return Jungo.wdapi_dotnet.WDC_ADDR_MODE.WDC_MODE_32;
            else if (dataLength <= 8)
                return Jungo.wdapi_dotnet.WDC_ADDR_MODE.WDC_MODE_16;
            else if (dataLength <= 16)
                return Jungo.wdapi_dotnet.WDC_ADDR_MODE.WDC_MODE_32;
            else
                return Jungo.wdapi_dotnet.WDC_ADDR_MODE.WDC_MODE_64;
        }
    }
}
