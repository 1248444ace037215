namespace FENVAVEL.Inputs.NetworkProjector
{
    /// <summary>
    /// pduType2 of the share data header (MS-RDPBCGR 2.2.8.1.1.1.2).
    /// </summary>
    public enum ShareDataHeaderPDUType2 : byte
    {
        PDUTYPE2_CONTROL = 0x14,
        PDUTYPE2_SYNCHRONIZE = 0x1F,
        PDUTYPE2_PLAY_SOUND = 0x22,
        PDUTYPE2_SHUTDOWN_DENIED = 0x25,
        PDUTYPE2_SAVE_SESSION_INFO = 0x26,
        PDUTYPE2_FONTMAP = 0x28,
        PDUTYPE2_SET_ERROR_INFO_PDU = 0x2F,
    }
}
