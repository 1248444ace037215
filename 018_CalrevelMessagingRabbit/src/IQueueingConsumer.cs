/*
 * Pull-style consumer: Dequeue waits up to the given milliseconds and returns whether a message
 * was received.
 */
namespace Calrevel.Messaging.Rabbit
{
    public interface IQueueingConsumer : IConsumer
    {
        bool Dequeue(int millisecondsToWait, out IMessageData messageData);
    }
}
