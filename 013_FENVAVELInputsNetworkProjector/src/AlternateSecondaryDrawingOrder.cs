namespace FENVAVEL.Inputs.NetworkProjector
{
    /// <summary>
    /// orderType of the alternate secondary drawing orders (MS-RDPEGDI 2.2.2.2.1.3.1.1).
    /// </summary>
    public enum AlternateSecondaryDrawingOrder : byte
    {
        SwitchSurface = 0x00,
        OffScreenBitmap = 0x01,
    }
}
