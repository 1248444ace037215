/*
 * Creates queueing consumers for a model and takes them back through Release.
 */
namespace Calrevel.Messaging.Rabbit
{
    public interface IQueueingConsumerFactory
    {
        IQueueingConsumer Make(IModel model);

        void Release(IQueueingConsumer queueingConsumer);
    }
}
