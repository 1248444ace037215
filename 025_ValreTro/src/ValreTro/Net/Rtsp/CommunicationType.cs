namespace ValreTro.Net.Rtsp
{
    /// <summary>
    /// The delivery part of an RTSP Transport header ("unicast" or "multicast"). UDP is the name
    /// one caller uses for plain unicast delivery and has the value of Unicast.
    /// </summary>
    public enum CommunicationType
    {
        Unicast,
        Multicast,

        UDP = Unicast
    }
}
