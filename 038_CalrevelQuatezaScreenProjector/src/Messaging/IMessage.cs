namespace Calrevel.Quateza.ScreenProjector.Messaging
{
    /// <summary>
    /// One admission protocol message. SourceId names the client it came from or goes to.
    /// </summary>
    public interface IMessage
    {
        MessageIds Id { get; }

        string SourceId { get; set; }
    }
}
