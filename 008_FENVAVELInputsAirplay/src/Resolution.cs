namespace FENVAVEL.Inputs.Airplay
{
    /// <summary>
    /// Resolution the receiver is started with; passed once to IServer.Start.
    /// </summary>
    public enum Resolution
    {
        HD_1080P,
        HD_720P,

        /// <summary>
        /// Leaves the size to the receiver. M360Server casts this enum by number and always
        /// configures the SDK for 1080p, so it is the 1080p value.
        /// </summary>
        Automatic = HD_1080P
    }
}
