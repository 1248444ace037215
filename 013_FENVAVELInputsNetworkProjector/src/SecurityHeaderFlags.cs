namespace FENVAVEL.Inputs.NetworkProjector
{
    /// <summary>
    /// Flags of the basic security header (MS-RDPBCGR 2.2.8.1.1.2.1).
    /// </summary>
    public enum SecurityHeaderFlags : ushort
    {
        SEC_ENCRYPT = 0x0008,
        SEC_LICENSE_PKT = 0x0080,
        SEC_LICENSE_ENCRYPT_SC = 0x0200,
        SEC_SECURE_CHECKSUM = 0x0800,
    }
}
