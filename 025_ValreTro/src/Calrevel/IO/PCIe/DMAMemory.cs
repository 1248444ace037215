namespace Calrevel.IO.PCIe
{
    using System;
    using Jungo.alteraboard_lib;
    using Jungo.wdapi_dotnet;

    /// <summary>
    /// A buffer the board reads and writes by DMA: a physically contiguous buffer that the board
    /// driver allocates and locks for the device, given to the board by its physical address.
    /// </summary>
    public class DMAMemory : IDisposable
    {
        private readonly ALTERABOARD_Device device;

        /// <summary>The driver's WD_DMA of the locked buffer; IntPtr.Zero while none is locked.</summary>
        private IntPtr pDma = IntPtr.Zero;

        /// <summary>
        /// The board the buffer is for; the buffer is locked on its handle.
        /// </summary>
        public DMAMemory(ALTERABOARD_Device device)
        {
            this.device = device;
        }

        /// <summary>Size of the locked buffer in bytes; 0 until LockMemory succeeds.</summary>
        public uint NumberOfBytes { get; private set; }

        /// <summary>Host address of the buffer; IntPtr.Zero until LockMemory succeeds.</summary>
        public IntPtr DataBuffer { get; private set; }

        /// <summary>Address the board is given for the buffer.</summary>
        public ulong PhysicalAddress { get; private set; }

        /// <summary>
        /// Has the driver allocate and lock a contiguous buffer of numberOfBytes that the board both
        /// reads and writes; false if the driver refuses (with no board there is no handle to lock it on).
        /// </summary>
        public bool LockMemory(uint numberOfBytes)
        {
            IntPtr buffer = IntPtr.Zero;
            IntPtr dma = IntPtr.Zero;
            IntPtr handle = device != null ? device.Handle : IntPtr.Zero;
            uint status = wdc_lib_decl.WDC_DMAContigBufLock(handle, ref buffer, (uint)WD_DMA_OPTIONS.DMA_TO_FROM_DEVICE, numberOfBytes, ref dma);
            if (status != (uint)WD_ERROR_CODES.WD_STATUS_SUCCESS)
            {
                return false;
            }

            WD_DMA wdDma = (WD_DMA)new MarshalWdDma().MarshalNativeToManaged(dma);
            pDma = dma;
            DataBuffer = buffer;
            NumberOfBytes = numberOfBytes;
            PhysicalAddress = wdDma.Page[0].pPhysicalAddr;
            return true;
        }

        /// <summary>Flushes the CPU caches to the buffer before the board's transfer.</summary>
        public void SyncCpu()
        {
            wdc_lib_decl.WDC_DMASyncCpu(pDma);
        }

        /// <summary>Flushes the I/O caches after the board's transfer, so the CPU sees what the board wrote.</summary>
        public void SyncIo()
        {
            wdc_lib_decl.WDC_DMASyncIo(pDma);
        }

        /// <summary>Unlocks the buffer and gives it back to the driver.</summary>
        public void Dispose()
        {
            if (pDma != IntPtr.Zero)
            {
                wdc_lib_decl.WDC_DMABufUnlock(pDma);
                pDma = IntPtr.Zero;
                DataBuffer = IntPtr.Zero;
                NumberOfBytes = 0;
                PhysicalAddress = 0;
            }
        }
    }
}
