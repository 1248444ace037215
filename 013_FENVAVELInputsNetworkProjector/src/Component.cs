namespace FENVAVEL.Inputs.NetworkProjector
{
    /// <summary>
    /// Component of the device redirection shared header (MS-RDPEFS 2.2.1.1).
    /// </summary>
    public enum Component : ushort
    {
        RDPDR_CTYP_CORE = 0x4472,
    }
}
