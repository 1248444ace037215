namespace Calrevel.Quateza.ScreenProjector.Messaging.Messages
{
    /// <summary>
    /// The answer to a client's ConnectionAliveRequest.
    /// </summary>
    public class ConnectionAliveMessage : Message
    {
        public ConnectionAliveMessage() : base(MessageIds.ConnectionAlive)
        {
        }
    }
}
