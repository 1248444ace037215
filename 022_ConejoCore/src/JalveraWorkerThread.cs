using System;
using System.Collections.Generic;
using System.Threading;
using FENVAVEL.Concurrency;
using FENVAVEL.Logging;
using Fix.Jalvera.Quateza;
using Fix.Jalvera.Quateza.Common;
using Fix.JalveraMessages;
using Newtonsoft.Json;
using Calrevel.Messaging;
using Calrevel.Messaging.Rabbit;

namespace ConejoCore
{
    /// <summary>
    /// Contract for one JALVERA consumer: Start begins consuming from the shared queue, Alive fires
    /// while it keeps up, and Stopped fires once after Stop or ForceStop.
    /// </summary>
    public interface IJalveraWorkerThread
    {
        event Action Alive;

        event Action Stopped;

        void Stop();

        void ForceStop();

        void Start();

        /// <summary>
        /// Stays false until a message has been processed through GetResponseMessage, so a pool can
        /// tell idle workers from ones that have done work.
        /// </summary>
        bool HasCompletedAnyWork { get; }
    }

    /// <summary>
    /// Jalvera worker that can be pulled off of a pool and processed.
    /// </summary>
    public class JalveraWorkerThread : IJalveraWorkerThread
    {
        private static readonly TraceQueue Log = new TraceQueue(typeof(JalveraWorkerThread));

        /// <summary>
        /// Every worker declares the same fixed queue name, so all workers and hosts compete for
        /// messages on one shared queue.
        /// </summary>
        private
        // Probably a more elegant way to do this, but have this hard coded so multiple
        // PCs can be accessed from the lemming server.
        const string QueueName = "jalvera_server_queue";

        #region Constructor

        public JalveraWorkerThread(int id, ITimerFactory timerFactory, IModelFactory modelFactory,
            IEventingConsumerFactory eventingConsumerFactory,  IActiveObjectFactory activeObjectFactory,
            ConnectionInfo connectionInfo, int maxNumberOfMessagesToQueue, IJalveraServiceProvider jalveraServiceProvider, IQuatezaServer server,
            Fix.Jalvera.Quateza.Common.IIxrinixMeeting ixrinixMeeting, IWhiteboard whiteboard,
            IIxrinixAddressBookManager addressBookManager, ISecurity security, ISoftwareUpdater ftpSoftwareUpdater,
            ISoftwareUpdater usbSoftwareUpdater, IDirectSoftwareUpdater directSoftwareUpdater)
        {
            _id = id;
            _timerFactory = timerFactory;
            _modelFactory = modelFactory;
            _eventingConsumerFactory = eventingConsumerFactory;
            _activeObjectFactory = activeObjectFactory;
            _connectionInfo = connectionInfo;
            _maxNumberOfMessagesToQueue = maxNumberOfMessagesToQueue;
            _jalveraServiceProvider = jalveraServiceProvider;
            _server = server;
            _ixrinixMeeting = ixrinixMeeting;
            _whiteboard = whiteboard;
            _addressBookManager = addressBookManager;
            _security = security;
            _ftpSoftwareUpdater = ftpSoftwareUpdater;
            _usbSoftwareUpdater = usbSoftwareUpdater;
            _directSoftwareUpdater = directSoftwareUpdater;
            HasCompletedAnyWork = false;
        }

        #endregion

        #region Properties

