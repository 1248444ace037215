using System;
using System.Threading;
using Calrevel.Messaging;
using Calrevel.Messaging.Fanout;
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
            var connected = new ManualResetEvent(false);
            var arrived = new ManualResetEvent(false);
            var name = "node-" + Guid.NewGuid();
            NodeSettings received = null;
            client.ConnectionChanged += (status, text) => { if (status == ConnectionStatus.Connected) connected.Set(); };
            // The exchange is shared, so only this test's settings count.
            client.Listen(new NodeSettingsChangedIxrinixExchangeMessage(s => { if (s.Name == name) { received = s; arrived.Set(); } }));
            client.Start();
            try
            {
                Assert.True(connected.WaitOne(10000));
                sender.Start();
                sender.SendMessage(new NodeSettingsChangedIxrinixExchangeMessage(new NodeSettings { Name = name, Location = "Room 4" }));
                Assert.True(arrived.WaitOne(10000));
                Assert.Equal("Room 4", received.Location);
            }
            finally
            {
                sender.Stop();
                client.Stop();
            }
        }
    }
}
