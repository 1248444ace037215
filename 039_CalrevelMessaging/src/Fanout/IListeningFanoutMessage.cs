/*
 * A named message that takes the received raw bytes through MessageReceived.
 */
namespace Calrevel.Messaging.Fanout
{
    public interface IListeningFanoutMessage : IFanoutMessage
    {
        void MessageReceived(byte[] data);
    }
}
