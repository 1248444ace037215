/*
 * Adapts a RabbitMQ EventingBasicConsumer so that each delivery raises Received with this wrapper
 * and a MessageData built around the client's delivery arguments.
 */
using RabbitMQ.Client.Events;
using Calrevel.Messaging.Rabbit.Consumer;
using Calrevel.Messaging.Rabbit.MessageData;

namespace Calrevel.Messaging.Rabbit.EventingConsumer
{
    public class EventingConsumer : BasicConsumer, IEventingConsumer
    {
        public event System.Action<IEventingConsumer, IMessageData> Received = (a, d) => { };

        public EventingConsumer(EventingBasicConsumer eventingBasicConsumer)
        {
            Consumer = eventingBasicConsumer;

            // Handlers receive this wrapper rather than the client sender, and Received starts
            // with an empty handler, so invoking it before anyone subscribes does not throw.
            eventingBasicConsumer.Received += (o, d) => Received.Invoke(this, new MessageData.MessageData(d));
        }
    }
}
