namespace FENVAVEL.Inputs.NetworkProjector
{
    /// <summary>
    /// action of the Control PDU (MS-RDPBCGR 2.2.1.15.1).
    /// </summary>
    public enum TsControlFlags : ushort
    {
        CTRLACTION_GRANTED_CONTROL = 0x0002,
        CTRLACTION_COOPERATE = 0x0004,
    }
}
