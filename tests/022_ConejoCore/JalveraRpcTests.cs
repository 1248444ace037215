using System.Collections.Generic;
using Calrevel.Messaging;
using Calrevel.Messaging.Rabbit.EventingConsumerFactory;
using Calrevel.Messaging.Rabbit.ModelFactory;
using Calrevel.Messaging.Rabbit.QueueingConsumerFactory;
using ConejoCore;
using ConejoCore.ServerCommands;
using FENVAVEL.Concurrency.ActiveObject;
using FENVAVEL.Concurrency.Timer;
using Fix.Jalvera.Quateza.Common;
using Xunit;

namespace Tests.Conejo
{
    public class JalveraRpcTests
    {
        [Fact]
        public void ClientCommandsAreAnsweredThroughTheServersWorker()
        {
            var connection = new ConnectionInfo(Config.MessageHost, Config.MessagePort, false);
            var modelFactory = new ModelFactory(Config.MessageUser, Config.MessagePassword);
            // The worker declares its fixed queue asynchronously; declare it first (same arguments)
            // so the first request is not published before the queue exists.
            Broker.DeclareQueue(modelFactory, connection, "jalvera_server_queue");
            var module = new JalveraServiceModule();
            module.Register(MessageType.GetAllThumbnails, () => new List<ImageData> { new ImageData("a.jpg", "jpeg", new byte[] { 1, 2, 3 }) });
            var shown = IxrinixInfoVisibility.None;
            module.Register<IxrinixInfoVisibility, bool>(MessageType.SetInfoVisibility, v => { shown = v; return true; });
            var server = new JalveraServer(new SystemTimersTimerFactory(), connection, modelFactory, new EventingConsumerFactory(),
                new StandardActiveObjectFactory(), Broker.MaxQueued, module, null, null, null, null, null, null, null, null);
            server.Start();
            var client = new JALVERAClient(connection, modelFactory, new QueueingConsumerFactory());
            try
            {
                var images = client.GetAllThumbnails();
                Assert.True(images.Success, images.ErrorMessage);
                Assert.Equal("a.jpg", images.Response[0].Id);
                Assert.Equal(new byte[] { 1, 2, 3 }, images.Response[0].Data);

                Assert.True(client.SetInfoVisibility(IxrinixInfoVisibility.Secondary).Response);
                Assert.Equal(IxrinixInfoVisibility.Secondary, shown);

                var unknown = client.ToggleInfo();
                Assert.False(unknown.Success);
                Assert.Equal(ServerResponseResult.UnknownCommand, unknown.Result);
            }
            finally
            {
                client.Dispose();
                server.Stop();
            }
        }
    }
}
