namespace FENVAVEL.Inputs.Airplay
{
    /// <summary>
    /// Resolution the receiver is started with; passed once to IServer.Start.
    /// </summary>
    public enum Resolution
    {
        HD_1080P,
        HD_720P
        
    }
}
