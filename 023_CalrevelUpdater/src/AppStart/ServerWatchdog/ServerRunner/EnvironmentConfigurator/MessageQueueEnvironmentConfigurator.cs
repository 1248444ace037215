/*
 * At setup time, waits until three message exchanges (diagnostic, Ixrinix and whiteboard) answer a
 * round-trip probe. For each exchange a sender and a client are created. The client listens for an
 * ExchangeUp whose callback marks that exchange's slot in _exchangeUp. When the client reports
 * Connected, the sender publishes an ExchangeUp. SetupEnvironment holds _exchangeLock throughout
 * and gives it up only inside Monitor.Wait. Callbacks take the same lock, set their flag and Pulse
 * once all three are set. After the pulse or a 10 second timeout, every sender and client is
 * stopped. Teardown does nothing.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Calrevel.Messaging;
using Calrevel.Messaging.IxrinixExchange;
using Calrevel.Messaging.DiagnosticExchange;
using Calrevel.Messaging.Fanout;
using Calrevel.Messaging.Rabbit;
using Calrevel.Messaging.WhiteBoardExchange;
using FanoutMessage = Calrevel.Messaging.Fanout.FanoutMessage;

namespace Calrevel.Updater.AppStart.ServerWatchdog.ServerRunner.EnvironmentConfigurator
{
   public class MessageQueueEnvironmentConfigurator : IEnvironmentConfigurator
   {
      private readonly ConnectionInfo _connectionInfo;
      private readonly IModelFactory _modelFactory;
      private readonly IQueueingConsumerFactory _queueingConsumerFactory;
      /// <summary>
      /// Shared by the setup thread and the listener callbacks; Monitor.Wait and Monitor.Pulse both
      /// require holding it.
      /// </summary>
      private readonly object _exchangeLock;
      /// <summary>
      /// Slot 0 is diagnostic, 1 is Ixrinix and 2 is whiteboard. Its length must equal the number
      /// of Start calls, or AreAllExchangesUp is never true or an index goes out of range.
      /// </summary>
      private bool[] _exchangeUp;

      void Log(string message, params object[] args)
      {
         DefaultAppStart.Log(EventLogEntryType.Information, message, args);
      }

      public MessageQueueEnvironmentConfigurator(ConnectionInfo connectionInfo, IModelFactory modelFactory, IQueueingConsumerFactory queueingConsumerFactory)
      {
         _connectionInfo = connectionInfo;
         _modelFactory = modelFactory;
         _queueingConsumerFactory = queueingConsumerFactory;
         _exchangeLock = new object();
      }

      public void SetupEnvironment()
      {
         lock (_exchangeLock)
         {
            // Recreated on each setup so flags from an earlier run cannot count toward this one.
            _exchangeUp = new bool[3];

            var diagSender = new DiagnosticExchangeSender(_connectionInfo, _modelFactory, false);
            var diagClient = new DiagnosticExchangeClient(_connectionInfo, _modelFactory, _queueingConsumerFactory, false);
            Start(diagSender, diagClient, new ExchangeUp(), new ExchangeUp(() => OnExchangeUp(0, diagSender, diagClient)));

            var ixrinixSender = new IxrinixExchangeSender(_connectionInfo, _modelFactory, false);
            var ixrinixClient = new IxrinixExchangeClient(_connectionInfo, _modelFactory, _queueingConsumerFactory, false);
            Start(ixrinixSender, ixrinixClient, new ExchangeUp(), new ExchangeUp(() => OnExchangeUp(1, ixrinixSender, ixrinixClient)));

            var wbSender = new WhiteBoardExchangeSender(_connectionInfo, _modelFactory, false);
            var wbClient = new WhiteBoardExchangeClient(_connectionInfo, _modelFactory, _queueingConsumerFactory, false);
            Start(wbSender, wbClient, new ExchangeUp(), new ExchangeUp(() => OnExchangeUp(2, wbSender, wbClient)));

            Log("Waiting for exchanges to come up");

            // Wait releases the lock so callbacks can run, and returns false after 10000 ms
            // without a pulse. A callback firing before this point blocks on the lock, so the
            // pulse cannot be lost.
            if (Monitor.Wait(_exchangeLock, 10000))
            {
               Log("All exchanges up");
            }
            else
            {
               Log("Timed out waiting for exchanges. Hoping they are up...");
            }

            // Reached on success and on timeout alike, so the probe connections never outlive
            // setup.
            Stop(diagSender, diagClient);
            Stop(ixrinixSender, ixrinixClient);
            Stop(wbSender, wbClient);
         }
      }

      private void Start<Ts, Tl>(IExchangeSender<Ts> sender, IExchangeClient<Tl> client, Ts message, Tl callback)
         where Ts : ISendingFanoutMessage
         where Tl : IListeningFanoutMessage
      {
         Log("Starting {0}", sender);

         // Subscribed before Start so a Connected notification raised while starting still
         // triggers the send.
         client.ConnectionChanged +=
            (s,m) =>
               {
                  if (s == ConnectionStatus.Connected)
                  {// try to send after waiting until connection is confirmed
                     sender.SendMessage(message);
                  }
               };
         // The callback is registered before the client starts, so a reply cannot arrive before
         // anything is listening.
         client.Listen(callback);
         sender.Start();
         client.Start();
      }

      private void Stop<Ts, Tl>(IExchangeSender<Ts> sender, IExchangeClient<Tl> client)
         where Ts : ISendingFanoutMessage
         where Tl : IListeningFanoutMessage
      {
         Log("Stopping {0}", sender);
         sender.Stop();
         client.Stop();
      }

      private void OnExchangeUp<Ts, Tl>(int index, IExchangeSender<Ts> sender, IExchangeClient<Tl> client) 
         where Ts : ISendingFanoutMessage
         where Tl : IListeningFanoutMessage
      {
         lock (_exchangeLock)
         {
            Log("Exchange up: {0}", sender);
            _exchangeUp[index] = true;

            // Pulses only when the third flag lands. For example, replies from 0 and 2 leave slot
            // 1 false and no pulse is sent.
            if (AreAllExchangesUp())
            {// signal the waiting setup that the exchanges are pinging back
               Monitor.Pulse(_exchangeLock);
            }
         }
      }

      private bool AreAllExchangesUp()
      {
         return _exchangeUp.All(e => e);
      }

      public void TearDownEnvironment()
      { // no teardown needed
      }

      /// <summary>
      /// Implements the sending and listening message interfaces of all three exchanges, so one
      /// type serves as both probe and reply. The parameterless form is what gets sent, and the
      /// Action form runs OnExchangeUp when a message is received.
      /// </summary>
      private class ExchangeUp : FanoutMessage.DatalessFanoutMessage, IDiagnosticListeningMessage, IDiagnosticSendingMessage, IIxrinixFanoutExchangeSendingMessage, IIxrinixFanoutExchangeListeningMessage, IWhiteBoardSendingMessage, IWhiteBoardListeningMessage
      {
         public ExchangeUp()
         {
         }

         public ExchangeUp(Action onMessageReceived)
            :base(onMessageReceived)
         {
         }

         public override string GetName()
         {
            return "ExchangeUp";
         }
      }
   }
}
