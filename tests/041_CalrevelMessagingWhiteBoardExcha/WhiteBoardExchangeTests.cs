using System;
using System.Collections.Generic;
using System.Threading;
using Calrevel.Messaging;
using Calrevel.Messaging.Fanout;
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
            var connected = new ManualResetEvent(false);
            var drawn = new ManualResetEvent(false);
            var undone = new ManualResetEvent(false);
            var site = Guid.NewGuid();
            WhiteBoardDraw draw = null;
            client.ConnectionChanged += (status, text) => { if (status == ConnectionStatus.Connected) connected.Set(); };
            // The exchange is shared, so only this test's site id counts.
            client.Listen(new DrawWhiteBoardMessage(d => { if (d.ClientConnectionID == site) { draw = d; drawn.Set(); } }));
            client.Listen(new UndoWhiteBoardMessage(g => { if (g == site) undone.Set(); }));
            client.Start();
            try
            {
                Assert.True(connected.WaitOne(10000));
                sender.Start();
                sender.SendMessage(new DrawWhiteBoardMessage(new WhiteBoardDraw
                {
                    ClientConnectionID = site, Color = "#FF0000", PenThickness = 3,
                    Points = new List<WhiteBoardPoint> { new WhiteBoardPoint { X = 4, Y = 7 } }
                }));
                sender.SendMessage(new UndoWhiteBoardMessage(site));
                Assert.True(drawn.WaitOne(10000));
                Assert.True(undone.WaitOne(10000));
                Assert.Equal("#FF0000", draw.Color);
                Assert.Equal(3, draw.PenThickness);
                Assert.Equal(7, draw.Points[0].Y);
            }
            finally
            {
                sender.Stop();
                client.Stop();
            }
        }
    }
}
