/*
 * Wraps one PCI device opened through the WDC library: it opens and closes the device handle,
 * describes the address spaces, and reads and writes 32-bit registers in BAR 2. Interrupt handling
 * needs a fixed order of calls. Open gets a handle, EnableInterrupts registers
 * ALTERABOARD_IntHandler with the driver and starts a one-shot watchdog timer, and
 * DisableInterrupts (also called by Close) takes both down. On each interrupt the handler reads
 * the status at offset 0x40, clears each flagged source through its own clear register, passes the
 * status to the user callback, and repeats until the status reads zero. The watchdog is re-armed
 * by that loop and clears the sources itself when interrupts stop arriving, while separate
 * Enable/Disable methods set or clear groups of bits in the mask register at offset 0x50.
 */
using System;
using Jungo.wdapi_dotnet;
using FENVAVEL.Logging;
using System.Threading;

namespace Jungo.alteraboard_lib
{
    /// <summary>
    /// Handler Class for adding necessary interrupt-capability to the base
    /// WDC_Device class.  Represents a single ALTERABOARD PCIE Host Controller.
    /// </summary>
    public class ALTERABOARD_Device : IDisposable
    {
        // Declarations
        protected MarshalWdcDevice m_wdcDeviceMarshaler;
        // User interrupt callback handlers
        private USER_INTERRUPT_CALLBACK m_userIntHandler = null;
        /// <summary>
        /// Handler delegate given to WDC_IntEnable; it is held in a field so it stays reachable
        /// while the driver may call it, and it is reset to null when enabling fails.
        /// </summary>
        private INT_HANDLER m_intHandler = null;
        /// <summary>
        /// Device record shared with the WDC library: WDC_PciDeviceOpen fills it by reference, and
        /// the properties below read and write through it.
        /// </summary>
        private WDC_DEVICE m_wdcDevice = new WDC_DEVICE();
        // Object to handle access to the Device.
        public readonly object DeviceLock = new object();
        // Description string of the device
        protected string m_sDeviceLongDesc;
        /// <summary>
        /// Both descriptions are built once by SetDescription in the constructor, and
        /// ToString(bool) returns them for every log message.
        /// </summary>
        protected string m_sDeviceShortDesc;

        // BAR holding the board registers
        const uint BAR_INDEX_REGS = 2;

        // Define interrupt registers
        const ulong DVI_RX_1_INT_CLEAR_REG = 0x7000010;
        /// <summary>
        /// Per-source clear registers in BAR 2; ClearInterrupts writes 1 to the one that matches
        /// each set status bit.
        /// </summary>
        const ulong DVI_RX_2_INT_CLEAR_REG = 0x7000030;
        const ulong DVI_TX_1_INT_CLEAR_REG = 0x7000000;
        const ulong DVI_TX_2_INT_CLEAR_REG = 0x7000020;
        const ulong BC_RX_INT_CLEAR_REG = 0x7000044;
        const ulong SBC_TO_UVIO_CH0_DMA_INT_CLEAR_REG = 0x7000080;
        const ulong UVIO_TO_SBC_CH0_DMA_INT_CLEAR_REG = 0x7000090;
        const ulong SBC_TO_UVIO_CH1_DMA_INT_CLEAR_REG = 0x70000A0;
        const ulong UVIO_TO_SBC_CH1_DMA_INT_CLEAR_REG = 0x70000B0;
        const ulong NV12_CH0_DMA_INT_CLEAR_REG = 0x70000C0;
        const ulong NV12_CH1_DMA_INT_CLEAR_REG = 0x70000D0;
        const ulong BC_CONTROL_STATUS_REG = 0x7000040;

        /// <summary>
        /// PCIE_INT_EN_REG is read as the pending-interrupt status by the handler and by
        /// ClearInterrupts(); in PCIE_INT_MASK_REG the Enable methods set a source's bit and the
        /// Disable methods clear it, each by read-modify-write.
        /// </summary>
        const ulong PCIE_INT_EN_REG = 0x40;
        const ulong PCIE_INT_MASK_REG = 0x50;

        /// <summary>
        /// Single-bit masks used both for the status value and for the mask register; each
        /// Is...Interrupt predicate tests exactly one of them.
        /// </summary>
        const uint DVI_RX_1_MASK = 0x01;
        const uint DVI_RX_2_MASK = 0x02;

        const uint DVI_TX_1_MASK = 0x04;
        const uint DVI_TX_2_MASK = 0x08;

        const uint BC_RX_MASK = 0x10;

        const uint SBC_TO_UVIO_CH0_DMA_IRQ_MASK = 0x20;
        const uint UVIO_TO_SBC_CH0_DMA_IRQ_MASK = 0x40;
        const uint SBC_TO_UVIO_CH1_DMA_IRQ_MASK = 0x80;
        const uint UVIO_TO_SBC_CH1_DMA_IRQ_MASK = 0x100;

        const uint NV12_CH0_DMA_IRQ_MASK = 0x200;
        const uint NV12_CH1_DMA_IRQ_MASK = 0x400;

        //Alteraboard mode
        bool isTransmitter, isReceiver;

        // Interrupt registers
        // Interrupt status register value
        uint intStatRegValue;

        // Disposed
        bool disposed;

