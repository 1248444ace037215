namespace Calrevel.Quateza.DesignData
{
    /// <summary>
    /// Design-time stand-in for MeetingRequestResponse, with the answers the sample members give.
    /// </summary>
    public enum MeetingRequestResponseMock
    {
        NotResponded,
        Accepted,
        Rejected
    }
}