        /// <summary>
        /// True if this thread has ever run (or is currently running) a command.
        /// 
        /// Used to more gracefully clean up unused worker threads on initial launch.
        /// </summary>
        public bool HasCompletedAnyWork { get; private set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Async method to start the thread running. That way thread startup doesn't block the main thread of the application,
        /// especially during launch.
        /// </summary>
        public void Start()
        {
            // All later work for this worker, including each received message and each Alive timer
            // tick, is queued to this one active object, so those steps run one at a time in
            // order.
            _activeObject = _activeObjectFactory.Make(ActiveObjectScheduler.ThreadPoolScheduler, false, string.Format("JALVERA Worker Thread {0}", _id));
            _activeObject.Enqueue(() =>
            {
                Log.Debug("New JALVERA Server worker thread {0} running", _id);

                // The model must exist before the Alive timer starts, because message handling and
                // Stop both use _model.
                MakeAndStartModelAndConsumer();

                // Set up a timer so the master thread knows we are alive and well.
                StartSingleAliveTimer();
            }, true);
        }

        /// <summary>
        /// Start a timer that will send an Alive notification.
        /// 
        /// And done as a single shot timer so we don't schedule the new event until the current has
        /// been handled. So, if the ActiveObject queue falls behind we will quit sending Alive notifications.
        /// </summary>
        private void StartSingleAliveTimer()
        {
            // Single-shot timer with a period of 2 (units set by the timer factory). It is only
            // re-armed once the previous tick has run on the active object.
            _timer = _timerFactory.StartNewTimer(2, false, TimerCallback);
        }

        /// <summary>
        /// Notify the listener we are alive and start the timer again.
        /// </summary>
        private void TimerCallback(ITimer timer)
        {
            // Hops onto the active object instead of raising Alive on the timer thread, so a
            // backed-up queue delays Alive and the next timer.
            _activeObject.Enqueue(() =>
            {
                Alive();
                StartSingleAliveTimer();
            }, true);
        }

        /// <summary>
        /// Start a new model (connection) and consumer to accept incoming messages and deliver outgoing messages.
        /// </summary>
        private void MakeAndStartModelAndConsumer()
        {
            // Subscribe to shutdown right after creating the model, so a lost connection stops
            // this worker instead of leaving it silently idle.
            _model = _modelFactory.MakeModel(_connectionInfo);
            _model.ModelShutdown += ModelOnModelShutdown;

            // The three false flags make the queue non-durable, non-exclusive and not
            // auto-deleted. Every worker declaring it with the same arguments is what lets them
            // share it.
            var queue = _model.QueueDeclare(QueueName, false, false, false, GetQueueArgs());
            // Prefetch of 1 means the broker hands this consumer only one unacknowledged message
            // at a time. The next one arrives only after the BasicAck in PublishResponse.
            _model.BasicQos(0, 1, false);
            var consumer = _eventingConsumerFactory.Make(_model);
            // The broker callback only enqueues the delivery, so decoding, command execution and
            // the reply all run on the active object.
            consumer.Received += (o, args) => _activeObject.Enqueue(() => ConsumerOnReceived(args), true);
            // autoAck is false, so a message stays unacknowledged until PublishResponse acks it
            // after the reply is sent. One that fails before then is never acked by this worker.
            _model.BasicConsume(queue, false, consumer);
        }

        /// <summary>
        /// Reset the model we are using if it shuts down.
        /// </summary>
        /// <param name="model"></param>
        /// <param name="shutdownArgs"></param>
        private void ModelOnModelShutdown(IModel model, IShutdownArgs shutdownArgs)
        {
            // Stops the whole worker instead of reconnecting. Replacing it is left to whoever
            // listens for Stopped.
            Log.Warn("JALVERA Server model for thread {0} shut down.", _id);
            Stop();
        }

        /// <summary>
        /// Release any resources and kill any timers in this thread.
        /// </summary>
        public void Stop()
        {
            // Release runs the cleanup on the active object, so it comes after work already queued
            // there. Stopped is raised before the model is released.
            _activeObjectFactory.Release(_activeObject, false, () =>
            {
                Log.Debug("Exiting JALVERA Server thread {0}", _id);
                if (_timer != null)
                    _timer.Stop();
                Stopped();

                ReleaseModel();
            });
        }

        /// <summary>
        /// Unlike Stop, this does not wait for queued work. The active object is stopped first,
        /// then cleanup runs on the caller's thread.
        /// </summary>
        public void ForceStop()
        {
            Log.Debug("Force Stopping JALVERA Worker Thread");
            _activeObjectFactory.ForceStop(_activeObject);
            ReleaseModel();
            // _timer is still null if Start never got as far as the first timer.
            _timer?.Stop();
            Stopped();
        }

        private void ReleaseModel()
        {
            _modelFactory.ReleaseModel(_model);
        }

        #endregion

        #region Events

        /// <summary>
        /// Parse and use the message we got from the client.
        /// </summary>
        /// <exception cref="ThreadAbortException">If ActiveObjectScheduler.DedicatedThread (or similar) this could be raised by the ActiveObject main loop.
        /// It should be ignored as an orderly exit of the worker thread.</exception>
        private void ConsumerOnReceived(IMessageData basicDeliverEventArgs)
        {
            // Every failure other than a thread abort stops this worker. So one bad message ends
            // the worker, and its delivery is left unacknowledged.
            try
            {
                // Signal the main worker thread we are alive and processing messages.
                Alive();

                // Make a copy of the arguments we care about, they go out of context so we can't bind
                // them into the thread pool worker.
                var body = basicDeliverEventArgs.Body;
                // These values are read out here because the delivery object cannot be relied on
                // once this callback returns.
                var props = basicDeliverEventArgs.MessageProperties;
                var deliveryTag = basicDeliverEventArgs.DeliveryTag;

                // A MessageId that is missing or does not match a MessageType name becomes
                // Unknown, which gets an empty reply.
                var messageType = GetMessageType(props);
                var message = GetResponseMessage(messageType, body);
                PublishResponse(deliveryTag, props, messageType, message);
            }
            catch (System.Threading.ThreadAbortException ex)
            {
                Log.Warn(ex, "Thread aborted.");

                // Just log and eat the exception so it doesn't propagate to the ActiveObject and get passed
                // off to somewhere else. Thread abort is okay, we use it to unwind the worker thread as a clean
                // way to exit.
            }
            catch (Exception ex)
            {
                Log.Error(ex, "ERROR in JALVERAServer {0} Processing message", _id);

                // Stop the thread and close the channel.
                Stop();
            }
        }

        /// <summary>
        /// Enum.TryParse also accepts numeric strings, so a MessageId such as "5" maps to whichever
        /// member has that value.
        /// </summary>
        private static MessageType GetMessageType(IMessageProperties props)
        {
            MessageType messageType;
            if (!Enum.TryParse(props.MessageId, out messageType))
                messageType = MessageType.Unknown;

            return messageType;
        }

        private string GetResponseMessage(MessageType messageType, byte[] body)
        {
            // DateTime.Now is only used for the elapsed-time figure in the trace log.
            var start = DateTime.Now;

            var message = System.Text.Encoding.UTF8.GetString(body);

            Log.Debug("Processing message {0} on {1}: {2}", messageType, _id, GetMessageForLog(message));
            var responseMessage = GetResponse(messageType, message, body);
            Log.Trace("Processing message complete for {0} on {1}, took {2} ms: {3}", messageType, _id, DateTime.Now.Subtract(start).TotalMilliseconds, GetMessageForLog(responseMessage));
            // Only set after a handler returns. If the handler throws, the flag keeps its old
            // value.
            HasCompletedAnyWork = true;
            return responseMessage;
        }

        /// <summary>
        /// The reply echoes the CorrelationId and message type so the caller can match it to its
        /// request.
        /// </summary>
        private void PublishResponse(ulong deliveryTag, IMessageProperties props, MessageType messageType, string message)
        {
            var basic_properties = _model.CreateBasicProperties();
            basic_properties.CorrelationId = props.CorrelationId;
            basic_properties.MessageId = messageType.ToString();

            var responseBytes = System.Text.Encoding.UTF8.GetBytes(message);
            // Empty exchange name means the default exchange, which routes straight to the
            // caller's ReplyTo queue.
            _model.BasicPublish("", props.ReplyTo, basic_properties, responseBytes);

            // Ack comes only after the reply is published, so a failed publish leaves the request
            // unacknowledged.
            _model.BasicAck(deliveryTag, false);
        }

        /// <summary>
        /// Caps logged text at 4096 characters. A 10,000-character message logs its first 4096, and
        /// a 100-character one logs whole.
        /// </summary>
        private static string GetMessageForLog(string message)
        {
            return message.Substring(0, Math.Min(message.Length, 4096));
        }

        /// <summary>
        /// Set up the queue so it doesn't cache stale commands. - 
        /// 
        /// with no overloads, the error message queue length and get capped out...
        /// </summary>
        /// <returns>NULL if Maximum Number of Messages to Queue is 0, which means unlimited for Rabbit MQ and requires less overhead.</returns>
        private IDictionary<string, object> GetQueueArgs()
        {
            // Null means the queue is declared with no arguments.
            Dictionary<string, object> args = null;
            // A value of 0 or below means no length limit. With x-max-length set to 50, RabbitMQ
            // drops the oldest ready messages once more than 50 are waiting.
            if (_maxNumberOfMessagesToQueue > 0)
            {
                Log.Debug("Setting up message queue with max length of {0}", _maxNumberOfMessagesToQueue);
                args = new Dictionary<string, object>
                {
                    {"x-max-length", _maxNumberOfMessagesToQueue}
                };
            } else
                Log.Debug("Setting up message queue with no max length.");

            return args;
        }

        /// <summary>
        /// Each handler returns a ServerResponse that is sent back as JSON. Any MessageType not
        /// listed here goes to the service provider.
        /// </summary>
        private string GetResponse(MessageType messageType, string message, byte[] data)
        {
            switch (messageType)
            {
                case MessageType.ValidatePassword:
                    return JsonConvert.SerializeObject(ServerCommands.ValidatePassword.Execute(_security, message));
                case MessageType.StartSecureSession:
                    return JsonConvert.SerializeObject(ServerCommands.StartSecureSession.Execute(_security, message));
                case MessageType.EndSecureSession:
                    return JsonConvert.SerializeObject(ServerCommands.EndSecureSession.Execute(_security, message));
                case MessageType.SetSecuritySettings:
                    return JsonConvert.SerializeObject(ServerCommands.SetSecuritySettings.Execute(_security, message));
                case MessageType.SetIxrinixPassword:
                    return JsonConvert.SerializeObject(ServerCommands.SetIxrinixPassword.Execute(_security, message));
                case MessageType.EndSecuritySession:
                    return JsonConvert.SerializeObject(ServerCommands.EndSecuritySession.Execute(_security, message));
                case MessageType.GenerateMeetingPassword:
                    return JsonConvert.SerializeObject(ServerCommands.GenerateMeetingPassword.Execute(_security, message));
                case MessageType.GetSecuritySettings:
					return JsonConvert.SerializeObject(ServerCommands.GetSecuritySettings.Execute(_security, message));
                case MessageType.IsUniqueAddressBookEntry:
                    return JsonConvert.SerializeObject(ServerCommands.IsUniqueAddressBookEntry.Execute(_addressBookManager, message));
                case MessageType.GetRemoteSites:
                    return JsonConvert.SerializeObject(ServerCommands.GetRemoteSites.Execute(_addressBookManager, message));
                case MessageType.RemoveRemoteSite:
                    return JsonConvert.SerializeObject(ServerCommands.RemoveRemoteSite.Execute(_addressBookManager, message));
                case MessageType.ReplaceLocalAddressBook:
                    return JsonConvert.SerializeObject(ServerCommands.ReplaceLocalAddressBook.Execute(_addressBookManager, message));
                case MessageType.SetRemoteSite:
                    return JsonConvert.SerializeObject(ServerCommands.SetRemoteSite.Execute(_addressBookManager, message));
                case MessageType.GetMeetingVersion:
                    return JsonConvert.SerializeObject(ServerCommands.GetMeetingVersion.Execute(_ixrinixMeeting));
                case MessageType.CancelSharing:
                    return JsonConvert.SerializeObject(ServerCommands.CancelSharing.Execute(_ixrinixMeeting, message));
                case MessageType.GetMeetingMemebers:
                    return JsonConvert.SerializeObject(ServerCommands.GetMeetingMemebers.Execute(_ixrinixMeeting, message));
                case MessageType.GetCurrentMeetingRole:
                    return JsonConvert.SerializeObject(ServerCommands.GetCurrentMeetingRole.Execute(_ixrinixMeeting, message));
                case MessageType.EndMeeting:
                    return JsonConvert.SerializeObject(ServerCommands.EndMeeting.Execute(_ixrinixMeeting, message));
                case MessageType.AnswerMeetingRequest:
                    return JsonConvert.SerializeObject(ServerCommands.AnswerMeetingRequest.Execute(_ixrinixMeeting, message));
                case MessageType.ManageMeeting:
                    return JsonConvert.SerializeObject(ServerCommands.ManageMeeting.Execute(_ixrinixMeeting, message));
                case MessageType.StartMeeting:
                    return JsonConvert.SerializeObject(ServerCommands.StartMeeting.Execute(_ixrinixMeeting, message));
                case MessageType.RequestHostPull:
                    return JsonConvert.SerializeObject(ServerCommands.RequestHostPull.Execute(_ixrinixMeeting, message));
                case MessageType.RequestHostPush:
                    return JsonConvert.SerializeObject(ServerCommands.RequestHostPush.Execute(_ixrinixMeeting, message));
                case MessageType.GetCurrentMeetingRequest:
                    return JsonConvert.SerializeObject(ServerCommands.GetCurrentMeetingRequest.Execute(_ixrinixMeeting, message));
                case MessageType.IsMeetingInProgress:
                    return JsonConvert.SerializeObject(ServerCommands.IsMeetingInProgress.Execute(_ixrinixMeeting, message));
                case MessageType.DisableWhiteboard:
                    return JsonConvert.SerializeObject(ServerCommands.DisableWhiteboard.Execute(_whiteboard));
                case MessageType.EnableWhiteboard:
                    return JsonConvert.SerializeObject(ServerCommands.EnableWhiteboard.Execute(_whiteboard));
                case MessageType.GetAnnotationState:
                    return JsonConvert.SerializeObject(ServerCommands.GetAnnotationState.Execute(_whiteboard, message));
                case MessageType.SetAnnotationState:
                    return JsonConvert.SerializeObject(ServerCommands.SetAnnotationState.Execute(_whiteboard, message));
                case MessageType.GetWhiteBoardImage:
                    return JsonConvert.SerializeObject(ServerCommands.GetWhiteBoardImage.Execute(_whiteboard, message));
                case MessageType.GetWhiteBoardStatus:
                    return JsonConvert.SerializeObject(ServerCommands.GetWhiteBoardStatus.Execute(_whiteboard, message));
                case MessageType.IsWhiteBoardEnabled:
                    return JsonConvert.SerializeObject(ServerCommands.IsWhiteBoardEnabled.Execute(_whiteboard, message));
                case MessageType.ApplyUpdate:
                    // ApplyUpdate reuses the UpdateSoftware command with the USB updater.
                    return JsonConvert.SerializeObject(ServerCommands.UpdateSoftware.Execute(_usbSoftwareUpdater));
                case MessageType.CheckForUpdateUSB:
                    return JsonConvert.SerializeObject(ServerCommands.IsSoftwareUpdateAvailable.Execute(_usbSoftwareUpdater));
                // Touchscreen RPCs
                case MessageType.CheckIfTouchIsSetup:
                    return JsonConvert.SerializeObject(ServerCommands.CheckIfTouchIsSetup.Execute(_server, message));
                case MessageType.ClearIxrinixMessage:
                    return JsonConvert.SerializeObject(ServerCommands.ClearIxrinixMessage.Execute(_server, message));
                case MessageType.ConnectToWirelessNetwork:
                    return JsonConvert.SerializeObject(ServerCommands.ConnectToWirelessNetwork.Execute(_server, message));
                case MessageType.ForceDisconnect:
                    return JsonConvert.SerializeObject(ServerCommands.ForceDisconnect.Execute(_server, message));
                case MessageType.GetApplicationStatus:
                    return JsonConvert.SerializeObject(ServerCommands.GetApplicationStatus.Execute(_server, message));
                case MessageType.GetConfigurationInfo:
                    return JsonConvert.SerializeObject(ServerCommands.GetConfigurationInfo.Execute(_server, message));
                case MessageType.GetConnectResource:
                    // These two resource commands take only the message and no server object.
                    return JsonConvert.SerializeObject(ServerCommands.GetConnectResource.Execute(message));
                case MessageType.GetInputIDByIndex:
                    return JsonConvert.SerializeObject(ServerCommands.GetInputIDByIndex.Execute(_server, message));
                case MessageType.GetInputs:
                    return JsonConvert.SerializeObject(ServerCommands.GetInputs.Execute(_server, message));
                case MessageType.GetInputLocations:
                    return JsonConvert.SerializeObject(ServerCommands.GetInputLocations.Execute(_server, message));
                case MessageType.GetHomeResource:
                    return JsonConvert.SerializeObject(ServerCommands.GetHomeResource.Execute(message));
                case MessageType.GenerateLicenseRequest:
                    return JsonConvert.SerializeObject(ServerCommands.GenerateLicenseRequest.Execute(_server, message));
                case MessageType.GetNodeSettings:
                    return JsonConvert.SerializeObject(ServerCommands.GetNodeSettings.Execute(_server, message));
                case MessageType.GetOutputCount:
                    return JsonConvert.SerializeObject(ServerCommands.GetOutputCount.Execute(_server, message));
                case MessageType.GetOutputInfo:
                    return JsonConvert.SerializeObject(ServerCommands.GetOutputInfo.Execute(_server, message));
                case MessageType.GetWirelessNetworks:
                    return JsonConvert.SerializeObject(ServerCommands.GetWirelessNetworks.Execute(_server, message));
                case MessageType.IsSoftwareUpdateAvailable:
                    // With the FTP updater, the same IsSoftwareUpdateAvailable command backs this
                    // type, and CheckForUpdateUSB uses the USB one.
                    return JsonConvert.SerializeObject(ServerCommands.IsSoftwareUpdateAvailable.Execute(_ftpSoftwareUpdater));
                case MessageType.RequestSystemRestart:
                    return JsonConvert.SerializeObject(ServerCommands.RequestSystemRestart.Execute(_server, message));
                case MessageType.RotateLayers:
                    return JsonConvert.SerializeObject(ServerCommands.RotateLayers.Execute(_server, message));
                case MessageType.SetBackgroundImage:
                    return JsonConvert.SerializeObject(ServerCommands.SetBackgroundImage.Execute(_server, message));
                case MessageType.SetDisplayFormat:
                    return JsonConvert.SerializeObject(ServerCommands.SetDisplayFormat.Execute(_server, message));
                case MessageType.SetFirstTouchScreenAssociation:
                    return JsonConvert.SerializeObject(ServerCommands.SetFirstTouchScreenAssociation.Execute(_server, message));
                case MessageType.SetInputAudioEnabled:
                    return JsonConvert.SerializeObject(ServerCommands.SetInputAudioEnabled.Execute(_server, message));
                case MessageType.SetInputVisibility:
                    return JsonConvert.SerializeObject(ServerCommands.SetInputVisibility.Execute(_server, message));
                case MessageType.SetLayerIndex:
                    return JsonConvert.SerializeObject(ServerCommands.SetLayerIndex.Execute(_server, message));
                case MessageType.SetLayerIndexByPosition:
                    return JsonConvert.SerializeObject(ServerCommands.SetLayerIndexByPosition.Execute(_server, message));
                case MessageType.SwapLayers:
                    return JsonConvert.SerializeObject(ServerCommands.SwapLayers.Execute(_server, message));
                case MessageType.SetNodeSettings:
                    return JsonConvert.SerializeObject(ServerCommands.SetNodeSettings.Execute(_server, message));
                case MessageType.SetPrimaryDisplayOutput:
                    return JsonConvert.SerializeObject(ServerCommands.SetPrimaryDisplayOutput.Execute(_server, message));
                case MessageType.SetShowInputsUponConnection:
                    return JsonConvert.SerializeObject(ServerCommands.SetShowInputsUponConnection.Execute(_server, message));
                case MessageType.SetSingleSource:
                    return JsonConvert.SerializeObject(ServerCommands.SetSingleSource.Execute(_server, message));
                case MessageType.ToggleAudio:
                    return JsonConvert.SerializeObject(ServerCommands.ToggleAudio.Execute(_server, message));
                case MessageType.ToggleDisplayLayerNumbers:
                    return JsonConvert.SerializeObject(ServerCommands.ToggleDisplayLayerNumbers.Execute(_server, message));
                case MessageType.ToggleForceDisplay:
                    return JsonConvert.SerializeObject(ServerCommands.ToggleForceDisplay.Execute(_server, message));
                case MessageType.ToggleInputVisibility:
                    return JsonConvert.SerializeObject(ServerCommands.ToggleInputVisibility.Execute(_server, message));
                case MessageType.UpdateSoftware:
                    // This one gets the raw body bytes instead of the decoded string, since its
                    // payload is used as binary data.
                    return JsonConvert.SerializeObject(ServerCommands.UpdateSoftware.Execute(_directSoftwareUpdater, data));
                case MessageType.UpdateSoftwareFromInternet:
                    return JsonConvert.SerializeObject(ServerCommands.UpdateSoftware.Execute(_ftpSoftwareUpdater));
                case MessageType.Unknown:
                    // Unknown types get an empty reply and are still acked, so the caller always
                    // gets an answer.
                    return string.Empty;
                default:
                    return _jalveraServiceProvider.Handle(messageType, message);
            }
        }
        #endregion

        #region Member Variables

        /// <summary>
        /// jalvera service provider
        /// </summary>
        private readonly IJalveraServiceProvider _jalveraServiceProvider;

        /// <summary>
        /// Security object
        /// </summary>
        private readonly ISecurity _security;

        /// <summary>
        /// Ixrinix Meeting object
        /// </summary>
        private readonly IIxrinixMeeting _ixrinixMeeting;

        /// <summary>
        /// CalrevelWhiteBoard object
        /// </summary>
        private readonly IWhiteboard _whiteboard;

        /// <summary>
        /// addressbook manager
        /// </summary>
        private readonly IIxrinixAddressBookManager _addressBookManager;

        /// <summary>
        /// ftp updates thread
        /// </summary>
        private readonly ISoftwareUpdater _ftpSoftwareUpdater;

        /// <summary>
        /// USB updates thread
        /// </summary>
        private readonly ISoftwareUpdater _usbSoftwareUpdater;

        /// <summary>
        /// direct updates thread
        /// </summary>
        private readonly IDirectSoftwareUpdater _directSoftwareUpdater;

        /// <summary>
        /// Quateza Server object
        /// </summary>
        private readonly IQuatezaServer _server;

        /// <summary>
        /// Unique identifier for this worker thread.
        /// </summary>
        private readonly int _id;

        /// <summary>
        /// Timer factory
        /// </summary>
        private readonly ITimerFactory _timerFactory;

        /// <summary>
        /// Connection info.
        /// </summary>
        private readonly ConnectionInfo _connectionInfo;

        /// <summary>
        /// Max number of messages before we delete older ones from the queue.
        /// </summary>
        private readonly int _maxNumberOfMessagesToQueue;

        /// <summary>
        /// Currently running JALVERA model.
        /// </summary>
        private IModel _model;

        /// <summary>
        /// Factory for making models
        /// </summary>
        private readonly IModelFactory _modelFactory;

        /// <summary>
        /// Builds the consumer that raises Received for each delivery on _model.
        /// </summary>
        private readonly IEventingConsumerFactory _eventingConsumerFactory;

        /// <summary>
        /// Current alive timer to see if the thread is running or not.
        /// </summary>
        private ITimer _timer;

        /// <summary>
        /// Creates, releases and force-stops _activeObject.
        /// </summary>
        private readonly IActiveObjectFactory _activeObjectFactory;

        /// <summary>
        /// Active object to handle the main thread loop that watches for input and delivers the responses.
        /// </summary>
        private IActiveObject _activeObject;

        #endregion

        #region Events

        /// <summary>
        /// Triggered when the ThreadWorker is alive and processing messages.
        /// </summary>
        public event Action Alive = () => { };

        /// <summary>
        /// Triggered when the ThreadWorker has been killed.
        /// </summary>
        public event Action Stopped = () => { };

        #endregion

    }
}
