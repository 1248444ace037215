namespace FENVAVEL.Inputs.NetworkProjector
{
    /// <summary>
    /// infoType of the Save Session Info PDU (MS-RDPBCGR 2.2.10.1.1).
    /// </summary>
    public enum InfoType : uint
    {
        INFOTYPE_LOGON_LONG = 0x00000001,
        INFOTYPE_LOGON_PLAINNOTIFY = 0x00000002,
        INFOTYPE_LOGON_EXTENDED_INFO = 0x00000003,
    }
}
