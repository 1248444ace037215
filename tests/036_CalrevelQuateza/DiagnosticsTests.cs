using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Calrevel.Messaging.DiagnosticExchange;
using Calrevel.Messaging.DiagnosticExchange.CurrentStatusSerializer;
using Calrevel.Messaging.DiagnosticExchange.Message;
using Calrevel.Messaging.Fanout;
using Calrevel.Messaging.Rabbit.QueueingConsumerFactory;
using Calrevel.Quateza;
using Calrevel.Quateza.Diagnostics;
using Calrevel.Quateza.Diagnostics.CurrentStatusBuilder;
using Calrevel.Quateza.Diagnostics.CurrentStatusBuilder.InputSource;
using Calrevel.Quateza.Diagnostics.CurrentStatusBuilder.MessageSource;
using Calrevel.Quateza.Diagnostics.CurrentStatusBuilder.MonitorSource;
using Calrevel.Quateza.Diagnostics.CurrentStatusBuilder.NetworkSource;
using Calrevel.Quateza.Diagnostics.CurrentStatusBuilder.SelfCheckSource;
using Calrevel.Quateza.Diagnostics.CurrentStatusBuilder.SystemSource;
using Calrevel.Quateza.Diagnostics.CurrentStatusBuilder.TouchCountSource;
using Calrevel.Quateza.Diagnostics.CurrentStatusBuilder.UvioSource;
using Calrevel.Quateza.Diagnostics.LogDataSource;
using Calrevel.Quateza.Outputs;
using Calrevel.Quateza.ZipBuilder;
using Calrevel.Sys.Console.ConsoleRunner;
using Calrevel.Sys.FirewallManager;
using Calrevel.Sys.Information;
using FENVAVEL.Logging;
using Xunit;

namespace Tests.Quateza
{
    public class DiagnosticsTests
    {
        /// <summary>
        /// The status builder and its sources as App.CreateDependencies makes them, with one
        /// connected input that has delivered frames.
        /// </summary>
        private static CompoundCurrentStatusBuilder MakeStatusBuilder(string inputName)
        {
            var outputManager = Server.MakeDebugOutputManager(1920, 1080, 1);
            outputManager.Initialize();
            outputManager.StartNormalResolution();
            var ubiDiagnostics = new global::ValreTro.SystemCore.Diagnostics(null, null, false, 0, 255, 0);
            var systemInformation = new DefaultSystemInformation();
            var inputManager = new InputManager();
            var inputSource = new InputManagerInputSource(inputManager, 10);
            var provider = new Provider();
            inputManager.AddInputProvider(provider);
            var input = new ConnectedInput(inputName);
            provider.Add(input);
            input.Push(4096);
            Thread.Sleep(100);
            input.Push(4096);

            return new CompoundCurrentStatusBuilder(10, new CompositeSystemSource(systemInformation, ubiDiagnostics),
                new CalrevelSysInformationNetworkSource(systemInformation), new OutputManagerMonitorSource(outputManager),
                new TraceQueueMessageSource(10), new TouchDevManagerTouchCountSource(new NullTouchDevManager()),
                new NullSelfCheckSource(), new UbiSystemCoreUvioSource(ubiDiagnostics), inputSource);
        }

