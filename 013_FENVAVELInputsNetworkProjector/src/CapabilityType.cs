namespace FENVAVEL.Inputs.NetworkProjector
{
    /// <summary>
    /// CapabilityType of the device redirection capability sets (MS-RDPEFS 2.2.1.2.1).
    /// </summary>
    public enum CapabilityType : ushort
    {
        CAP_GENERAL_TYPE = 0x0001,
        CAP_PRINTER_TYPE = 0x0002,
        CAP_PORT_TYPE = 0x0003,
        CAP_DRIVE_TYPE = 0x0004,
        CAP_SMARTCARD_TYPE = 0x0005,
    }
}
