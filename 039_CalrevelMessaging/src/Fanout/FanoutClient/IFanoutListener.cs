/*
 * Raw listener: Listen passes each DeliveredData to a callback, Stop ends listening, and
 * connection changes come through ConnectionChanged.
 */
using System;

namespace Calrevel.Messaging.Fanout.FanoutClient
{
    public interface IFanoutListener : IConnectionChangedSource
    {
        void Listen(Action<DeliveredData> onDataDelivered);
        void Stop();
    }
}
