namespace FENVAVEL.Inputs.NetworkProjector
{
    /// <summary>
    /// compression field of a fast-path output update header (MS-RDPBCGR 2.2.9.1.2.1).
    /// </summary>
    public enum Compression : byte
    {
        FASTPATH_OUTPUT_COMPRESSION_USED = 0x2,
    }
}
