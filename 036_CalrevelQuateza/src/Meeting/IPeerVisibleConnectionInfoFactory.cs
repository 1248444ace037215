/*
 * Builds a ConnectionInfo each time it is called.
 */
using Calrevel.Messaging;

namespace Calrevel.Quateza.Meeting
{
    public interface IPeerVisibleConnectionInfoFactory
    {
        ConnectionInfo Make();
    }
}
