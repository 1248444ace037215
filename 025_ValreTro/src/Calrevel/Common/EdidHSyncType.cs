namespace Calrevel.Common
{
    /// <summary>
    /// Sync signal definition of an EDID detailed timing (bits 4-3 of its flags byte).
    /// </summary>
    public enum EdidHSyncType
    {
        AnalogComposite,
        BipolarAnalogComposite,
        DigitalComposite,
        DigitalSeperate,
    }
}
