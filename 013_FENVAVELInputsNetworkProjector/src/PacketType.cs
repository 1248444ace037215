namespace FENVAVEL.Inputs.NetworkProjector
{
    /// <summary>
    /// PacketId of the device redirection channel's core packets (MS-RDPEFS 2.2.1.1).
    /// </summary>
    public enum PacketType : ushort
    {
        PAKID_CORE_SERVER_ANNOUNCE = 0x496E,
        PAKID_CORE_CLIENTID_CONFIRM = 0x4343,
        PAKID_CORE_CLIENT_NAME = 0x434E,
        PAKID_CORE_DEVICELIST_ANNOUNCE = 0x4441,
        PAKID_CORE_SERVER_CAPABILITY = 0x5350,
        PAKID_CORE_CLIENT_CAPABILITY = 0x4350,
    }
}
