/*
 * Push-style consumer: Received hands handlers the consumer itself and the message data.
 */
namespace Calrevel.Messaging.Rabbit
{
    using System;

    public interface IEventingConsumer : IConsumer
    {
        event Action<IEventingConsumer, IMessageData> Received;
    }
}
