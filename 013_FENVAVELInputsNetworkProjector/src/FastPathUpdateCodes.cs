namespace FENVAVEL.Inputs.NetworkProjector
{
    /// <summary>
    /// updateCode of a fast-path output update (MS-RDPBCGR 2.2.9.1.2.1).
    /// </summary>
    public enum FastPathUpdateCodes : byte
    {
        FASTPATH_UPDATETYPE_ORDERS = 0x0,
        FASTPATH_UPDATETYPE_BITMAP = 0x1,
        FASTPATH_UPDATETYPE_PALETTE = 0x2,
        FASTPATH_UPDATETYPE_SYNCHRONIZE = 0x3,
        FASTPATH_UPDATETYPE_PTR_NULL = 0x5,
        FASTPATH_UPDATETYPE_PTR_DEFAULT = 0x6,
        FASTPATH_UPDATETYPE_PTR_CACHED = 0xA,
        FASTPATH_UPDATETYPE_PTR_NEW = 0xB,
    }
}
