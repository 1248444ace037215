namespace Calrevel.Common
{
    /// <summary>
    /// Sync polarities of an output timing (H then V), or tri-level sync for HD formats.
    /// </summary>
    public enum OutputSyncType
    {
        negHV,
        negHposV,
        posHV,
        posHnegV,
        TriLevel,
    }
}
