using System;

namespace ValreTro.IO.PCIe
{
    /// <summary>
    /// A class in which to hold information relating to a specific packet send/receive instance.
    /// </summary>
    /// <remarks>
    /// This class is to act as an identifier so a UbiPacketTask knows where in the DMAMemoryPoolInstance
    /// object the data payload for it's packet can be found.  This class will also provide
    /// synchronization locking mechanisms so the UbiPacketTask will know when the hardware
    /// is able to virtualize the packet for it.
    /// </remarks>
    public class UbiPacketInfo
    {
        /// <summary>
        /// Gets or sets the synchronization root object for the memory object.
        /// </summary>
        public object SyncRoot { get; private set; }

        /// <summary>
        /// Gets or sets the starting address within the <see cref="Calrevel.IO.PCIe.DMAMemory"/> where
        /// the data payload exists for this packet instance.
        /// </summary>
        public ulong MemoryStartAddress { get; set; }

        /// <summary>
        /// Gets or sets the packet access request flag offset.
        /// </summary>
        /// <remarks>
        /// This value cannot be a ulong or a UIntPtr since we will be posting writes to ushort
        /// locations within the packet space.  This flag must an even base address into the <see cref="Calrevel.IO.PCIe.DMAMemory"/>
        /// </remarks>
        public int PacketAccessRequestFlagOffset { get; set; }

        /// <summary>
        /// Gets the packet access granted flag offset.
        /// </summary>
        /// <remarks>
        /// This flag offset is hardcoded as the packet access request size is two bytes.
        /// </remarks>
        public int PacketAccessGrantedFlagOffset
        {
            get
            {
                return PacketAccessRequestFlagOffset + sizeof(UInt16);
            }
        } 

        /// <summary>
        /// Initializes a new instance of the <see cref="UbiPacketInfo"/> class.
        /// </summary>
        public UbiPacketInfo()
        {
            // Each packet gets its own lock object. The offsets start at 0 until assigned.
            SyncRoot = new Object();
        }
    }
}
