/*
 * Sender for messages of type T, with Start/Stop and connection-change reporting.
 */
namespace Calrevel.Messaging.Fanout
{
    public interface IExchangeSender<T> : IConnectionChangedSource where T : ISendingFanoutMessage
    {
        void SendMessage(T message);
        void Start();
        void Stop();
    }
}
