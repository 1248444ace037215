namespace ValreTro.Common
{
    /// <summary>
    /// Health of a source as last reported. Healthy is the value a new source starts with.
    /// </summary>
    public enum SourceStatus
    {
        Healthy,
    }
}
