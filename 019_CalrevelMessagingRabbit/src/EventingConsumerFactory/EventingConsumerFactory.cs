/*
 * Builds an EventingConsumer bound to the RabbitMQ channel inside a Model wrapper. It only accepts
 * the concrete Model class, because it needs the underlying channel that the IModel interface does
 * not expose.
 */
using System;
using RabbitMQ.Client.Events;
using Calrevel.Messaging.Rabbit.Model;

namespace Calrevel.Messaging.Rabbit.EventingConsumerFactory
{
    public class EventingConsumerFactory : IEventingConsumerFactory
    {
        public IEventingConsumer Make(IModel model)
        {
            // Any other IModel implementation, or null, fails this cast and is rejected with a
            // plain Exception.
            var rabbitModel = model as Model.Model;

            if (rabbitModel == null)
            {
                throw new Exception("Incorrect type of model passed in");
            }

            var eventingBasicConsumer = new EventingBasicConsumer(rabbitModel.ActualModel);

            return new EventingConsumer.EventingConsumer(eventingBasicConsumer);
        }

        public void Release(IEventingConsumer eventingConsumer)
        {
        }
    }
}
