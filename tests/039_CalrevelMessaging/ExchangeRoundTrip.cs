using System;
using System.Threading;
using Calrevel.Messaging.Fanout;
using Xunit;

namespace Tests.Messaging
{
    /// <summary>
    /// Drives one exchange client and sender through the broker: the client (whose listeners are
    /// registered) starts and binds first, since a fanout exchange drops what no queue is bound to.
    /// </summary>
    static class ExchangeRoundTrip
    {
        public static void SendAndWait<TListening, TSending>(GenericExchangeClient<TListening> client, GenericExchangeSender<TSending> sender, Action send, params WaitHandle[] arrivals)
            where TListening : IListeningFanoutMessage
            where TSending : ISendingFanoutMessage
        {
            var connected = new ManualResetEvent(false);
            client.ConnectionChanged += (status, text) => { if (status == ConnectionStatus.Connected) connected.Set(); };
            client.Start();
            try
            {
                Assert.True(connected.WaitOne(10000));
                sender.Start();
                send();
                foreach (var arrival in arrivals)
                    Assert.True(arrival.WaitOne(10000));
            }
            finally
            {
                sender.Stop();
                client.Stop();
            }
        }
    }
}
