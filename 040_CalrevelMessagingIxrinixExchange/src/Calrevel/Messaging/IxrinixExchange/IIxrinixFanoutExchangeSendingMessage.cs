using Calrevel.Messaging.Fanout;

namespace Calrevel.Messaging.IxrinixExchange
{
    /// <summary>
    /// A message that an IxrinixExchangeSender sends.
    /// </summary>
    public interface IIxrinixFanoutExchangeSendingMessage : ISendingFanoutMessage
    {
    }
}
