namespace Calrevel.Common
{
    /// <summary>
    /// File layout EdidData loads and saves: raw bytes, or the Phoenix EDID Designer hex dump
    /// (".dat").
    /// </summary>
    public enum EdidFileFormat
    {
        Binary,
        PhoenixEditor,
    }
}
