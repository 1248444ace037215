/*
 * Channel over a broker: it declares exchanges and queues, binds queues to exchanges by routing
 * key, publishes bodies with properties, and consumes into a consumer. Deliveries are acknowledged
 * by tag, and IsOpen and ModelShutdown report the channel's state.
 */
namespace Calrevel.Messaging.Rabbit
{
    using System;
    using System.Collections.Generic;

    public interface IModel
    {
        event Action<IModel, IShutdownArgs> ModelShutdown;

        bool IsOpen { get; }

        void ExchangeDeclare(string exchangeName, ExchangeType exchangeType);

        IMessageProperties CreateBasicProperties();

        /// <summary>
        /// The returned IQueue is the handle that QueueBind, QueueDelete and BasicConsume take.
        /// </summary>
        IQueue QueueDeclare();

        IQueue QueueDeclare(string queueName, bool durable, bool exclusive, bool autoDelete, IDictionary<string, object> arguments);

        void QueueBind(IQueue queue, string exchangeName, string routingKey);

        void QueueDelete(IQueue queue);

        void BasicPublish(string exchangeName, string routingKey, IMessageProperties basicProperties, byte[] body);

        void BasicConsume(IQueue queue, bool noAck, IConsumer consumer);

        void BasicAck(ulong deliveryTag, bool multiple);

        void BasicQos(uint prefetchSize, ushort prefetchCount, bool global);
    }
}
