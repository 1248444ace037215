using Calrevel.Messaging.Fanout;

namespace Calrevel.Messaging.DiagnosticExchange
{
    /// <summary>
    /// A message that a DiagnosticExchangeClient listens for.
    /// </summary>
    public interface IDiagnosticListeningMessage : IListeningFanoutMessage
    {
    }
}
