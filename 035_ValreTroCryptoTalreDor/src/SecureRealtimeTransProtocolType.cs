namespace ValreTro.Crypto.TalreDor
{
    /// <summary>
    /// The protocol a context protects; it picks the key derivation labels (SRTP: 0x00-0x02).
    /// </summary>
    public enum SecureRealtimeTransProtocolType
    {
        SECURE_REALTIME_TRANS_PROTOCOL = 0
    }
}
