namespace Calrevel.IO.PCIe
{
    using System;
    using System.Runtime.InteropServices;
    using Jungo.alteraboard_lib;

    /// <summary>
    /// A buffer the board reads and writes by DMA. Stand-in for the WinDriver contiguous DMA buffer
    /// (there is no driver here): the memory is a Marshal.AllocHGlobal block, its address stands
    /// for the physical address, and the CPU/IO syncs have nothing to flush.
    /// </summary>
    public class DMAMemory : IDisposable
    {
        /// <summary>
        /// The board the buffer is for; this stand-in allocates host memory without it.
        /// </summary>
        public DMAMemory(ALTERABOARD_Device device)
        {
        }

        /// <summary>Size of the locked buffer in bytes; 0 until LockMemory succeeds.</summary>
        public uint NumberOfBytes { get; private set; }

        /// <summary>Host address of the buffer; IntPtr.Zero until LockMemory succeeds.</summary>
        public IntPtr DataBuffer { get; private set; }

        /// <summary>Address the board is given for the buffer.</summary>
        public ulong PhysicalAddress { get; private set; }

        /// <summary>
        /// Allocates a buffer of numberOfBytes; false if the allocation fails.
        /// </summary>
        public bool LockMemory(uint numberOfBytes)
        {
            try
            {
                DataBuffer = Marshal.AllocHGlobal((IntPtr)numberOfBytes);
            }
            catch (OutOfMemoryException)
            {
                return false;
            }

            NumberOfBytes = numberOfBytes;
            PhysicalAddress = (ulong)DataBuffer.ToInt64();
            return true;
        }

        /// <summary>Hands the buffer to the CPU before it touches the data.</summary>
        public void SyncCpu()
        {
        }

        /// <summary>Hands the buffer back to the device after the CPU is done.</summary>
        public void SyncIo()
        {
        }

        public void Dispose()
        {
            if (DataBuffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(DataBuffer);
                DataBuffer = IntPtr.Zero;
                NumberOfBytes = 0;
                PhysicalAddress = 0;
            }
        }
    }
}
