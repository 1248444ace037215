/*
 * Wraps a RabbitMQ channel behind the library's IModel interface, forwarding declarations,
 * publishing, binding, consuming, QoS and acknowledgements to the client channel. Arguments given
 * as library interfaces (queues, properties, consumers) are unwrapped back to the client objects
 * by private helpers, which throw a plain Exception when handed any implementation other than this
 * library's own classes. Channel shutdown from the client is re-raised as ModelShutdown with the
 * arguments wrapped in ShutdownArgs.
 */
using System;
using System.Collections.Generic;
using RabbitMQ.Client;
using Calrevel.Messaging.Rabbit.Consumer;
using Calrevel.Messaging.Rabbit.MessageProperties;
using Calrevel.Messaging.Rabbit.Queue;
using Calrevel.Messaging.Rabbit.ShutdownArgs;

namespace Calrevel.Messaging.Rabbit.Model
{
    public class Model : IModel
    {
        public RabbitMQ.Client.IModel ActualModel { get; private set; }

        public event System.Action<IModel, IShutdownArgs> ModelShutdown = (a, d) => { };

        public Model(RabbitMQ.Client.IModel actualModel)
        {
            ActualModel = actualModel;
            // Subscribed in the constructor so shutdowns are forwarded for the whole life of the
            // wrapper; the empty default handler keeps the invoke from throwing with no
            // subscribers.
            ActualModel.ModelShutdown += (o, e) => ModelShutdown.Invoke(this, new ShutdownArgs.ShutdownArgs(e));
        }

        public override string ToString()
        {
            return ActualModel.ToString();
        }

        public void ExchangeDeclare(string exchangeName, ExchangeType exchangeType)
        {
            // The enum member name is lowercased to form the exchange type string, so a member
            // named Topic is sent as "topic".
            ActualModel.ExchangeDeclare(exchangeName, exchangeType.ToString().ToLower());
        }

        public IQueue QueueDeclare()
        {
            // Declares a queue with the client's default arguments and keeps the declare result
            // inside the returned Queue.
            return new Queue.Queue(ActualModel.QueueDeclare());
        }

        public IQueue QueueDeclare(string queueName,
            bool durable,
            bool exclusive,
            bool autoDelete,
            IDictionary<string, object> arguments)
        {
            // The declare result wrapped in Queue is what the other methods unwrap later, so
            // queues passed to them must come from these declare calls.
            return new Queue.Queue(ActualModel.QueueDeclare(queueName, durable, exclusive, autoDelete, arguments));
        }

        public IMessageProperties CreateBasicProperties()
        {
            return new MessageProperties.MessageProperties(ActualModel.CreateBasicProperties());
        }

        public void BasicPublish(
            string exchangeName,
            string routingKey,
            IMessageProperties basicProperties,
            byte[] body)
        {
            // The properties must come from CreateBasicProperties or another MessageProperties
            // instance, since only that class can be unwrapped here.
            ActualModel.BasicPublish(
                exchangeName,
                routingKey,
                GetBasicProperties(basicProperties),
                body);
        }

        public void QueueBind(IQueue queue, string exchangeName, string routingKey)
        {
            ActualModel.QueueBind(GetQueue(queue), exchangeName, routingKey);
        }

        public void BasicConsume(IQueue queue, bool noAck, IConsumer consumer)
        {
            // The consumer must derive from BasicConsumer, such as those made by the eventing or
            // queueing consumer factories.
            ActualModel.BasicConsume(GetQueue(queue), noAck, GetBasicConsumer(consumer));
        }

        public void QueueDelete(IQueue queue)
        {
            ActualModel.QueueDelete(GetQueue(queue));
        }

        public bool IsOpen
        {
            get
            {
                return ActualModel.IsOpen;
            }
        }

        public void BasicQos(uint prefetchSize, ushort prefetchCount, bool global)
        {
            ActualModel.BasicQos(prefetchSize, prefetchCount, global);
        }

        /// <summary>
        /// Delivery tags come from MessageData.DeliveryTag; with multiple set, every outstanding
        /// delivery up to that tag is acknowledged.
        /// </summary>
        public void BasicAck(ulong deliveryTag, bool multiple)
        {
            ActualModel.BasicAck(deliveryTag, multiple);
        }

        private static IBasicProperties GetBasicProperties(IMessageProperties basicProperties)
        {
            var rabbitProperties = basicProperties as MessageProperties.MessageProperties;

            if (rabbitProperties == null)
            {
                throw new Exception("Wrong type of Message Properties passed in");
            }

            return rabbitProperties.BasicProperties;
        }

        /// <summary>
        /// The QueueDeclareOk is passed where the client expects a queue name, relying on its
        /// conversion to that name.
        /// </summary>
        private static QueueDeclareOk GetQueue(IQueue queue)
        {
            var rabbitQueue = queue as Queue.Queue;

            if (rabbitQueue == null)
            {
                throw new Exception("Wrong type of queue passed in");
            }

            return rabbitQueue.QueueDeclareOk;
        }

        private static RabbitMQ.Client.IBasicConsumer GetBasicConsumer(IConsumer consumer)
        {
            var rabbitConsumer = consumer as BasicConsumer;

            if (rabbitConsumer == null)
            {
                throw new Exception("Wrong type of consumer passed in");
            }

            return rabbitConsumer.Consumer;
        }
    }
}
