using Calrevel.Messaging.Fanout;

namespace Calrevel.Messaging.WhiteBoardExchange
{
    /// <summary>
    /// A message that a WhiteBoardExchangeSender sends.
    /// </summary>
    public interface IWhiteBoardSendingMessage : ISendingFanoutMessage
    {
    }
}
