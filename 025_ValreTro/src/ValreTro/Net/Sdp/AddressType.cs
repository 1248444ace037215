namespace ValreTro.Net.Sdp
{
    /// <summary>
    /// The address type of an SDP "o=" or "c=" line ("IP4" or "IP6").
    /// </summary>
    public enum AddressType
    {
        IPv4,
        IPv6
    }
}
