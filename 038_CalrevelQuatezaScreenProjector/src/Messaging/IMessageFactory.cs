namespace Calrevel.Quateza.ScreenProjector.Messaging
{
    /// <summary>
    /// Turns messages into their wire form and back.
    /// </summary>
    public interface IMessageFactory
    {
        /// <summary>
        /// Null when the data is no message this factory knows.
        /// </summary>
        IMessage MakeMessage(byte[] data);

        byte[] MakeData(IMessage message);
    }
}
