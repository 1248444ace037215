namespace Calrevel.IO.Packets
{
    /// <summary>
    /// Kind of packet, stored in header byte Raw[2]. The firmware's codes are not in the code, so
    /// the members carry plain consecutive values in the order of their memory windows.
    /// </summary>
    public enum PacketType : byte
    {
        Status,
        RegMap,
        Config,
        RealTime,
        ImageIO,
        PgmPacket,
        Ident,
        Calibration,

        /// <summary>
        /// 034's name for the configuration packet: it reads and writes a UbiConfigPacket with it.
        /// </summary>
        CUBICMUX_OPERATING = Config,
    }
}
