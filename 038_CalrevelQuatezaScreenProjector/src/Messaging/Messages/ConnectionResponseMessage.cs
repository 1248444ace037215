namespace Calrevel.Quateza.ScreenProjector.Messaging.Messages
{
    /// <summary>
    /// The answer to a connection request; StreamPort is the video port when Accepted (audio goes
    /// to the port after it).
    /// </summary>
    public class ConnectionResponseMessage : Message
    {
        public ConnectionResponseMessage() : base(MessageIds.ConnectionResponse)
        {
        }

        public MessageStatus Status { get; set; }

        public int StreamPort { get; set; }

        /// <summary>
        /// The server's name.
        /// </summary>
        public string Name { get; set; }

        public Protocol Protocol { get; set; }

        public int BitRate { get; set; }
    }
}
