/*
 * Publishes messages to a RabbitMQ fanout exchange through an active object, so callers queue work
 * and return at once. Start queues channel creation and exchange declaration; SendMessage queues a
 * publish that stamps the message name as the message id. A failed publish remakes the channel and
 * retries itself, with one retry counter shared across calls. Stop asks the active object to
 * complete queued work, then releases the channel and reports Disconnected.
 */
using System;
using FENVAVEL;
using FENVAVEL.Concurrency;
using FENVAVEL.Concurrency.ActiveObject;
using FENVAVEL.Logging;
using Calrevel.Messaging.Fanout.FanoutMessage;
using Calrevel.Messaging.Rabbit;

namespace Calrevel.Messaging.Fanout.FanoutSender
{
    /// <summary>
    /// Sends to RabbitMQ exchanges
    /// </summary>
    public class RabbitFanoutSender : IFanoutSender, IConnectionChangedSource
    {
        #region Constants

        private const int MaxRetryCount = 5;

        #endregion

        #region Private Variables

        private static readonly TraceQueue Log = new TraceQueue(typeof(RabbitFanoutSender));

        private readonly string _exchangeName;
        private readonly ConnectionInfo _connectionInfo;
        private readonly bool _throwExceptionOnCommunicationError;

        /// <summary>
        /// Counts consecutive failed publishes. Any success resets it, and MakeChannel resets it
        /// too, which PublishMessage works around.
        /// </summary>
        private int _retryCount;

        private readonly IActiveObject _activeObject;
        private readonly IModelFactory _factory;
        /// <summary>
        /// Replaced each time MakeChannel runs and read by every publish.
        /// </summary>
        private IModel _channel;
        private readonly StandardActiveObjectFactory _activeObjectFactory;

        #endregion

        #region IConnectionChangedSource

        public event Action<ConnectionStatus, string> ConnectionChanged;

        private void OnConnectionChanged(ConnectionStatus status, string message)
        {
            if (ConnectionChanged != null)
                ConnectionChanged(status, message);
        }

        #endregion

        public RabbitFanoutSender(string exchangeName, ConnectionInfo connectionInfo, IModelFactory modelFactory, bool throwExceptionOnCommunicationError)
        {
            _exchangeName = exchangeName;
            _connectionInfo = connectionInfo;
            _throwExceptionOnCommunicationError = throwExceptionOnCommunicationError;
            _retryCount = 0;

            _factory = modelFactory;

            _activeObjectFactory = new StandardActiveObjectFactory(1);
            _activeObject = _activeObjectFactory.Make(ActiveObjectScheduler.Default, shouldRunOnTimeBasedQueue: false, name: ToString());
        }

        public override string ToString()
        {
            return string.Format("StandardFanoutSender ActiveObject: '{0}' {1}:{2}{3}", _exchangeName, _connectionInfo.Host, _connectionInfo.Port, _connectionInfo.IsSecure ? " [SECURE]" : "");
        }

        public void Start()
        {
            Log.Debug("Starting '{0}'", this);
            _activeObject.Enqueue(MakeChannel);
        }

        public void SendMessage(ISendingFanoutMessage message)
        {
            _activeObject.Enqueue(() => PublishMessage(message));
        }

        private void MakeChannel()
        {
            try
            {
                var timeTried = 0;
                // Post-increment makes timeTried 1 on the first attempt; the fifth failure has
                // timeTried 5 and rethrows to the outer catch.
                while (timeTried++ < MaxRetryCount)
                {
                    try
                    {
                        // Releases the previous channel so that a reconnect does not hold two
                        // channels.
                        _factory.ReleaseModel(_channel);
                        _channel = _factory.MakeModel(_connectionInfo);
                        break;
                    }
                    catch (DidntMakeModelException ex)
                    {
                        Log.Warn(ex, "Connection timed out to '{0}'. Count: {1}", this, timeTried);
                        if (timeTried >= MaxRetryCount)
                        {
                            throw;
                        }
                    }
                    
                }

                // Declaring the exchange makes it exist before the first publish, whether or not
                // any listener has declared it yet.
                _channel.ExchangeDeclare(_exchangeName, ExchangeType.Fanout);
                OnConnectionChanged(ConnectionStatus.Connected, string.Format("Connected to fanout '{0}'", ToString()));
                _retryCount = 0;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error creating connection for '{0}'.", this);
                OnConnectionChanged(ConnectionStatus.ConnectionFailed, string.Format("Error creating connection to '{0}'", ToString()));
                if (_throwExceptionOnCommunicationError)
                    throw;
            }
        }

        private void PublishMessage(ISendingFanoutMessage message)
        {
            try
            {
                var properties = _channel.CreateBasicProperties();
                // The listener reads this id back as the delivery name, so it must equal the
                // GetName of the receiving message objects.
                properties.MessageId = message.GetName();

                _channel.BasicPublish(_exchangeName, string.Empty, properties, message.GetPayload());
                _retryCount = 0;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error sending message '{0}' for '{1}'. Tries: {2}", message.GetName(), this, _retryCount);

                OnConnectionChanged(ConnectionStatus.ConnectionLost, string.Format("Error sending message to '{0}'", this));
                // The first failure compares 0 < 5 and raises the count to 1. After five failures
                // in a row the count is 5, the test fails, and the error is either dropped or
                // rethrown, so a message gets at most six publish attempts.
                if (_retryCount++ < MaxRetryCount)
                {
                    var retries = _retryCount;
                    MakeChannel();
                    // MakeChannel sets the counter to 0 on success. Restoring it keeps the limit
                    // counting; otherwise a channel that connects but cannot publish would retry
                    // forever.
                    _retryCount = retries;
                    PublishMessage(message);
                }
                else
                {
                    if (_throwExceptionOnCommunicationError)
                        throw;
                }
            }
        }

        public void Stop()
        {
            Log.Trace("Stopping...");
            // The final action releases the channel after queued work, and the finally block
            // reports Disconnected even when releasing throws.
            _activeObjectFactory.Release(_activeObject, shouldEnsureCompleteAll: true, finalAction: () =>
            {
                try
                {
                    _factory.ReleaseModel(_channel);
                }
                finally
                {
                    OnConnectionChanged(ConnectionStatus.Disconnected, string.Format("Disconnected from '{0}'", ToString()));
                }
            });
        }
    }
}
