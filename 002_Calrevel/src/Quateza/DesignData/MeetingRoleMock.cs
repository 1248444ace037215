namespace Calrevel.Quateza.DesignData
{
    /// <summary>
    /// Design-time stand-in for MeetingRole, with the roles the sample members take.
    /// </summary>
    public enum MeetingRoleMock
    {
        Host,
        Presenter,
        Audience
    }
}
