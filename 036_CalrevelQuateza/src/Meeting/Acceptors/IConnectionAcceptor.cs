/*
 * Registers a callback that receives the handshake for a given connection.
 */
namespace Calrevel.Quateza.Meeting.Acceptors
{
    public interface IConnectionAcceptor
    {
        void Register(Connection name, System.Action<Handshake> callback);
    }
}