        /// <summary>
        /// One-shot watchdog: EnableInterrupts arms it for ten minutes, each handler loop pass
        /// re-arms it for 2 s, its own callback re-arms it for 4 s, and DisableInterrupts stops and
        /// disposes it.
        /// </summary>
        Timer interruptWatchDog;

        /// <summary>
        /// Class constructor. Use for a kernel mode device.
        /// </summary>
        /// <param name="slot">Device slot information, as
        /// retrieved from a call to ALTERABOARD_JALVERA#FindAndOpenDevices.</param>
        protected internal ALTERABOARD_Device(WD_PCI_SLOT slot) : this(0, 0, slot) { }

        /// <summary>
        /// Class constructor. Use for a device of user mode interrupts.
        /// </summary>
        /// <param name="dwVendorId">Card vendor ID</param>
        /// <param name="dwDeviceId">Card device ID</param>	
        /// <param name="slot">Device slot information, as
        /// retrieved from a call to ALTERABOARD_JALVERA#FindAndOpenDevices.</param>
        protected internal ALTERABOARD_Device(UInt32 dwVendorId, UInt32 dwDeviceId,
		    WD_PCI_SLOT slot)
        {
            // The IDs and slot must be stored before SetDescription, which reads them through id
            // and slot; the descriptions are not rebuilt if those setters are used later. The
            // kernel-mode constructor passes 0 for both IDs.
            m_wdcDevice = new WDC_DEVICE();
            m_wdcDevice.id.pciId.dwVendorId = dwVendorId;
            m_wdcDevice.id.pciId.dwDeviceId = dwDeviceId;
            m_wdcDevice.slot.pciSlot = slot;
            m_wdcDeviceMarshaler = new MarshalWdcDevice();
            // Only the register object is created here; no handle exists until Open succeeds.
            Regs = new ALTERABOARD_Regs();
            SetDescription();
        }

        /// <summary>
        /// Dispose(true) runs Close at most once per object because of the disposed flag, so
        /// repeated calls do nothing more.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// disposing is not read: both paths attempt Close, only log a failure, and mark the object
        /// disposed anyway, so a failed close is not retried through Dispose.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (!Close())
                    TraceQueue.TraceOld(this, TracingLevel.Error, "Failed to close PCI device");
		    	
