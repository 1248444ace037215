/*
 * Builds the public client and sender over the RabbitMQ fanout pieces: the client wraps a
 * RabbitFanoutListener inside a StandardFanoutClient, the sender wraps a RabbitFanoutSender, and
 * each forwards its calls unchanged. Connection status events from the inner object are raised
 * again from the wrapper, so callers subscribe only to the wrapper. The Null variants accept the
 * same calls, do nothing and never raise ConnectionChanged.
 */
using System;
using Calrevel.Messaging.Fanout.FanoutClient;
using Calrevel.Messaging.Fanout.FanoutClient.FanoutListener;
using Calrevel.Messaging.Fanout.FanoutSender;
using Calrevel.Messaging.Rabbit;

namespace Calrevel.Messaging.Fanout
{
    public class GenericExchangeClient<T> : IExchangeClient<T>, IConnectionChangedSource where T : IListeningFanoutMessage
    {
        private readonly IFanoutClient _fanoutClient;

        #region IConnectionChangedSource

        public event Action<ConnectionStatus, string> ConnectionChanged;

        private void OnConnectedChanged(ConnectionStatus status, string message)
        {
            // The event is null when nobody has subscribed, so invoking it without this check
            // would throw.
            if (ConnectionChanged != null)
                ConnectionChanged(status, message);
        }

        #endregion

        public GenericExchangeClient(string exchangeName, ConnectionInfo connectionInfo, IModelFactory modelFactory, IQueueingConsumerFactory queueingConsumerFactory, bool throwExceptionOnCommunicationError)
        {
            var rabbitFanoutListener = new RabbitFanoutListener(exchangeName, connectionInfo, modelFactory, queueingConsumerFactory, throwExceptionOnCommunicationError);
            _fanoutClient = new StandardFanoutClient(rabbitFanoutListener);
            // Subscribing here relays every status change the listener reports, such as Connected
            // or ConnectionLost, to this wrapper's subscribers.
            _fanoutClient.ConnectionChanged += OnConnectedChanged;
        }

        public void Listen(T message)
        {
            // Registrations are read at each delivery, so a Listen after Start applies to later
            // messages; Stop clears them, so they must be made again before restarting.
            _fanoutClient.Listen(message);
        }

        public void Start()
        {
            _fanoutClient.Start();
        }

        public void Stop()
        {
            _fanoutClient.Stop();
        }
    }

    public class GenericExchangeSender<T> : IExchangeSender<T>, IConnectionChangedSource where T : ISendingFanoutMessage
    {
        private readonly IFanoutSender _fanoutSender;

        #region IConnectionChangedSource

        public event Action<ConnectionStatus, string> ConnectionChanged;

        private void OnConnectionChanged(ConnectionStatus status, string message)
        {
            if (ConnectionChanged != null)
                ConnectionChanged(status, message);
        }

        #endregion

        public GenericExchangeSender(string exchangeName, ConnectionInfo connectionInfo, IModelFactory modelFactory, bool throwExceptionOnCommunicationError)
        {
            _fanoutSender = new RabbitFanoutSender(exchangeName, connectionInfo, modelFactory, throwExceptionOnCommunicationError);
            _fanoutSender.ConnectionChanged += OnConnectionChanged;
        }

        public void Start()
        {
            // Channel creation is queued here rather than done inline, so Start returns before the
            // connection exists.
            _fanoutSender.Start();
        }

        public void SendMessage(T message)
        {
            // Publishing is queued on the same active object as the channel setup from Start, so
            // this returns before the message is sent.
            _fanoutSender.SendMessage(message);
        }

        public void Stop()
        {
            _fanoutSender.Stop();
        }
    }

    public class NullExchangeClient<T> : IExchangeClient<T>, IConnectionChangedSource where T : IListeningFanoutMessage
    {
        public event Action<ConnectionStatus, string> ConnectionChanged;

        public void Listen(T message)
        {
        }

        public void Start()
        {
        }

        public void Stop()
        {
        }
    }

    public class NullExchangeSender<T> : IExchangeSender<T>, IConnectionChangedSource where T : ISendingFanoutMessage
    {
        public event Action<ConnectionStatus, string> ConnectionChanged;

        public void SendMessage(T message)
        {
        }

        public void Start()
        {
        }

        public void Stop()
        {
        }
    }
}
