namespace ValreTro.Common
{
    /// <summary>
    /// Kind of a Source (Source.Type).
    /// </summary>
    public enum SourceType
    {
        RtspStream,
        UbiVideo,
    }
}
