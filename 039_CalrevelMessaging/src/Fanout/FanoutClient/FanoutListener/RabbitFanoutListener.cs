/*
 * Receives fanout messages from RabbitMQ on a dedicated background thread and passes each one to a
 * callback. Listen starts the thread running Run, which makes a channel, declares the exchange,
 * binds a server-named queue and polls a consumer in one-second waits. When the channel closes or
 * a step throws, Run goes back to make a new channel, giving up after a fixed number of
 * consecutive failures. Stop only clears a flag; the thread notices it at its next check and
 * exits, releasing its channel.
 */
using System;
using System.Threading;
using FENVAVEL;
using FENVAVEL.Logging;
using Calrevel.Messaging.Rabbit;

namespace Calrevel.Messaging.Fanout.FanoutClient.FanoutListener
{
    public class RabbitFanoutListener : IFanoutListener, IConnectionChangedSource
    {
        private static readonly TraceQueue Log = new TraceQueue(typeof(RabbitFanoutListener));
        #region Private Variables

        private readonly string _exchangeName;
        private readonly ConnectionInfo _connectionInfo;
        private readonly bool _throwExceptionOnCommunicationError;
        private readonly IModelFactory _modelFactory;

        private readonly IQueueingConsumerFactory _queueingConsumerFactory;
        #endregion

        public RabbitFanoutListener(string exchangeName, ConnectionInfo connectionInfo, IModelFactory modelFactory, IQueueingConsumerFactory queueingConsumerFactory, bool throwExceptionOnCommunicationError)
        {
            if (string.IsNullOrWhiteSpace(exchangeName))
                throw new ArgumentException("exchangeName is empty");

            _exchangeName = exchangeName;
            _connectionInfo = connectionInfo;
            _throwExceptionOnCommunicationError = throwExceptionOnCommunicationError;
            _modelFactory = modelFactory;
            _queueingConsumerFactory = queueingConsumerFactory;

        }

        #region IConnectionChangedSource

        public event Action<ConnectionStatus, string> ConnectionChanged;

        private void OnConnectionChanged(ConnectionStatus status, string message, params object[] args)
        {
            if (ConnectionChanged != null)
                ConnectionChanged(status, string.Format(message, args));
        }

        #endregion

        public override string ToString()
        {
            return string.Format("RabbitFanoutListener: {0}", GetDescription());
        }

        #region Listen

        /// <summary>
        /// Set by Listen and cleared by Stop on the caller's thread, and read by the background
        /// thread on each poll.
        /// </summary>
        private bool _isRunning;
        private Thread _thread;
        /// <summary>
        /// TryRunAgain accepts try counts from 0 through 5, so a loop makes at most six attempts.
        /// </summary>
        private const int MaxTries = 5;

        private bool IsCurrentRun()
        {
            // Comparing threads makes an old thread exit after Stop followed by a new Listen,
            // because the new Listen sets _isRunning again but replaces _thread.
            return _isRunning && _thread == Thread.CurrentThread;
        }

        public void Stop()
        {
            Log.Trace("Stopping '{0}'", this);
            if (!_isRunning)
                throw new InvalidOperationException("FanoutListener is not running");

            // Does not wait for the thread, which may still finish one dequeue wait of up to a
            // second before it sees the flag.
            _isRunning = false;
        }

        public void Listen(Action<DeliveredData> onDataDelivered)
        {
            Log.Debug("Starting '{0}'", this);
            if (_isRunning)
                throw new InvalidOperationException("FanoutListener already started");

            _isRunning = true;

            _thread = new Thread(() => Run(onDataDelivered)) {IsBackground = true, Name = ToString()};
            _thread.Start();
        }

        private string GetDescription()
        {
            return string.Format("exchange '{0}' {1}:{2}{3}", _exchangeName, _connectionInfo.Host, _connectionInfo.Port, _connectionInfo.IsSecure ? " [SECURE]" : "");
        }

