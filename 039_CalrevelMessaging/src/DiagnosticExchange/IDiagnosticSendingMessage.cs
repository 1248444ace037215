using Calrevel.Messaging.Fanout;

namespace Calrevel.Messaging.DiagnosticExchange
{
    /// <summary>
    /// A message that a DiagnosticExchangeSender sends.
    /// </summary>
    public interface IDiagnosticSendingMessage : ISendingFanoutMessage
    {
    }
}
