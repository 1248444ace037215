namespace Calrevel.Quateza.ScreenProjector.Messaging.Messages
{
    /// <summary>
    /// A message that carries no more than its id and SourceId, such as ConnectionAliveRequest or
    /// VideoStreamRestarted, and the base of the messages that carry more.
    /// </summary>
    public class Message : IMessage
    {
        public Message(MessageIds id)
        {
            Id = id;
        }

        public MessageIds Id { get; private set; }

        public string SourceId { get; set; }

        public override string ToString()
        {
            return string.Format("{0} from/to '{1}'", Id, SourceId);
        }
    }
}
