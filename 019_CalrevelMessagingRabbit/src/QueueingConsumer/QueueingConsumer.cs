using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using Calrevel.Messaging.Rabbit.Consumer;
using Calrevel.Messaging.Rabbit.MessageData;

namespace Calrevel.Messaging.Rabbit.QueueingConsumer
{
    /// <summary>
    /// Wraps a RabbitMQ QueueingBasicConsumer, which buffers deliveries in an in-memory queue, and
    /// lets callers take them one at a time with a timeout.
    /// </summary>
    public class QueueingConsumer : BasicConsumer, IQueueingConsumer
    {
        private readonly QueueingBasicConsumer _queueingBasicConsumer;

        public QueueingConsumer(QueueingBasicConsumer queueingBasicConsumer)
        {
            Consumer = queueingBasicConsumer;
            _queueingBasicConsumer = queueingBasicConsumer;
        }

        public bool Dequeue(int msToWait, out IMessageData messageData)
        {
            messageData = null;
            BasicDeliverEventArgs basicDeliverEventArgs;
            // Waits up to msToWait milliseconds; on timeout it returns false and messageData stays
            // null, so with 500 the call gives up after about half a second with no delivery.
            if (!_queueingBasicConsumer.Queue.Dequeue(msToWait, out basicDeliverEventArgs))
            {
                return false;
            }

            // Each dequeued delivery is wrapped in a new MessageData carrying its body, tag and
            // properties.
            messageData = new MessageData.MessageData(basicDeliverEventArgs);

            return true;
        }
    }
}
