using System;
using System.Threading;
using Calrevel.Messaging;
using Calrevel.Messaging.Rabbit.ModelFactory;
using Calrevel.Messaging.Rabbit.QueueingConsumerFactory;
using ConejoCore;
using Xunit;

namespace Tests.Conejo
{
    public class DirectServerTests
    {
        [Fact]
        public void NamedMessagesFromADirectClientReachTheirHandlers()
        {
            var connection = new ConnectionInfo(Config.MessageHost, Config.MessagePort, false);
            var modelFactory = new ModelFactory(Config.MessageUser, Config.MessagePassword);
            Broker.DeclareQueue(modelFactory, connection, "direct_server_queue");
            var typed = "typed-" + Guid.NewGuid();
            var held = "held-" + Guid.NewGuid();
            var server = new DirectServer(connection, modelFactory, new QueueingConsumerFactory(), Broker.MaxQueued);
            var payloadArrived = new ManualResetEvent(false);
            var heldArrived = new ManualResetEvent(false);
            Guid received = Guid.Empty;
            var sent = Guid.NewGuid();
            server.Register<Guid>(typed, g => { received = g; payloadArrived.Set(); });
            server.Start();
            var client = new DirectClient(connection, modelFactory);
            client.Startup();
            try
            {
                // The first has no handler yet: it is held, then handed over once one registers.
                client.SendMessage(held);
                client.SendMessage(typed, sent);
                Assert.True(payloadArrived.WaitOne(10000));
                Assert.Equal(sent, received);

                server.Register(held, () => heldArrived.Set());
                Assert.True(heldArrived.WaitOne(10000));
            }
            finally
            {
                client.Shutdown();
                server.Stop();
            }
        }
    }
}