        private void Run(Action<DeliveredData> onDataDelivered)
        {
            var description = GetDescription();

            IModel channel = null;
            var currentTries = 0;

            try
            {
                // outer most loop; used to reset connection, mostly when connection drops off
                while (TryRunAgain(currentTries++))
                {
                    try
                    {
                        if (currentTries > 1)
                        {
                            Log.Warn("Making connection channel. Tries: {0}.", currentTries);
                        }

                        // Releases the channel left from a failed or closed previous attempt
                        // before a new one is made, so only one channel is held at a time.
                        _modelFactory.ReleaseModel(channel);
                        channel = null;
                        channel = _modelFactory.MakeModel(_connectionInfo);
                    }
                    catch (DidntMakeModelException ex)
                    {
                        var shouldTryConnectionAgain = LogErrorAndReturnIfShouldContinue(ex, description, currentTries, ConnectionStatus.ConnectionFailed);
                        if (shouldTryConnectionAgain)
                            continue;

                        return;
                    }

                    var innerTries = 0;
                    while (TryRunAgain(innerTries++))
                    {
                        try
                        {
                            var consumer = GetConsumer(channel);

                            Log.Trace("Started '{0}'", this);
                            OnConnectionChanged(ConnectionStatus.Connected, "Connected to {0}", description);

                            // Reaching the end of this loop with _isRunning still true means the
                            // channel closed. That path reconnects through the outer loop.
                            while (IsCurrentRun()
                                   && channel.IsOpen)
                            {
                                DequeueMessageIfAvaliableAndRaiseEvent(onDataDelivered, consumer);
                                // A successful poll resets both counters, so the retry limit
                                // counts only failures in a row, not failures over the thread's
                                // lifetime.
                                innerTries = 0;
                                currentTries = 0;
                            }

                            if (IsCurrentRun())
                                break;

                            // Reached when Stop cleared the flag or a newer Listen replaced the
                            // thread; the finally block then releases the channel.
                            OnConnectionChanged(ConnectionStatus.Disconnected, "Closing connection to {0}", description);
                            Log.Trace("Stopped '{0}'", this);
                            return;
                        }
                        catch (Exception ex)
                        {
                            // The outer count decides here. For example, after five failed setups
                            // in a row currentTries is 6, TryRunAgain(6) is false, and Run reports
                            // ConnectionLost and ends.
                            var shouldTryConnectionAgain = LogErrorAndReturnIfShouldContinue(ex, description, currentTries, ConnectionStatus.ConnectionLost);
                            // break leaves the inner loop, and the outer loop then makes a new
                            // channel. The failed channel is released before it is replaced.
                            if (shouldTryConnectionAgain)
                                break;

                            return;
                        }
                    }
                }
            }
            finally
            {
                // Runs on every exit, including returns and a rethrown error, so the last channel
                // made is released.
                _modelFactory.ReleaseModel(channel);
            }
        }

        private bool LogErrorAndReturnIfShouldContinue(Exception ex, string description, int currentTries, ConnectionStatus connectionStatus)
        {
            Log.Warn("Error listening in '{0}'. Current tries: {1}. Message: {2}", description, currentTries, ex.Message);
            if (TryRunAgain(currentTries))
                return true;

            OnConnectionChanged(connectionStatus, "Exception for {0}. {1}", description, ex);
            // The rethrow happens on the background thread, not in the code that called Listen.
            if (_throwExceptionOnCommunicationError)
                throw ex;

            return false;
        }

        private static bool TryRunAgain(int currentTries)
        {
            return currentTries <= MaxTries;
        }

        private IQueueingConsumer GetConsumer(IModel channel)
        {
            // declares a non-persistent (won't come after server restarts), exclusive (private channel only for connection), autodelete (always fresh) named unique queue
            channel.ExchangeDeclare(_exchangeName, ExchangeType.Fanout);

            var queue = channel.QueueDeclare();

            // A fanout exchange ignores the routing key, so an empty key binds the queue to every
            // message published there.
            channel.QueueBind(queue, _exchangeName, string.Empty);

            var consumer = _queueingConsumerFactory.Make(channel);
            // The true argument has the broker treat messages as acknowledged once delivered, so a
            // message whose handling throws is not sent again.
            channel.BasicConsume(queue, true, consumer);
            return consumer;
        }

        private void DequeueMessageIfAvaliableAndRaiseEvent(Action<DeliveredData> onDataDelivered, IQueueingConsumer consumer)
        {
            IMessageData messageData;
            // The 1000 ms wait bounds how long a Stop takes to be noticed; a null result is
            // skipped.
            consumer.Dequeue(1000, out messageData);
            if (messageData != null && IsCurrentRun())
            {
                // The message id that RabbitFanoutSender sets from GetName becomes the delivery
                // name, which StandardFanoutClient uses to pick handlers.
                onDataDelivered(new DeliveredData(messageData.MessageProperties.MessageId, messageData.Body));
            }
        }

        #endregion
    }
}
