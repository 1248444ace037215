namespace Calrevel.IO.PCIe
{
    using Calrevel.IO.Packets;

    /// <summary>
    /// Packet access to a PCIe board, as FlashVersionMap.QuerySystem reads it.
    /// </summary>
    public interface IPCIExpressInterface
    {
        bool GetPacket(Packet pkt, int frameID, int port, PacketType type);
    }
}
