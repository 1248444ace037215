namespace ValreTro.Encode
{
    /// <summary>
    /// One encoded video frame and its RTP timestamp; encodedVideoData is null when nothing was
    /// encoded.
    /// </summary>
    public class EncodeData2Result
    {
        public byte[] encodedVideoData;
        public uint timestamp;
    }
}
