using System;
using Calrevel.IO.PCIe;
using FENVAVEL.Logging;

namespace ValreTro.IO.PCIe
{
    /// <summary>
    /// Because system.IntPtr is immutable, we must create a wrapper to hold the information
    /// since we need to mutate the IntPtr OS Handle.
    /// </summary>
    public class DMAMemoryPoolInstance
    {
        /// <summary>Will be null at construction time then constructed in lock</summary>
        public DMAMemory Memory { get; set; }

        /// <summary>Boolean value specifying whether or not this memory location is in use</summary>
        public bool IsInUse { get; set; }

        /// <summary>
        /// Gets the synchronization root object for the memory object.
        /// </summary>
        public object SyncRoot { get; private set; }

        /// <summary>
        /// Each instance gets its own lock object. Memory stays null until it is created under that
        /// lock.
        /// </summary>
        public DMAMemoryPoolInstance()
        {
            SyncRoot = new Object();
        }
    }
}
