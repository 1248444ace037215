namespace FENVAVEL.Inputs.NetworkProjector
{
    /// <summary>
    /// orderType of the primary drawing orders (MS-RDPEGDI 2.2.2.2.1.1.2).
    /// </summary>
    public enum PrimaryDrawingOrder : byte
    {
        DstBlt = 0x00,
        PatBlt = 0x01,
        ScrBlt = 0x02,
        OpaqueRect = 0x0A,
        MemBlt = 0x0D,
        GlyphIndex = 0x1B,
    }
}
