namespace Calrevel.Quateza.ScreenProjector.Messaging
{
    /// <summary>
    /// The answer a connection response gives a client.
    /// </summary>
    public enum MessageStatus
    {
        Accepted,
        IncorrectPassword,
        IncompatibleVersion,
        ServerBusy
    }
}
