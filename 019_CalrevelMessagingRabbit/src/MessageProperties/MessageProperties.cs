/*
 * Wraps RabbitMQ basic properties and exposes the message id, correlation id and reply-to address.
 */
namespace Calrevel.Messaging.Rabbit.MessageProperties
{
    public class MessageProperties : IMessageProperties
    {
        /// <summary>
        /// Model.BasicPublish reads this back to hand the client its own properties object.
        /// </summary>
        public RabbitMQ.Client.IBasicProperties BasicProperties { get; private set; }

        public MessageProperties(RabbitMQ.Client.IBasicProperties basicProperties)
        {
            BasicProperties = basicProperties;
        }

        public string MessageId
        {
            // Getters and setters read and write straight through to the wrapped client object, so
            // values set here are the ones published.
            get { return BasicProperties.MessageId; }
            set { BasicProperties.MessageId = value; }
        }

        public string CorrelationId
        {
            get { return BasicProperties.CorrelationId; }
            set { BasicProperties.CorrelationId = value; }
        }

        public string ReplyTo
        {
            get { return BasicProperties.ReplyTo; }
            set { BasicProperties.ReplyTo = value; }
        }
    }
}
