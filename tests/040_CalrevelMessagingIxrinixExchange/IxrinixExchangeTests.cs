using System;
using System.Threading;
using Calrevel.Messaging;
using Tests.Messaging;
using Calrevel.Messaging.IxrinixExchange;
using Calrevel.Messaging.IxrinixExchange.Message;
using Calrevel.Messaging.Rabbit.ModelFactory;
using Calrevel.Messaging.Rabbit.QueueingConsumerFactory;
using Fix.Jalvera.Quateza.Common;
using Xunit;

namespace Tests.IxrinixExchange
{
    public class IxrinixExchangeTests
    {
        [Fact]
        public void NodeSettingsChangedReachesAListenerWithItsPayload()
        {
            var connection = new ConnectionInfo(Config.MessageHost, Config.MessagePort, false);
            var modelFactory = new ModelFactory(Config.MessageUser, Config.MessagePassword);
            var client = new IxrinixExchangeClient(connection, modelFactory, new QueueingConsumerFactory(), false);
            var sender = new IxrinixExchangeSender(connection, modelFactory, false);
            var arrived = new ManualResetEvent(false);
            var name = "node-" + Guid.NewGuid();
            NodeSettings received = null;
            // The exchange is shared, so only this test's settings count.
            client.Listen(new NodeSettingsChangedIxrinixExchangeMessage(s => { if (s.Name == name) { received = s; arrived.Set(); } }));

            ExchangeRoundTrip.SendAndWait(client, sender,
                () => sender.SendMessage(new NodeSettingsChangedIxrinixExchangeMessage(new NodeSettings { Name = name, Location = "Room 4" })),
                arrived);

            Assert.Equal("Room 4", received.Location);
        }
    }
}
