namespace Calrevel.Quateza.ScreenProjector.Messaging.Messages
{
    /// <summary>
    /// A client asks to present.
    /// </summary>
    public class ConnectionRequestMessage : Message
    {
        public ConnectionRequestMessage() : base(MessageIds.ConnectionRequest)
        {
        }

        public string EncryptedPassword { get; set; }

        /// <summary>
        /// The client's messaging version, compared with MessagingVersions.
        /// </summary>
        public string Version { get; set; }

        public MediaSource Source { get; set; }

        public string Name { get; set; }

        public bool IncludesAudio { get; set; }
    }
}
