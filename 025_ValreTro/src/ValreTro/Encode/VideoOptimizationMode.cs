namespace ValreTro.Encode
{
    /// <summary>
    /// What the video encoder optimises for (RtpEncodingSettings.OptimizationMode). No caller names
    /// a member.
    /// </summary>
    public enum VideoOptimizationMode
    {
    }
}
