/*
 * Untyped client: Listen accepts any listening message, ListenAll's callback gets a string and raw
 * bytes, and connection changes are reported.
 */
using System;

namespace Calrevel.Messaging.Fanout
{
    public interface IFanoutClient : IConnectionChangedSource
    {
        void Listen(IListeningFanoutMessage message);
        void ListenAll(Action<string, byte[]> onMessageReceived);
        void Start();
        void Stop();
    }
}
