using System.Collections.Generic;
using System.Threading;
using Calrevel.Messaging;
using Calrevel.Messaging.DiagnosticExchange;
using Calrevel.Messaging.DiagnosticExchange.Message;
using Calrevel.Messaging.Rabbit.ModelFactory;
using Calrevel.Messaging.Rabbit.QueueingConsumerFactory;
using Xunit;

namespace Tests.Messaging
{
    public class FanoutTests
    {
        [Fact]
        public void DiagnosticRequestAndStatusReachAListeningClient()
        {
            var connection = new ConnectionInfo(Config.MessageHost, Config.MessagePort, false);
            var modelFactory = new ModelFactory(Config.MessageUser, Config.MessagePassword);
            var client = new DiagnosticExchangeClient(connection, modelFactory, new QueueingConsumerFactory(), false);
            var requested = new ManualResetEvent(false);
            var statusArrived = new ManualResetEvent(false);
            CurrentStatus received = null;
            client.Listen(new RequestCurrentStatusMessage(() => requested.Set()));
            client.Listen(new CurrentStatusMessage(s => { received = s; statusArrived.Set(); }));
            var sender = new DiagnosticExchangeSender(connection, modelFactory, false);
            var sent = new CurrentStatus { SoftwareVersion = "4.2", MonitorCount = 2, Messages = new List<string> { "ok" } };

            ExchangeRoundTrip.SendAndWait(client, sender, () =>
            {
                sender.SendMessage(new RequestCurrentStatusMessage());
                sender.SendMessage(new CurrentStatusMessage(sent));
            }, requested, statusArrived);

            Assert.Equal("4.2", received.SoftwareVersion);
            Assert.Equal(2, received.MonitorCount);
            Assert.Equal(new[] { "ok" }, received.Messages);
        }
    }
}
