/*
 * Runs a console host that connects to a message broker, hosts a command processor and waits for
 * an application-exiting message to shut down. Main logs a startup banner, hides the console
 * window unless the ShowConsole setting is a parseable true, builds shared connection and factory
 * objects from Config values, then starts the exchange client and the command processor host. Both
 * are kept in static fields so the exit handler can stop them later. The main thread then sleeps
 * forever, so a normal exit happens only when the handler calls Environment.Exit.
 */
using IxrinixExternalApi;
using FENVAVEL.Logging;
using System;
using System.Configuration;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Calrevel.Messaging;
using Calrevel.Messaging.IxrinixExchange;
using Calrevel.Messaging.IxrinixExchange.Message;
using Calrevel.Messaging.Fanout;
using Calrevel.Messaging.Rabbit.ModelFactory;
using Calrevel.Messaging.Rabbit.QueueingConsumerFactory;

namespace IxrinixExternalApiProcess
{
    class Program
    {
        private static readonly TraceQueue Log = new TraceQueue(typeof(Program));

        private static CommandProcessorHost _commandProcessorHost;
        private static IxrinixExchangeClient _fanoutClient;

        [DllImport("kernel32.dll")]
        static extern IntPtr GetConsoleWindow();
        
        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        const int SW_HIDE = 0;
        const int SW_SHOW = 5;
        const int SW_MINIMIZE = 6;

        static void Main(string[] args)
        {
            var sLine = Environment.NewLine + Environment.NewLine;
            sLine += "======================         ||||||  " + Environment.NewLine;
            sLine += "======================         ||   || " + Environment.NewLine;
            sLine += "======================         ||||||  " + Environment.NewLine;
            sLine += "======================         ||   || " + Environment.NewLine;
            sLine += "======================         ||||||  " + Environment.NewLine;
            sLine += Environment.NewLine;
            sLine += "======================Application Starting Up.=====================";
            Log.Info(sLine);

            var showConsole = false;
            // If the key is missing, showConsole stays false; if the value does not parse, it is
            // reset to false. So the console shows only when the value reads as true, for example
            // "True".
            if (ConfigurationManager.AppSettings.AllKeys.Contains("ShowConsole")
                && !bool.TryParse(ConfigurationManager.AppSettings["ShowConsole"].ToLower(), out showConsole))
            {
                showConsole = false;
            }

            if (!showConsole)
            {
                ShowWindow(GetConsoleWindow(), SW_MINIMIZE);
                ShowWindow(GetConsoleWindow(), SW_HIDE);
            }

            try
            {
                var connectionInfo = new ConnectionInfo(Config.MessageHost, Config.MessagePort, false);

                var modelFactory = new ModelFactory(Config.MessageUser, Config.MessagePassword);
                var queueConsumerFactory = new QueueingConsumerFactory();

                // Setup the command processor  
                _commandProcessorHost = new CommandProcessorHost(connectionInfo, 11135, () => 
                {
                    return new QuatezaCommandProcessor();
                }, modelFactory, queueConsumerFactory);

                // The same connection info and factories are shared with the command processor
                // host.
                _fanoutClient = new IxrinixExchangeClient(connectionInfo, modelFactory, queueConsumerFactory, true);
                _fanoutClient.Listen(new ApplicationExitingIxrinixExchangeMessage(FanoutClient_ApplicationExiting));
                _fanoutClient.Start();

                // A failed startup is only logged and the process keeps waiting, so an exit
                // message can still end it.
                if (!_commandProcessorHost.Startup())
                {
                    Log.Error("Failed to startup command processor");
                }

                // Blocks the main thread indefinitely, leaving exit to the handler.
                Thread.Sleep(Timeout.Infinite);
            }
            catch (Exception e)
            {
                // Any startup exception is logged and Main returns.
                Log.Error(e, "Error starting up!.");
            }
        }

        private static void FanoutClient_ApplicationExiting()
        {
            Log.Info("======================Application Exiting.=====================");
            if (_fanoutClient != null)
            {
                _fanoutClient.Stop();
            }

            // The IsRunning check skips Shutdown if the host never started or has already stopped.
            if (_commandProcessorHost != null && _commandProcessorHost.IsRunning)
            {
                _commandProcessorHost.Shutdown();
            }

            Log.Info("======================Application Exiting Complete.=====================");
            // Needed because the main thread is still blocked in its infinite sleep.
            Environment.Exit(0);
        }
    }
}
