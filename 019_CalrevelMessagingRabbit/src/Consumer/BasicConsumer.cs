/*
 * Base for consumer wrappers; Model.BasicConsume unwraps the RabbitMQ client consumer stored in
 * Consumer.
 */
namespace Calrevel.Messaging.Rabbit.Consumer
{
    public abstract class BasicConsumer : IConsumer
    {
        public RabbitMQ.Client.IBasicConsumer Consumer { get; protected set; }
    }
}
