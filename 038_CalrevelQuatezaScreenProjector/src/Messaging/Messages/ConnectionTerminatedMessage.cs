namespace Calrevel.Quateza.ScreenProjector.Messaging.Messages
{
    /// <summary>
    /// Either side ends the presentation.
    /// </summary>
    public class ConnectionTerminatedMessage : Message
    {
        public ConnectionTerminatedMessage() : base(MessageIds.ConnectionTerminated)
        {
        }
    }
}
