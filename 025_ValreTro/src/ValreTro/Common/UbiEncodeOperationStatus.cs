namespace ValreTro.Common
{
    /// <summary>
    /// State of an encode operation reported by the encoder role. Part of the encoder names it
    /// VallaraEncodeOperationStatus; those callers name this type. AsTracingLevel logs a status
    /// whose name starts with "Error" as a warning.
    /// </summary>
    public enum UbiEncodeOperationStatus
    {
        NOT_RUNNING,
        Started,
        Stopped,
        Failed_Other,
    }
}
