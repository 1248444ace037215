/*
 * Builds a QueueingConsumer bound to the RabbitMQ channel inside a Model wrapper, rejecting any
 * other IModel type because only Model exposes that channel.
 */
using System;
using RabbitMQ.Client;
using Calrevel.Messaging.Rabbit.Model;

namespace Calrevel.Messaging.Rabbit.QueueingConsumerFactory
{
    public class QueueingConsumerFactory : IQueueingConsumerFactory
    {
        public IQueueingConsumer Make(IModel model)
        {
            var rabbitModel = model as Model.Model;

            if (rabbitModel == null)
            {
                throw new Exception("Wrong type of Model given");
            }

            var queueingBasicConsumer = new QueueingBasicConsumer(rabbitModel.ActualModel);

            return new QueueingConsumer.QueueingConsumer(queueingBasicConsumer);
        }

        /// <summary>
        /// Nothing is freed here; the consumer is not tracked by this factory.
        /// </summary>
        public void Release(IQueueingConsumer queueingConsumer)
        {
        }
    }
}
