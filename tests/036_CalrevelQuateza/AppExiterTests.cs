using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Calrevel;
using Calrevel.Messaging.Fanout;
using Calrevel.Messaging.IxrinixExchange;
using Calrevel.Messaging.IxrinixExchange.Message;
using Calrevel.Messaging.Rabbit.QueueingConsumerFactory;
using Xunit;

namespace Tests.Quateza
{
    public class AppExiterTests
    {
        /// <summary>
        /// A program that builds the exit chain as App.CreateDependencies does and exits through
        /// it; its clean-up (args[0] is the file it records to) asks to exit again, as a
        /// component stopping during the clean-up may.
        /// </summary>
        private const string ExitingProgram = @"
using System;
using System.IO;
using System.Linq;
using Calrevel.Messaging;
using Calrevel.Messaging.Fanout;
using Calrevel.Messaging.IxrinixExchange;
using Calrevel.Messaging.Rabbit.ModelFactory;
using Calrevel.Quateza;
using Calrevel.Quateza.AppExiter;
using FENVAVEL.Concurrency.Timer;
using Config = Calrevel.Messaging.Config;

static class Exiting
{
    static IAppExiter chain;

    static void Main(string[] args)
    {
        var connection = new ConnectionInfo(Config.MessageHost, Config.MessagePort, false);
        var sender = new IxrinixExchangeSender(connection, new ModelFactory(Config.MessageUser, Config.MessagePassword), true);
        var connected = new System.Threading.ManualResetEvent(false);
        sender.ConnectionChanged += (status, text) => { if (status == ConnectionStatus.Connected) connected.Set(); };
        sender.Start();
        connected.WaitOne(10000);
        var appExiter = (IAppExiter)Activator.CreateInstance(typeof(IAppExiter).Assembly.GetType(""Calrevel.Quateza.AppExiter.EnvironmentAppExiter""), true);
        chain = new ActionPerformingAppExiter(() => File.AppendAllText(args[0], ""logs copied\n""), appExiter);
        chain = new ActionPerformingAppExiter(() => { File.AppendAllText(args[0], ""cleaned up\n""); chain.PowerDownComputer(); }, chain);
        chain = new IxrinixExchangeMessageSendingAppExiter(sender, chain);
        chain = new TimedForceExitAppExiter(chain, appExiter, new SystemTimersTimerFactory(), 10.0);
        chain = new SingleCallOnlyAppExiter(chain);
        chain.RestartThisApplication();
    }
}";

        [Fact]
        public void OneExitCallAnnouncesItCleansUpOnceAndExitsWithTheCodeTheUpdaterRestartsOn()
        {
            using (var server = new Server())
            {
                var bin = AppDomain.CurrentDomain.BaseDirectory;
                var exe = Path.Combine(bin, "Exiting" + Guid.NewGuid().ToString("N") + ".exe");
                var source = Path.Combine(server.DataRoot, "Exiting.cs");
                var record = Path.Combine(server.DataRoot, "record.txt");
                File.WriteAllText(source, ExitingProgram);
                var references = string.Join(" ", new[] { "Calrevel.Messaging", "Calrevel.Messaging.Rabbit", "Calrevel.Messaging.IxrinixExchange", "FENVAVEL.Concurrency", "FENVAVEL.Logging", "Fix" }
                    .Select(a => "-r:\"" + Path.Combine(bin, a + ".dll") + "\"")
                    .Concat(new[] { "-r:\"" + typeof(Calrevel.Quateza.IAppExiter).Assembly.Location + "\"" }));
                Assert.Equal(0, Run("mcs", $"-nologo -out:\"{exe}\" {references} \"{source}\""));

                var announced = new ManualResetEvent(false);
                var listener = new IxrinixExchangeClient(server.Connection, server.ModelFactory, new QueueingConsumerFactory(), true);
                listener.Listen(new ApplicationExitingIxrinixExchangeMessage(() => announced.Set()));
                var connected = new ManualResetEvent(false);
                listener.ConnectionChanged += (status, text) => { if (status == ConnectionStatus.Connected) connected.Set(); };
                listener.Start();
                try
                {
                    Assert.True(connected.WaitOne(10000));
                    var exitCode = Run("mono", $"\"{exe}\" \"{record}\"");

                    Assert.Equal(ExitCodes.RestartApplication, (ExitCodes)exitCode);
                    Assert.True(announced.WaitOne(10000));
                    Assert.Equal(new[] { "cleaned up", "logs copied" }, File.ReadAllLines(record));
                }
                finally
                {
                    listener.Stop();
                    File.Delete(exe);
                }
            }
        }

        private static int Run(string program, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false }))
            {
                Assert.True(process.WaitForExit(60000));
                return process.ExitCode;
            }
        }
    }
}
