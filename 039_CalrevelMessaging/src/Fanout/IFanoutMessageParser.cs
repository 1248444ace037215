/*
 * A named message that can turn a received byte array into an object.
 */
namespace Calrevel.Messaging.Fanout
{
    public interface IFanoutMessageParser : IFanoutMessage
    {
        object GetObjectFromBytes(byte[] data);
    }
}
