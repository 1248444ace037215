/*
 * Ties the whiteboard client and sender to one shared exchange name. Both constructors forward
 * their connection settings, factories and error flag unchanged to generic base classes, passing
 * WhiteBoardExchange.Name as the exchange. The client is typed to listening messages and the
 * sender to sending messages.
 */
using Calrevel.Messaging.Fanout;
using Calrevel.Messaging.Rabbit;
using Calrevel.Messaging.WhiteBoardExchange.WhiteBoardMessage;

namespace Calrevel.Messaging.WhiteBoardExchange
{
    internal static class WhiteBoardExchange
    {
        /// <summary>
        /// Kept internal so only this assembly's client and sender use the name, and changing it
        /// moves both together.
        /// </summary>
        public static string Name => "whiteBoardFanoutExchange";
    }

    public class WhiteBoardExchangeClient : GenericExchangeClient<IWhiteBoardListeningMessage>
    {
        public WhiteBoardExchangeClient(ConnectionInfo connectionInfo, IModelFactory modelFactory, IQueueingConsumerFactory queueingConsumerFactory, bool throwExceptionOnCommunicationError)
            : base(WhiteBoardExchange.Name, connectionInfo, modelFactory, queueingConsumerFactory, throwExceptionOnCommunicationError)
        {
        }
    }

    public class WhiteBoardExchangeSender : GenericExchangeSender<IWhiteBoardSendingMessage>
    {
        public WhiteBoardExchangeSender(ConnectionInfo connectionInfo, IModelFactory modelFactory, bool throwExceptionOnCommunicationError)
            : base(WhiteBoardExchange.Name, connectionInfo, modelFactory, throwExceptionOnCommunicationError)
        {
        }
    }
}
