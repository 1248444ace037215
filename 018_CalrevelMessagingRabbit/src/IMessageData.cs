/*
 * A delivered message: its properties, the raw body bytes, and the delivery tag that
 * IModel.BasicAck takes.
 */
namespace Calrevel.Messaging.Rabbit
{
    public interface IMessageData
    {
        IMessageProperties MessageProperties { get; }

        byte[] Body { get; }

        ulong DeliveryTag { get; }
    }
}