        [Fact]
        public void ACurrentStatusRequestOverTheBrokerIsAnsweredFromTheSources()
        {
            using (var server = new Server())
            {
                var inputName = "laptop-" + Guid.NewGuid().ToString("N");
                var builder = MakeStatusBuilder(inputName);
                var queueingConsumerFactory = new QueueingConsumerFactory();
                var unitSender = new DiagnosticExchangeSender(server.Connection, server.ModelFactory, true);
                var unitListener = new DiagnosticExchangeClient(server.Connection, server.ModelFactory, queueingConsumerFactory, true);
                var component = new ExchangeMessageDiagnosticComponent(builder, unitSender, unitListener);
                var requester = new DiagnosticExchangeSender(server.Connection, server.ModelFactory, true);
                var watcher = new DiagnosticExchangeClient(server.Connection, server.ModelFactory, queueingConsumerFactory, true);
                CurrentStatus received = null;
                var arrived = new ManualResetEvent(false);
                // Other tests share the exchange: only the status naming this test's input counts.
                watcher.Listen(new CurrentStatusMessage(s =>
                {
                    if (s.NetworkInputs != null && s.NetworkInputs.Any(i => i.Name == inputName)) { received = s; arrived.Set(); }
                }));
                try
                {
                    Connect(watcher);
                    Connect(unitListener);
                    unitSender.Start();
                    component.Start();
                    requester.Start();
                    // The status keeps the last ten errors; every broker connection logs some.
                    new TraceQueue("Tests.Quateza.Diagnostics").Error("Projector {0} lost", inputName);
                    requester.SendMessage(new RequestCurrentStatusMessage());
                    Assert.True(arrived.WaitOne(10000));
                }
                finally
                {
                    component.Stop();
                    requester.Stop();
                    unitListener.Stop();
                    unitSender.Stop();
                    watcher.Stop();
                }

                Assert.Equal(1, received.MonitorCount);
                Assert.Equal("1920x1080 60Hz", received.MonitorResolution);
                Assert.False(received.Uvio.HasUvioBoard);
                Assert.NotNull(received.SystemInformation);
                Assert.NotEmpty(received.Connections);
                Assert.Contains(received.Messages, m => m.Contains("Projector " + inputName + " lost"));
                Assert.Contains("FPS", received.NetworkInputs.Single(i => i.Name == inputName).DataUsage);
            }
        }

        private static void Connect<T>(GenericExchangeClient<T> client) where T : IListeningFanoutMessage
        {
            var connected = new ManualResetEvent(false);
            client.ConnectionChanged += (status, text) => { if (status == ConnectionStatus.Connected) connected.Set(); };
            client.Start();
            Assert.True(connected.WaitOne(10000));
        }

        [Fact]
        public void TheStatsAndLogsPagesAnswerOverHttp()
        {
            using (var server = new Server())
            {
                var logsFolder = Path.Combine(server.DataRoot, "logs");
                Directory.CreateDirectory(logsFolder);
                File.WriteAllText(Path.Combine(logsFolder, "Quateza.log"), "started <ok>");
                var port = Server.FreePort();
                var appLogSource = Server.MakeInternal("Calrevel.Quateza.Diagnostics.LogSource.FileIoLogSource", server.FileIo, logsFolder, ".log", true);
                var logSource = Server.MakeInternal("Calrevel.Quateza.Diagnostics.LogSource.CompositeLogSource", new object[] { ToLogSources(appLogSource) });
                var web = (IComponent)Server.MakeInternal("Calrevel.Quateza.Diagnostics.Web.OwinWebDiagnosticComponent", "Room_1", port,
                    new NetshFirewallManager(new ProcessConsoleRunner()), MakeStatusBuilder("laptop"), new XmlCurrentStatusSerializer(), new PackageZipBuilder(),
                    logSource, new FileIoLogDataSource(server.FileIo, logsFolder, ".dmp", true), null, null);
                web.Start();
                try
                {
                    using (var client = new WebClient())
                    {
                        var stats = client.DownloadString($"http://localhost:{port}/stats");
                        Assert.Contains("1920x1080 60Hz", stats);
                        Assert.Contains("laptop", stats);

                        var logs = client.DownloadString($"http://localhost:{port}/logs");
                        Assert.Contains("Quateza.log", logs);
                        Assert.Contains("started &lt;ok&gt;", logs);

                        var cleared = client.DownloadString($"http://localhost:{port}/logs/clear");
                        Assert.DoesNotContain("Quateza.log", cleared);
                        Assert.False(File.Exists(Path.Combine(logsFolder, "Quateza.log")));
                    }
                }
                finally
                {
                    web.Stop();
                }
            }
        }

        private static Array ToLogSources(params object[] sources)
        {
            var array = Array.CreateInstance(sources[0].GetType().GetInterfaces().Single(i => i.Name == "ILogSource"), sources.Length);
            Array.Copy(sources, array, sources.Length);
            return array;
        }
    }
}
