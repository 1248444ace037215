namespace ValreTro.Net.Sdp
{
    /// <summary>
    /// The media of an SDP "m=" line ("video" or "audio").
    /// </summary>
    public enum MediaType
    {
        Video,
        Audio
    }
}