                disposed = true;
            }
        }

        /// <summary>
        /// Get or set device's handle
        /// </summary>
        public IntPtr Handle
        {
            // Returns IntPtr.Zero when the record is null; Close and the Disable...Interrupts
            // methods treat a zero handle as "not open".
            get
            {
                if (null == m_wdcDevice)
                {
                    return IntPtr.Zero;
                }

                return m_wdcDevice.hDev;
            }
            set
            {
                // Close writes IntPtr.Zero here after a successful WDC_PciDeviceClose.
                m_wdcDevice.hDev = value;
            }
        }

        /// <summary>
        /// Get WDC device
        /// </summary>
        protected WDC_DEVICE wdcDevice
        {
            get { return m_wdcDevice; }
            set { m_wdcDevice = value; }
        }

        /// <summary>
        /// Interrupt information of device
        /// </summary>
        public WD_INTERRUPT interrupt
        {
            get { return m_wdcDevice.Int; }
        }

        /// <summary>
        /// ID information of devuce
        /// </summary>
        public WD_PCI_ID id
        {
            get { return m_wdcDevice.id.pciId; }
            set { m_wdcDevice.id.pciId = value; }
        }

        /// <summary>Slot information for the WDC device.</summary>
        public WD_PCI_SLOT slot
        {
            get { return m_wdcDevice.slot.pciSlot; }
            set { m_wdcDevice.slot.pciSlot = value; }
        }

        /// <summary>
        /// Number of address spaces for device
        /// </summary>
        public UInt32 NumAddrSpaces
        {
            get { return m_wdcDevice.dwNumAddrSpaces; }
            set { m_wdcDevice.dwNumAddrSpaces = value; }
        }

        /// <summary>
        /// Device's address descriptor
        /// </summary>
        public WDC_ADDR_DESC[] AddrDesc
        {
            get { return m_wdcDevice.pAddrDesc; }
            set { m_wdcDevice.pAddrDesc = value; }
        }

        /// <summary>
        /// Created by the constructor; only this class can replace it.
        /// </summary>
        public ALTERABOARD_Regs Regs { get; private set; }

        /// <summary>
        /// Return strings describing address spaces for device.
        /// </summary>
        /// <returns> Strings describing address spaces for device.</returns>
        public string[] AddrDescToString(bool bMemOnly)
        {
            // Builds one line per address descriptor, with the range added only for spaces the
            // library reports as active. Example: BAR 2 memory at physical 0xF0000000 with dwBytes
            // 0x1000 gives "BAR 2 Memory F0000000 - F0000FFF (1000 bytes)".
            String[] res = new String[AddrDesc.Length];

            for (int iAddrSpace = 0; iAddrSpace < res.Length; iAddrSpace++)
            {
                res[iAddrSpace] = "BAR " + AddrDesc[iAddrSpace].dwAddrSpace
                    + (AddrDesc[iAddrSpace].fIsMemory ? " Memory " : " I/O ");

                if (wdc_lib_decl.WDC_AddrSpaceIsActive(Handle,
                    AddrDesc[iAddrSpace].dwAddrSpace))
                {
                    // dwItemIndex selects the card resource item holding the base; memory spaces
                    // use the physical address and I/O spaces the port address.
                    WD_ITEMS item = m_wdcDevice.cardReg.Card.Item
                        [(int)AddrDesc[iAddrSpace].dwItemIndex];
                    ulong dwBase =
                        AddrDesc[iAddrSpace].fIsMemory ? item.I.Mem.dwPhysicalAddr :
                        item.I.IO.dwAddr;

                    // The end address is inclusive: base + size - 1.
                    res[iAddrSpace]
                        += dwBase.ToString("X") + " - " +
                            (dwBase + AddrDesc[iAddrSpace].dwBytes - 1).ToString("X") +
                            " (" + AddrDesc[iAddrSpace].dwBytes.ToString("X") + " bytes)";
                }
                else
                {
                    res[iAddrSpace] += "Inactive address space";
                }
            }
            return res;
        }

        /// <summary>
        /// Return a string description of the device.
        /// </summary>
        /// <param name="bLong">True for long string, false for short string.</param>
        /// <returns>String describing device.</returns>
        public string ToString(bool bLong)
        {
            // false gives the short form used throughout the log messages, true the long form.
            if (!bLong)
                return m_sDeviceShortDesc;
            return m_sDeviceLongDesc;
        }

        public bool IsMySlot(ref WD_PCI_SLOT slot)
        {
            // Matches on bus, slot and function only; vendor and device IDs are not compared.
            if ((m_wdcDevice.slot.pciSlot.dwBus == slot.dwBus)
                    && (m_wdcDevice.slot.pciSlot.dwSlot == slot.dwSlot)
                    && (m_wdcDevice.slot.pciSlot.dwFunction == slot.dwFunction))
                return true;
            return false;
        }

        /// <summary>
		/// Set global descriptors according to device properties
		/// </summary>
		protected void SetDescription()
		{
			// With vendor 0xABCD, device 0x10 and location bus 3, slot 0, function 0, the short
			// form is "Device ABCD,10 3:0:0".
			m_sDeviceLongDesc = String.Format(
				"ALTERABOARD Device: Vendor ID 0x{0:X}, Device ID 0x{1:X}, " +
				"Physical Location {2:X}:{3:X}:{4:X}",
				id.dwVendorId, id.dwDeviceId, slot.dwBus,
				slot.dwSlot, slot.dwFunction);

			m_sDeviceShortDesc = String.Format(
				"Device {0:X},{1:X} {2:X}:{3:X}:{4:X}",
				id.dwVendorId, id.dwDeviceId, slot.dwBus, slot.dwSlot,
				slot.dwFunction);
		}

        /// <summary>
        /// Validate device information (i.e., card addresses and interrupts)
        /// </summary>
        private bool DeviceValidate()
        {
            // Returns true as soon as one address space is active; when none is, it logs a warning
            // and still returns true, so Open goes on after the warning.
            uint dwAddrSpace;

            /* All addr spaces disabled? */
            for (dwAddrSpace = 0; dwAddrSpace < m_wdcDevice.dwNumAddrSpaces; dwAddrSpace++)
            {
                if (wdc_lib_decl.WDC_AddrSpaceIsActive(Handle, dwAddrSpace))
                {
                    return true;
                }
            }
            TraceQueue.TraceOld("ALTERABOARD_Device.DeviceValidate: " +
                "Device does not have any active memory or I/O address spaces (" + ToString(false) + ")",
                TracingLevel.Warn);

            return true;
        }

        /// <summary>
        /// Open an instance of an ALTERABOARD Device
        /// </summary>
        /// <returns>
        /// ALTERABOARD_Device.Success if successful, otherwise
        /// indicated error code.
        /// </returns>
        public virtual uint Open(bool isReceiver, bool isTransmitter)
        {
            // The mode flags are stored before any driver call, so they are set even when opening
            // fails.
            this.isReceiver = isReceiver;
            this.isTransmitter = isTransmitter;
            uint dwStatus;

            WD_PCI_CARD_INFO deviceInfo = new WD_PCI_CARD_INFO();
            deviceInfo.pciSlot = slot;

            // deviceInfo goes in carrying only the slot; the call retrieves the resource
            // information that the open call below needs.
            dwStatus = wdc_lib_decl.WDC_PciGetDeviceInfo(deviceInfo);
            if (dwStatus != 0)
            {
                TraceQueue.TraceOld(this, TracingLevel.Error, "ALTERABOARD_Device.Open:" +
                    "  Failed retrieving the device's resources information." +
                    "  Error 0x{0:X} {1} (false)",
                                    dwStatus, utils.Stat2Str(dwStatus));
                return dwStatus;
            }

            /* Open a handle to the device */
            dwStatus = wdc_lib_decl.WDC_PciDeviceOpen(ref m_wdcDevice, deviceInfo, IntPtr.Zero, IntPtr.Zero, "", IntPtr.Zero);

            // On success the handle inside m_wdcDevice is set and 0 is returned once validation
            // passes; every failure path falls through to the cleanup below and returns its
            // nonzero status.
            if (dwStatus != 0)
            {
                TraceQueue.TraceOld("ALTERABOARD_Device.Open: Failed opening a WDC device handle. " +
                    "Error 0x" + dwStatus.ToString("X") + ": " + utils.Stat2Str(dwStatus)
                    + " (" + ToString(false) + ")", TracingLevel.Error, this);
            }
            else
            {
                TraceQueue.TraceOld(this, TracingLevel.Warn, "ALTERABOARD_Device.Open: Opened a PCI device {0}",
                    ToString(false));

                /* Validate device's resources */
                if (!DeviceValidate())
                {
                    dwStatus = 0x20000019;
                }
                else
                {
                    return 0;
                }
            }
            // Only a non-zero handle is closed, so a handle that was opened but failed validation
            // is released, and a failed open with no handle skips Close.
            if (Handle != IntPtr.Zero)
                Close();

            return dwStatus;
        }

        /// <summary>
        /// Close an open instance of a ALTERABOARD device.
        /// </summary>
        /// <returns>True if successful.</returns>
        public virtual bool Close()
        {
            // With no handle, closing counts as success, so Close may be called again after it has
            // succeeded.
            if (Handle == IntPtr.Zero)
                return true;

            // Interrupts and the watchdog are taken down before the handle goes away. The status
            // is then overwritten, so the result reflects only WDC_PciDeviceClose, and an "already
            // disabled" result from DisableInterrupts is not treated as an error.
            uint dwStatus = DisableInterrupts();
            dwStatus = wdc_lib_decl.WDC_PciDeviceClose(Handle);
            if (dwStatus != 0)
            {
                TraceQueue.TraceOld("ALTERABOARD_Device.Close: Failed closing a WDC device handle (" +
                    "0x" + (Handle.ToInt64()).ToString("X") + ".  Error 0x" + dwStatus.ToString("X") +
                    ": " + utils.Stat2Str(dwStatus) + " " + ToString(false),
                    TracingLevel.Fatal, this);
            }
            else
            {
                // The handle is cleared only on success; after a failure it is kept, so a later
                // Close call tries again.
                Handle = IntPtr.Zero;
                TraceQueue.TraceOld("ALTERABOARD_Device.Close: " + ToString(false) +
                    " was called successfully", TracingLevel.Warn);
            }

            return (dwStatus == 0);
        }

        /// <summary>
        /// Query if interrupts are enabled.
        /// </summary>
        /// <returns>True if interrupts are enabled.</returns>
        public bool IsEnabledInt()
        {
            // Asks the library about the current handle; Handle is IntPtr.Zero when the device
            // record is null.
            return wdc_lib_decl.WDC_IntIsEnabled(Handle);
        }

        /// <summary>
        /// This function is called in order to create the transactions for
        /// each interrupt.
        /// </summary>
        /// <param name="pIntTransCmds">Pointer to the interrupt's transactions</param>
        /// <param name="dwNumCmds">Pointer to the number of transactions</param>
        protected virtual uint CreateIntTransCmds(out WD_TRANSFER[] pIntTransCmds,
            out uint dwNumCmds)
        {
            // Builds exactly one transfer command for WDC_IntEnable: its command code is the value
            // of SBC_TO_UVIO_CH0_DMA_IRQ_MASK and its port is the kernel address of BAR 2 plus
            // PCIE_INT_EN_REG. pAddrDesc[2] must exist, so this needs an opened device. It is
            // virtual so a derived class can supply its own list.
            uint dwNumTrans = 1;
            pIntTransCmds = new WD_TRANSFER[dwNumTrans];
     
            WDC_ADDR_DESC addrSpace = wdcDevice.pAddrDesc[BAR_INDEX_REGS];
            pIntTransCmds[0].cmdTrans = SBC_TO_UVIO_CH0_DMA_IRQ_MASK;
            pIntTransCmds[0].dwPort = addrSpace.kptAddr + PCIE_INT_EN_REG;

            dwNumCmds = dwNumTrans;
            return 0;
        }

        /// <summary>
        /// Disable PCI interrupts from card
        /// </summary>
        /// <returns>
        /// Success if successful, otherwise indicated error code.
        /// </returns>
        protected virtual uint DisableCardInts()
        {
            // Returns 0 without touching any register; DisableInterrupts overwrites its result
            // anyway. Derived classes may override it.
            return 0;
        }

        /// <summary>
        /// Check whether a specified item exists in the device resource list
        /// </summary>
        /// <param name="Dev">Device</param>
        /// <param name="item">Device to check</param>
        /// <returns>True if item exists, otherwise False</returns>
        protected bool IsItemExists(WDC_DEVICE Dev, UInt32 item)
        {
            int i;

            // Linear scan over the first dwItems entries of the card's resource list, comparing
            // each entry's item type.
            for (i = 0; i < Dev.cardReg.Card.dwItems; i++)
            {
                if (Dev.cardReg.Card.Item[i].item == item)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Enable basic interrupt handling
        /// </summary>
        /// <returns>
        /// Success if successful, otherwise indicated error code.
        /// </returns>
        public uint EnableInterrupts(USER_INTERRUPT_CALLBACK userIntCb, IntPtr pData)
		{
			// Checks run in order: callback present, an item of type 1 present, interrupts not yet
			// enabled, transfer commands built, then WDC_IntEnable. Each failure returns its own
			// status, and dwOptions is passed to the library unchanged.
			WD_TRANSFER[] pIntTransCmds = null;
			UInt32 dwOptions = 2;
			UInt32 dwNumCmds;

			/* Validate user's DPC */
			if (userIntCb == null)
			{
				TraceQueue.TraceOld("ALTERABOARD_Device.EnableInterrupts: user callback is invalid",
					TracingLevel.Error);
				return 0x2000001B;
			}

			// Without an item of type 1 it returns before the callback is stored.
			if (!IsItemExists(m_wdcDevice, 1))
			{
				TraceQueue.TraceOld("ALTERABOARD_Device.EnableInterrupts: Device doesn't have any interrupts",
					TracingLevel.Warn);
				return 0x20000020;
			}

			m_userIntHandler = userIntCb;
			// The callback is stored before the remaining checks, so a later failure leaves it set
			// while m_intHandler is cleared.
			m_intHandler = new INT_HANDLER(ALTERABOARD_IntHandler);
			if (m_intHandler == null)
			{
				TraceQueue.TraceOld("ALTERABOARD_Device.EnableInterrupts: interrupt handler is null" +
					" (" + ToString(false) + ")",
					TracingLevel.Fatal, this);
				return 0x2000001B;
			}

			// Enabling twice is refused with the same status 0x20000011 that DisableInterrupts
			// returns when nothing is enabled.
			if (wdc_lib_decl.WDC_IntIsEnabled(Handle))
			{
				TraceQueue.TraceOld("ALTERABOARD_Device.EnableInterrupts: interrupts are already enabled" +
					" (" + ToString(false) + ")",
					TracingLevel.Fatal, this);
				return 0x20000011;
			}

			uint dwStatus = CreateIntTransCmds(out pIntTransCmds, out dwNumCmds);
			if (dwStatus != 0)
				return dwStatus;

			// pData is handed to the library as given; the last argument is computed from the
			// device record by WDC_IS_KP.
			dwStatus = wdc_lib_decl.WDC_IntEnable(wdcDevice,
				pIntTransCmds, dwNumCmds, dwOptions, m_intHandler,
				pData,
				wdc_defs_macros.WDC_IS_KP(wdcDevice));
			if (dwStatus != 0)
			{
				TraceQueue.TraceOld("ALTERABOARD_Device.EnableInterrupts: Failed enabling interrupts. " +
					"Error " + dwStatus.ToString("X") + ": " + utils.Stat2Str(dwStatus) +
					" (" + ToString(false) + ")",
					TracingLevel.Fatal, this);
				m_intHandler = null;
				return dwStatus;
			}

            // The watchdog is created only after enabling succeeds. A due time of ten minutes with
            // a zero period fires once, unless a handler loop pass re-arms it first.
            interruptWatchDog = new Timer(new TimerCallback(TimerCallback));
            interruptWatchDog.Change(new TimeSpan(0,0,10,0),new TimeSpan());

			TraceQueue.TraceOld("ALTERABOARD_Device: enabled interrupts (" + ToString(false) + ")",
				TracingLevel.Warn, this);
			return dwStatus;
		}

        /// <summary>
        /// Disable all interrupts
        /// </summary>
        /// <returns>
        /// Success if successful, otherwise indicated error code.
        /// </returns>
        public uint DisableInterrupts()
        {
            // Stopped first so no new callback gets scheduled during teardown; on the "already
            // disabled" return below it stays stopped but is not disposed.
            if (interruptWatchDog != null)
            {
                interruptWatchDog.Change(Timeout.Infinite, Timeout.Infinite);
            }

			// If interrupts are already disabled, it returns before calling DisableCardInts or
			// WDC_IntDisable.
			if (!wdc_lib_decl.WDC_IntIsEnabled(Handle))
			{
				TraceQueue.TraceOld("ALTERABOARD_Device.DisableInterrupts: interrupts are already disabled... " +
					"(" + ToString(false) + ")",
					TracingLevel.Fatal, this);
				return 0x20000011;
			}

			// This result is overwritten by WDC_IntDisable, so only that call decides the returned
			// status.
			uint dwStatus = DisableCardInts();

			dwStatus = wdc_lib_decl.WDC_IntDisable(m_wdcDevice);
			if (dwStatus != 0)
			{
				TraceQueue.TraceOld("ALTERABOARD_Device.DisableInterrupts: Failed to disable interrupts. " +
					"Error " + dwStatus.ToString("X") + ": " + utils.Stat2Str(dwStatus) +
					" (" + ToString(false) + ")",
					TracingLevel.Fatal, this);
			}
			else
			{
				TraceQueue.TraceOld("ALTERABOARD_Device.DisableInterrupts: Interrupts are disabled" +
					" (" + ToString(false) + ")",
					TracingLevel.Warn, this);
			}

            // Disposed and cleared whether or not WDC_IntDisable succeeded; TimerCallback copies
            // the field and catches ObjectDisposedException for a timer disposed mid-callback.
            if (interruptWatchDog != null)
            {
                interruptWatchDog.Dispose();
                interruptWatchDog = null;
            }

			return dwStatus;
		}

        /// <summary>
        /// Runs on a thread-pool thread when no handler loop pass has re-armed the watchdog within
        /// its due time.
        /// </summary>
        private void TimerCallback(object state)
        {
            TraceQueue.TraceOld(this, TracingLevel.Error, "Interrupts missed! Clearing all interrupts.");
            // 0x07F7 holds every defined status bit except DVI_TX_2_MASK (0x08), so
            // ClearInterrupts writes every clear register except DVI_TX_2's. The value is also
            // left in the field the handler uses.
            intStatRegValue = 0x07F7;
            ClearInterrupts(intStatRegValue);
            // Working on a local copy means a concurrent DisableInterrupts that nulls the field
            // cannot cause a null dereference here. Re-arming for 4 s repeats this clearing every
            // 4 s until an interrupt arrives or interrupts are disabled.
            Timer watchDog = interruptWatchDog;
            if (watchDog != null)
            {
                try
                {
                    watchDog.Change(new TimeSpan(0, 0, 0, 4), new TimeSpan());
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        /// <summary>
        /// Interupt handler routine
        /// </summary>
        /// <param name="pDev">Device</param>
        private void ALTERABOARD_IntHandler(IntPtr pDev)
        {
            // Called by the driver for each interrupt. Any exception, including one thrown by the
            // user callback, is logged and swallowed so it does not escape into the driver's call.
            try
            {                
                // A first read of zero skips the loop, and the watchdog is not re-armed.
                intStatRegValue = ReadMemoryLocation(BAR_INDEX_REGS, PCIE_INT_EN_REG);

                // Each pass clears the flagged sources before the callback, then reads again, and
                // the loop ends only when a read returns 0. Example: a read of 0x11 writes to the
                // DVI_RX_1 and BC_RX clear registers and the callback receives 0x11.
                while (intStatRegValue > 0)
                {
                    ClearInterrupts(intStatRegValue);

                    if (m_userIntHandler != null)
                    {
                        m_userIntHandler(this, intStatRegValue);
                    }

                    intStatRegValue = ReadMemoryLocation(BAR_INDEX_REGS, PCIE_INT_EN_REG);
                    if (interruptWatchDog != null)
                    {
                        // Each pass moves the watchdog to 2 s from now, replacing the ten-minute
                        // first arm.
                        interruptWatchDog.Change(new TimeSpan(0,0,0,2), new TimeSpan());
                    }
                }
            }
            catch (Exception e)
            {
                TraceQueue.TraceOld(this, TracingLevel.Error, "{0} occurred while processing the interrupt" +
                    " loop: {1}", e.GetType().Name, e.Message);
            }
        }

        /// <summary>
        /// Reads the current status from the same register the handler uses and clears each source
        /// it flags.
        /// </summary>
        public void ClearInterrupts()
        {
            ClearInterrupts(ReadMemoryLocation(BAR_INDEX_REGS,
                PCIE_INT_EN_REG));        
        }

        /// <summary>
        /// Writes 1 to the clear register of every set bit among the eleven masks and ignores other
        /// bits. Example: 0x30 clears BC_RX and SBC_TO_UVIO_CH0. Write failures are only logged by
        /// WriteMemoryLocation.
        /// </summary>
        public void ClearInterrupts(uint value)
        {
            if (IsRx1Interrupt(value))
            {
                WriteMemoryLocation(BAR_INDEX_REGS, DVI_RX_1_INT_CLEAR_REG, 0x01);
            }
            if (IsRx2Interrupt(value))
            {
                WriteMemoryLocation(BAR_INDEX_REGS, DVI_RX_2_INT_CLEAR_REG, 0x01);
            }
            if (IsUVIOToSBC1Interrupt(value))
            {
                WriteMemoryLocation(BAR_INDEX_REGS, UVIO_TO_SBC_CH0_DMA_INT_CLEAR_REG, 0x01);
            }
            if (IsUVIOToSBC2Interrupt(value))
            {
                WriteMemoryLocation(BAR_INDEX_REGS, UVIO_TO_SBC_CH1_DMA_INT_CLEAR_REG, 0x01);
            }


            if (IsTx1Interrupt(value))
            {
                WriteMemoryLocation(BAR_INDEX_REGS, DVI_TX_1_INT_CLEAR_REG, 0x01);
            }
            if (IsTx2Interrupt(value))
            {
                WriteMemoryLocation(BAR_INDEX_REGS, DVI_TX_2_INT_CLEAR_REG, 0x01);
            }

            if (IsBcRxInterrupt(value))
            {
                WriteMemoryLocation(BAR_INDEX_REGS, BC_RX_INT_CLEAR_REG, 0x01);
            }

            if (IsSBCToUVIO1Interrupt(value))
            {
                WriteMemoryLocation(BAR_INDEX_REGS, SBC_TO_UVIO_CH0_DMA_INT_CLEAR_REG, 0x01);
            }
            if (IsSBCToUVIO2Interrupt(value))
            {
                WriteMemoryLocation(BAR_INDEX_REGS, SBC_TO_UVIO_CH1_DMA_INT_CLEAR_REG, 0x01);
            }
            if (IsNV12UVIO1Interrupt(value))
            {
                WriteMemoryLocation(BAR_INDEX_REGS,
                    NV12_CH0_DMA_INT_CLEAR_REG, 0x01);
            }
            if (IsNV12UVIO2Interrupt(value))
            {
                WriteMemoryLocation(BAR_INDEX_REGS,
                    NV12_CH1_DMA_INT_CLEAR_REG, 0x01);
            }
        }

        /// <summary>
        /// Every predicate below tests one single-bit mask, so it is true exactly when that bit is
        /// set, whatever the others hold; for example IsRx2Interrupt(0x03) is true.
        /// </summary>
        public bool IsRx1Interrupt(uint value)
        {
            return (value & DVI_RX_1_MASK) == DVI_RX_1_MASK;
        }

        public bool IsRx2Interrupt(uint value)
        {
            return (value & DVI_RX_2_MASK) == DVI_RX_2_MASK;
        }

        public bool IsUVIOToSBC1Interrupt(uint value)
        {
            return (value & UVIO_TO_SBC_CH0_DMA_IRQ_MASK) == UVIO_TO_SBC_CH0_DMA_IRQ_MASK;
        }

        public bool IsUVIOToSBC2Interrupt(uint value)
        {
            return (value & UVIO_TO_SBC_CH1_DMA_IRQ_MASK) == UVIO_TO_SBC_CH1_DMA_IRQ_MASK;
        }

        public bool IsTx1Interrupt(uint value)
        {
            return (value & DVI_TX_1_MASK) == DVI_TX_1_MASK;
        }

        public bool IsTx2Interrupt(uint value)
        {
            return (value & DVI_TX_2_MASK) == DVI_TX_2_MASK;
        }

        public bool IsBcRxInterrupt(uint value)
        {
            return ((value & BC_RX_MASK) == BC_RX_MASK);
        }

        public bool IsSBCToUVIO1Interrupt(uint value)
        {
            return (value & SBC_TO_UVIO_CH0_DMA_IRQ_MASK) == SBC_TO_UVIO_CH0_DMA_IRQ_MASK;
        }

        public bool IsSBCToUVIO2Interrupt(uint value)
        {
            return (value & SBC_TO_UVIO_CH1_DMA_IRQ_MASK) == SBC_TO_UVIO_CH1_DMA_IRQ_MASK;
        }

        public bool IsNV12UVIO1Interrupt(uint value)
        {
            return (value & NV12_CH0_DMA_IRQ_MASK) == NV12_CH0_DMA_IRQ_MASK;
        }

        public bool IsNV12UVIO2Interrupt(uint value)
        {
            return (value & NV12_CH1_DMA_IRQ_MASK) == NV12_CH1_DMA_IRQ_MASK;
        }

        /// <summary>
        /// Writing 0 clears every bit of the mask register at once, the state the Disable methods
        /// produce bit by bit.
        /// </summary>
        public void ClearInterruptMask()
        {
            WriteMemoryLocation(BAR_INDEX_REGS, PCIE_INT_MASK_REG, 0x00);
        }

        /// <summary>
        /// Read-modify-write that clears only the bits set in value and logs the result at warning
        /// level.
        /// </summary>
        public void ClearInterruptMask(uint value)
        {
            uint regValue = ReadMemoryLocation(BAR_INDEX_REGS, PCIE_INT_MASK_REG);

            // Example: a register holding 0x1F7 and a value of 0x10 give 0x1E7.
            regValue = regValue & ~value;

            TraceQueue.TraceOld(String.Format("regValue {0:x}", regValue), TracingLevel.Warn);
            WriteMemoryLocation(BAR_INDEX_REGS, PCIE_INT_MASK_REG, regValue);
        }

        public void EnableReceiverInterrupts()
        {
            uint regValue = ReadMemoryLocation(BAR_INDEX_REGS, PCIE_INT_MASK_REG);

            // 323 is 0x143, the OR of DVI_RX_1, DVI_RX_2, UVIO_TO_SBC_CH0 and UVIO_TO_SBC_CH1, the
            // same four bits DisableReceiverInterrupts clears; other bits are kept. There is no
            // handle check here.
            regValue |= 323;

            WriteMemoryLocation(BAR_INDEX_REGS, PCIE_INT_MASK_REG, regValue);
        }

        public void DisableReceiverInterrupts()
        {
            // Returns without touching hardware when no handle is open, so it can run after Close.
            if (Handle == IntPtr.Zero)
            {
                return;
            }

            uint regValue = ReadMemoryLocation(BAR_INDEX_REGS, PCIE_INT_MASK_REG);
            uint mask = 0;
            // 0xFFFFFFFF & ~0x01 is 0xFFFFFFFE; ANDing with it clears bit 0, and the three lines
            // after clear 0x02, 0x100 and 0x40.
            mask = unchecked(0xFFFFFFFF);
            mask = mask & ~DVI_RX_1_MASK;
            regValue &= mask;
            regValue = unchecked(regValue & ~(DVI_RX_2_MASK));
            regValue = unchecked(regValue & ~(UVIO_TO_SBC_CH1_DMA_IRQ_MASK));
            regValue = unchecked(regValue & ~(UVIO_TO_SBC_CH0_DMA_IRQ_MASK));

            WriteMemoryLocation(BAR_INDEX_REGS, PCIE_INT_MASK_REG, regValue);
        }

        public void EnableTransmitterInterrupts()
        {
            uint regValue = ReadMemoryLocation(BAR_INDEX_REGS, PCIE_INT_MASK_REG);
            // 164 is 0xA4, the OR of DVI_TX_1 (0x04), SBC_TO_UVIO_CH0 (0x20) and SBC_TO_UVIO_CH1
            // (0x80); other bits are kept.
            regValue |= 164;
            WriteMemoryLocation(BAR_INDEX_REGS, PCIE_INT_MASK_REG, regValue);
        }

        public void DisableTransmitterInterrupts()
        {
            // Like the other Disable methods, this skips the register access when there is no
            // handle.
            if (Handle == IntPtr.Zero)
            {
                return;
            }

            // Clears DVI_TX_1, DVI_TX_2 and both SBC_TO_UVIO DMA bits, leaving the receiver, BC
            // and NV12 bits as they were.
            uint regValue = ReadMemoryLocation(BAR_INDEX_REGS, PCIE_INT_MASK_REG);
            regValue = unchecked(regValue & ~(DVI_TX_1_MASK));
            regValue = unchecked(regValue & ~(DVI_TX_2_MASK));
            regValue =
                unchecked(regValue & ~(SBC_TO_UVIO_CH1_DMA_IRQ_MASK));
            regValue =
                unchecked(regValue & ~(SBC_TO_UVIO_CH0_DMA_IRQ_MASK));
            WriteMemoryLocation(BAR_INDEX_REGS, PCIE_INT_MASK_REG, regValue);
        }

        public void EnableBcRxInterrupt()
        {
            // Sets the BC_RX mask bit and keeps the other bits.
            uint regValue = ReadMemoryLocation(BAR_INDEX_REGS, PCIE_INT_MASK_REG);
            regValue |= BC_RX_MASK;            
            WriteMemoryLocation(BAR_INDEX_REGS, PCIE_INT_MASK_REG, regValue);
            // Writes 1 to the BC control/status register after setting the mask bit, which
            // replaces the whole register value.
            WriteMemoryLocation(BAR_INDEX_REGS, BC_CONTROL_STATUS_REG, 0x01);
        }

        public void DisableBcRxInterrupt()
        {
            if (Handle == IntPtr.Zero)
            {
                return;
            }

            // Clears the BC_RX mask bit, then writes 0 over the whole BC control/status register.
            uint regValue = ReadMemoryLocation(BAR_INDEX_REGS, PCIE_INT_MASK_REG);
            regValue = unchecked(regValue & ~(BC_RX_MASK));            
            WriteMemoryLocation(BAR_INDEX_REGS, PCIE_INT_MASK_REG, regValue);
            WriteMemoryLocation(BAR_INDEX_REGS, BC_CONTROL_STATUS_REG, 0x00);
        }

        public void EnableNV12Interrupts()
        {
            // Sets both NV12 bits (0x200 and 0x400) with one read-modify-write.
            uint regValue = ReadMemoryLocation(BAR_INDEX_REGS, PCIE_INT_MASK_REG);

            regValue = unchecked(regValue | (NV12_CH0_DMA_IRQ_MASK));
            regValue = unchecked(regValue | (NV12_CH1_DMA_IRQ_MASK));

            WriteMemoryLocation(BAR_INDEX_REGS, PCIE_INT_MASK_REG, regValue);
        }

        public void DisableNV12Interrupts()
        {
            if (Handle == IntPtr.Zero)
            {
                return;
            }

            // Clears both NV12 bits and keeps every other mask bit.
            uint regValue = ReadMemoryLocation(BAR_INDEX_REGS, PCIE_INT_MASK_REG);
            regValue = unchecked(regValue & ~(NV12_CH0_DMA_IRQ_MASK));
            regValue = unchecked(regValue & ~(NV12_CH1_DMA_IRQ_MASK));
            WriteMemoryLocation(BAR_INDEX_REGS, PCIE_INT_MASK_REG, regValue);
        }

        public int getBCSyncVal()
        {
            // Bit 1 of the BC control/status register, as 0 or 1; for example 0x06 gives (0x06 &
            // 2) >> 1 = 1.
            return (int)(ReadMemoryLocation(BAR_INDEX_REGS, BC_CONTROL_STATUS_REG) & 2) >> 1;
        }

        public bool isBCFrameSynced()
        {
            // Bit 2 of the same register: 0x06 gives (0x06 & 4) >> 2 = 1, so true; 0x02 gives
            // false.
            return (int)(ReadMemoryLocation(BAR_INDEX_REGS, BC_CONTROL_STATUS_REG) & 4) >> 2 == 1 ? true : false;
        }

        public uint ReadMemoryLocation(uint bar, ulong address)
        {
            // 32-bit read at an offset within the given BAR. The status of WDC_ReadAddr32 is
            // discarded, and the caller gets whatever dataRead holds, which starts at 0.
            uint dataRead = 0;
            wdc_lib_decl.WDC_ReadAddr32(this.wdcDevice.hDev, bar, address, ref dataRead);

            return dataRead;
        }

        public bool WriteMemoryLocation(uint bar, ulong address, uint value)
        {
            // A nonzero status is logged with the address and value and reported as false; the
            // callers in this class ignore the result.
            uint status = wdc_lib_decl.WDC_WriteAddr32(this.wdcDevice.hDev, bar, address, value);
            if (status != 0)
            {
                TraceQueue.TraceOld(this, TracingLevel.Error, "Failed to Write Memory Location {0} with the "
                    + "value {1}", address, value);
                return false;
            }
            return true;
        }

    }
}
