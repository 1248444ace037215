/*
 * Untyped sender of any sending message, with Start/Stop and connection-change reporting.
 */
namespace Calrevel.Messaging.Fanout
{
    public interface IFanoutSender : IConnectionChangedSource
    {
        void Start();
        void SendMessage(ISendingFanoutMessage message);
        void Stop();
    }
}
