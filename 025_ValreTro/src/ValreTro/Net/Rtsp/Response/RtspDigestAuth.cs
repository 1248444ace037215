namespace ValreTro.Net.Rtsp.Response
{
    /// <summary>
    /// Digest login values read from a WWW-Authenticate header.
    /// </summary>
    public class RtspDigestAuth
    {
        public string Realm { get; set; }
        public string Nonce { get; set; }
        public bool Stale { get; set; }
    }
}
