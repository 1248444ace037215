/*
 * Binds the generic exchange sender to the same exchange name the client uses, with its messages
 * typed to IIxrinixFanoutExchangeSendingMessage.
 */
using Calrevel.Messaging.Fanout;
using Calrevel.Messaging.Rabbit;

namespace Calrevel.Messaging.IxrinixExchange
{
    public class IxrinixExchangeSender : GenericExchangeSender<IIxrinixFanoutExchangeSendingMessage>
    {
        /// <summary>
        /// Unlike the client, it takes no queueing consumer factory.
        /// </summary>
        public IxrinixExchangeSender(ConnectionInfo connectionInfo, IModelFactory modelFactory, bool throwExceptionOnCommunicationError)
            : base(IxrinixExchange.Name, connectionInfo, modelFactory, throwExceptionOnCommunicationError)
        { }
    }
}
