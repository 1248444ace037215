/*
 * Binds the generic exchange client to the Ixrinix exchange name, with its messages typed to
 * IIxrinixFanoutExchangeListeningMessage.
 */
using Calrevel.Messaging.Fanout;
using Calrevel.Messaging.Rabbit;

namespace Calrevel.Messaging.IxrinixExchange
{
    public class IxrinixExchangeClient : GenericExchangeClient<IIxrinixFanoutExchangeListeningMessage>
    {
        /// <summary>
        /// Passes every argument through unchanged and adds IxrinixExchange.Name as the exchange to
        /// use.
        /// </summary>
        public IxrinixExchangeClient(ConnectionInfo connectionInfo, 
            IModelFactory modelFactory, 
            IQueueingConsumerFactory queueingConsumerFactory,
            bool throwExceptionOnCommunicationError) 
            : base(IxrinixExchange.Name, connectionInfo, modelFactory, queueingConsumerFactory, throwExceptionOnCommunicationError)
        { }
    }
}
