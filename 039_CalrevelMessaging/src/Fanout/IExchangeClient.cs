/*
 * Client that listens for messages of type T, with Start/Stop and connection-change reporting.
 */
namespace Calrevel.Messaging.Fanout
{
    public interface IExchangeClient<T> : IConnectionChangedSource where T : IListeningFanoutMessage
    {
        void Listen(T message);
        void Start();
        void Stop();
    }
}
