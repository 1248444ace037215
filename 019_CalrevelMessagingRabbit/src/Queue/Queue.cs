/*
 * Holds a queue declare result; Name relies on the client converting QueueDeclareOk to its queue
 * name.
 */
using RabbitMQ.Client;

namespace Calrevel.Messaging.Rabbit.Queue
{
    public class Queue : IQueue
    {
        public QueueDeclareOk QueueDeclareOk { get; private set; }

        public string Name
        {
            get
            {
                return QueueDeclareOk; 
            }
        }

        public Queue(QueueDeclareOk queueDeclareOk)
        {
            QueueDeclareOk = queueDeclareOk;
        }
    }
}
