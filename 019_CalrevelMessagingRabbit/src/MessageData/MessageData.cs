/*
 * Read-only view of one delivered message, exposing its body, its delivery tag for
 * acknowledgement, and its properties wrapped as MessageProperties.
 */
using RabbitMQMessage = RabbitMQ.Client;
using RabbitMQMessageProps = Calrevel.Messaging.Rabbit.MessageProperties;

namespace Calrevel.Messaging.Rabbit.MessageData
{
    public class MessageData : IMessageData
    {
        private readonly RabbitMQMessage.Events.BasicDeliverEventArgs _args;

        public IMessageProperties MessageProperties { get; private set; }

        public byte[] Body
        {
            get
            {
                // Returned as-is from the delivery arguments, so callers share the same array.
                return _args.Body;
            }
        }

        public ulong DeliveryTag
        {
            get { return _args.DeliveryTag; }
        }

        public MessageData(RabbitMQMessage.Events.BasicDeliverEventArgs args)
        {
            _args = args;

            // Wrapped once at construction, so every read of MessageProperties returns the same
            // wrapper over the delivery's properties.
            MessageProperties = new RabbitMQMessageProps.MessageProperties(_args.BasicProperties);
        }
    }
}
