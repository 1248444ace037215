namespace Calrevel.Quateza.ScreenProjector.Messaging
{
    using System;

    /// <summary>
    /// Receives messages from clients and sends messages to them by their SourceId.
    /// </summary>
    public interface IMessenger
    {
        event Action<IMessage> MessageReceived;

        void StartListening(int port);

        void StopListening();

        void SendMessageAsync(IMessage message);
    }
}
