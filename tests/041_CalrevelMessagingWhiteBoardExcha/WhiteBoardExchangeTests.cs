using System;
using System.Collections.Generic;
using System.Threading;
using Calrevel.Messaging;
using Tests.Messaging;
using Calrevel.Messaging.Rabbit.ModelFactory;
using Calrevel.Messaging.Rabbit.QueueingConsumerFactory;
using Calrevel.Messaging.WhiteBoardExchange;
using Calrevel.Messaging.WhiteBoardExchange.WhiteBoardMessage;
using Fix.Jalvera.Quateza.Common;
using Xunit;

namespace Tests.WhiteBoardExchange
{
    public class WhiteBoardExchangeTests
    {
        [Fact]
        public void DrawAndUndoReachTheirListenersWithTheirPayloads()
        {
            var connection = new ConnectionInfo(Config.MessageHost, Config.MessagePort, false);
            var modelFactory = new ModelFactory(Config.MessageUser, Config.MessagePassword);
            var client = new WhiteBoardExchangeClient(connection, modelFactory, new QueueingConsumerFactory(), false);
            var sender = new WhiteBoardExchangeSender(connection, modelFactory, false);
            var drawn = new ManualResetEvent(false);
            var undone = new ManualResetEvent(false);
            var site = Guid.NewGuid();
            WhiteBoardDraw draw = null;
            // The exchange is shared, so only this test's site id counts.
            client.Listen(new DrawWhiteBoardMessage(d => { if (d.ClientConnectionID == site) { draw = d; drawn.Set(); } }));
            client.Listen(new UndoWhiteBoardMessage(g => { if (g == site) undone.Set(); }));

            ExchangeRoundTrip.SendAndWait(client, sender, () =>
            {
                sender.SendMessage(new DrawWhiteBoardMessage(new WhiteBoardDraw
                {
                    ClientConnectionID = site, Color = "#FF0000", PenThickness = 3,
                    Points = new List<WhiteBoardPoint> { new WhiteBoardPoint { X = 4, Y = 7 } }
                }));
                sender.SendMessage(new UndoWhiteBoardMessage(site));
            }, drawn, undone);

            Assert.Equal("#FF0000", draw.Color);
            Assert.Equal(3, draw.PenThickness);
            Assert.Equal(7, draw.Points[0].Y);
        }
    }
}
