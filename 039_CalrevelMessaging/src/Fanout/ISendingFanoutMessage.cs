/*
 * A named message that supplies the raw bytes to send through GetPayload.
 */
namespace Calrevel.Messaging.Fanout
{
    public interface ISendingFanoutMessage : IFanoutMessage
    {
        byte[] GetPayload();
    }
}
