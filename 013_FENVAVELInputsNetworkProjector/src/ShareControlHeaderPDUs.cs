namespace FENVAVEL.Inputs.NetworkProjector
{
    /// <summary>
    /// pduType of the share control header, protocol version 1 in the high bits (MS-RDPBCGR 2.2.8.1.1.1.1).
    /// </summary>
    public enum ShareControlHeaderPDUs : ushort
    {
        PDUTYPE_DEMANDACTIVEPDU = 0x0011,
        PDUTYPE_DEACTIVATEALLPDU = 0x0016,
        PDUTYPE_DATAPDU = 0x0017,
    }
}
