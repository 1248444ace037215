/*
 * Ties the generic fanout listener and sender to one fixed exchange name, so that diagnostic
 * senders and listeners meet on the same fanout exchange.
 */
using Calrevel.Messaging.Rabbit;

namespace Calrevel.Messaging.DiagnosticExchange
{
    class DiagnosticExchange
    {
        /// <summary>
        /// Both constructors below pass this name, and a listener only receives from a sender whose
        /// exchange name matches.
        /// </summary>
        public static string Name { get { return "diagnosticFanoutExchange";} }
    }

    public class DiagnosticExchangeClient : Fanout.GenericExchangeClient<IDiagnosticListeningMessage>
    {
        /// <summary>
        /// Only narrows the message type; connection handling and retries come from the generic
        /// base.
        /// </summary>
        public DiagnosticExchangeClient(ConnectionInfo connectionInfo, IModelFactory modelFactory, IQueueingConsumerFactory queueingConsumerFactory, bool throwExceptionOnCommunicationError) :
            base(DiagnosticExchange.Name, connectionInfo, modelFactory, queueingConsumerFactory, throwExceptionOnCommunicationError)
        {
        }
    }

    public class DiagnosticExchangeSender : Fanout.GenericExchangeSender<IDiagnosticSendingMessage>
    {
        public DiagnosticExchangeSender(ConnectionInfo connectionInfo, IModelFactory modelFactory, bool throwExceptionOnCommunicationError) :
            base(DiagnosticExchange.Name, connectionInfo, modelFactory, throwExceptionOnCommunicationError)
        {
            
        }
    }
}
