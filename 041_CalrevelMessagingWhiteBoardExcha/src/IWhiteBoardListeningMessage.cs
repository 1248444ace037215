using Calrevel.Messaging.Fanout;

namespace Calrevel.Messaging.WhiteBoardExchange
{
    /// <summary>
    /// A message that a WhiteBoardExchangeClient listens for.
    /// </summary>
    public interface IWhiteBoardListeningMessage : IListeningFanoutMessage
    {
    }
}
