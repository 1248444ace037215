namespace FENVAVEL.Inputs.NetworkProjector
{
    /// <summary>
    /// orderType of the secondary (cache) drawing orders (MS-RDPEGDI 2.2.2.2.1.2.1.1).
    /// </summary>
    public enum SecondaryDrawingOrder : byte
    {
        CacheBitmapUncompressed = 0x00,
        CacheColorTable = 0x01,
        CacheBitmapCompressed = 0x02,
        CacheGlyph = 0x03,
        CacheBitmapRev2 = 0x04,
        CacheBitmapCompressedRev2 = 0x05,
        CacheBrush = 0x07,
        CacheBitmapCompressedRev3 = 0x08,
    }
}
