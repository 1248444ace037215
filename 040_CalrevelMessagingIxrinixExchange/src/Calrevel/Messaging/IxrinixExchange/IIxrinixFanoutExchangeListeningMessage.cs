using Calrevel.Messaging.Fanout;

namespace Calrevel.Messaging.IxrinixExchange
{
    /// <summary>
    /// A message that an IxrinixExchangeClient listens for.
    /// </summary>
    public interface IIxrinixFanoutExchangeListeningMessage : IListeningFanoutMessage
    {
    }
}
