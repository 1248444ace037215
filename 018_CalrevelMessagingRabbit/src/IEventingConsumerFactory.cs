/*
 * Creates eventing consumers bound to a model and takes them back through Release.
 */
namespace Calrevel.Messaging.Rabbit
{
    public interface IEventingConsumerFactory
    {
        IEventingConsumer Make(IModel model);

        void Release(IEventingConsumer eventingConsumer);
    }
}
