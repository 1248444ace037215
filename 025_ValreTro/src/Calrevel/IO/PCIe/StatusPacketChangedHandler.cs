namespace Calrevel.IO.PCIe
{
    using Calrevel.IO.Packets.Ubi;

    /// <summary>
    /// Raised with the newly read status packet when it differs from the previous poll.
    /// </summary>
    public delegate void StatusPacketChangedHandler(object sender, UbiStatusPacket statusPacket);
}
