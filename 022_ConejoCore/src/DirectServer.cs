/*
 * Consumes messages from one queue on a background worker and dispatches each by its message id to
 * a registered handler, decoding the UTF-8 body as JSON for typed handlers. Messages whose id has
 * no handler are held per id, trimmed to the configured count, and replayed in arrival order when
 * a handler for that id is registered. The worker thread and registering callers share the handler
 * and pending dictionaries, each guarded by a lock on the dictionary itself. Start must run before
 * anything is consumed; Stop clears the handlers when a worker exists, so a second Start leaves
 * only handlers registered afterwards.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Calrevel.Messaging.Rabbit;
using ConnectionInfo = Calrevel.Messaging.ConnectionInfo;

namespace ConejoCore
{
	public class DirectServer : IDirectServer
	{
		private static readonly FENVAVEL.Logging.TraceQueue Log = new FENVAVEL.Logging.TraceQueue(typeof(DirectServer));
		private readonly ConnectionInfo _connectionInfo;
		private readonly IModelFactory _modelFactory;
		private readonly IQueueingConsumerFactory _queueingConsumerFactory;
		/// <summary>
		/// Cleared by Stop or by a faulted current worker; both the loop and GetMessage check it.
		/// </summary>
		private bool _isRunning;
		private BackgroundWorker _workerThread;
		/// <summary>
		/// Handlers keyed by message id; also the lock object for every access to it.
		/// </summary>
		private readonly Dictionary<string, ITask> _actions;
		/// <summary>
		/// Messages that arrived before their handler existed, keyed by message id, oldest first.
		/// </summary>
		private readonly Dictionary<string, List<UnprocessedMessage>> _unprocessedMessages;
		private const string QueueName = "direct_server_queue";


		/// <summary>
		/// A positive value caps the broker queue and each pending list; zero or less drops every
		/// held message at once.
		/// </summary>
		private readonly int _maxNumberOfMessagesToQueue;

		public DirectServer( ConnectionInfo connectionInfo, IModelFactory modelFactory, IQueueingConsumerFactory queueingConsumerFactory, int maxNumberOfMessagesToQueue)
		{
			_connectionInfo = connectionInfo;
			_maxNumberOfMessagesToQueue = maxNumberOfMessagesToQueue;
			_modelFactory = modelFactory;
			_queueingConsumerFactory = queueingConsumerFactory;
			_actions = new Dictionary<string, ITask>();
			_unprocessedMessages = new Dictionary<string, List<UnprocessedMessage>>();

			// Setup a heartbeat that doesn't actually do anything.
            Register(DirectPing.Name, () =>
			                          {
                                      });
		}

		/// <summary>
		/// A message id's whole list is dropped only when every message in it is older than the
		/// cutoff, so one newer message keeps the list. ToList copies the entries so removal inside
		/// the loop does not break enumeration.
		/// </summary>
		public void FlushPendingMessagesOlderThan(DateTime latestReceivedTimeToKeep)
		{
			lock (_unprocessedMessages)
			{
				foreach (var unprocessedMessageName in _unprocessedMessages.ToList()
					.Where(unprocessedMessageName => unprocessedMessageName.Value.All(m => m.Received < latestReceivedTimeToKeep)))
				{
					Log.Warn("Removing {0} stale message(s) for '{1}'", unprocessedMessageName.Value.Count, unprocessedMessageName.Key);
					_unprocessedMessages.Remove(unprocessedMessageName.Key);
				}
			}
		}

		public void Register(string messageName, Action work)
		{
			RegisterTaskAndProcessPendingMessages(messageName, MakeTask(work));
		}

		public void Register<T>(string messageName, Action<T> work)
		{
			RegisterTaskAndProcessPendingMessages(messageName, MakeTask(work));
		}

		/// <summary>
		/// The handler is added before the replay, so messages arriving meanwhile go straight to
		/// it, possibly while the replay runs. A duplicate name makes Add throw, which is logged
		/// and leaves the existing handler and its pending messages untouched. A throw during
		/// replay ends the batch, and the rest is lost because it was already taken out of the
		/// store.
		/// </summary>
		private void RegisterTaskAndProcessPendingMessages(string messageName, ITask task)
		{
			try
			{
				Log.Debug("Registering message name '{0}'", messageName);
				lock (_actions)
				{
					_actions.Add(messageName, task);
				}
				ProcessPendingMessages(messageName, task);
			}
			catch (Exception ex)
			{
				Log.Error(ex, "Error registering message '{0}'", messageName);
			}
		}

		public void Unregister(string messageName)
		{
			lock (_actions)
			{
				Log.Trace("Unregistering '{0}'", messageName);
				_actions.Remove(messageName);
			}
		}

		/// <summary>
		/// Any previous worker is cancelled first; it leaves its loop at its next check, while the
		/// new one runs with _isRunning set.
		/// </summary>
		public void Start()
		{
			Stop();
			Log.Info("Starting " + this);
			_isRunning = true;
            _workerThread = new BackgroundWorker();
            _workerThread.WorkerSupportsCancellation = true;
            _workerThread.DoWork += workerThread_DoWork;
            _workerThread.RunWorkerCompleted += workerThread_RunWorkerCompleted;
            _workerThread.RunWorkerAsync();
		}

		/// <summary>
		/// Only a faulted worker is logged, and _isRunning is cleared only when the sender is still
		/// the current worker, so a replaced worker cannot stop a newer one.
		/// </summary>
		private void workerThread_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			if (e.Error == null) return;
			Log.Error(e.Error, "ERROR in DirectServer worker; no longer consuming messages");
			if (sender == _workerThread) _isRunning = false;
		}

		private static ITask MakeTask(Action task)
		{
			return new ParameterlessTask(task);
		}

		private static ITask MakeTask<T>(Action<T> task)
		{
			return new JsonTask<T>(task);
		}

		/// <summary>
		/// Cancellation is only requested; the worker leaves its loop after its current dequeue
		/// wait.
		/// </summary>
		public void Stop()
		{
            Log.Info("Stopping " + this);
            _isRunning = false;
		    if (_workerThread == null) return;

		    if (_workerThread.WorkerSupportsCancellation) _workerThread.CancelAsync();
		    _workerThread.Dispose();
		    _workerThread = null;

			lock (_actions)
			{
				_actions.Clear();
			}
		}

		private void workerThread_DoWork(object sender, DoWorkEventArgs e)
		{


			IModel model = _modelFactory.MakeModel(_connectionInfo);
			try
			{
				IQueue queue = model.QueueDeclare(QueueName, false, false, false, GetQueueArgs());
				model.BasicQos(0, 1, false);
				var consumer = _queueingConsumerFactory.Make(model);
                model.BasicConsume(queue, false, consumer);
				while (_isRunning && !((BackgroundWorker)sender).CancellationPending)
				{
					IMessageData messageData;
					// A timeout, or a message taken after stopping, goes back to the loop check.
					if (!GetMessage(consumer, out messageData))
						continue;

					var bytes = messageData.Body;
					var props = messageData.MessageProperties;

					try
					{
						// The message id selects the handler.
						var type = props.MessageId;
						var msg = Encoding.UTF8.GetString(bytes);

						if( type != DirectPing.Name)
							Log.Debug("Processing message {0}.", type);
						ProcessMessage(type, msg);
					}
					catch (Exception ex)
					{
						Log.Error(ex, "ERROR in DirectServer Processing message");
					}
					finally
					{
						// Messages that throw, or are held as pending, are acknowledged too.
						model.BasicAck(messageData.DeliveryTag, false);
					}
				}
			}
			finally
			{
				// Released even when setup throws; that exception ends the worker and reaches
				// RunWorkerCompleted.
				_modelFactory.ReleaseModel(model);
			}
		}

		private bool GetMessage( IQueueingConsumer consumer, out IMessageData messageData)
		{
			if (!consumer.Dequeue(1000, out messageData))
				return false;

			return _isRunning;
		}

		

		/// <summary>
		/// Example: a cap of 500 gives {x-max-length: 500}; zero or less returns null, so the queue
		/// gets no length argument.
		/// </summary>
		private IDictionary<string, object> GetQueueArgs()
		{
			Dictionary<string, object> queueArgs = null;

			if (_maxNumberOfMessagesToQueue > 0)
			{
				Log.Debug("Setting up message queue with max length of {0}", _maxNumberOfMessagesToQueue);
				queueArgs = new Dictionary<string, object> {{"x-max-length", _maxNumberOfMessagesToQueue}};
			}
			else
				Log.Debug("Setting up message queue with no max length.");

			return queueArgs;
		}

		/// <summary>
		/// The handler is looked up once without the pending lock, then again under it, so a
		/// handler registered in between is used rather than leaving the message in a store that
		/// registration has already drained. Pending is always locked before actions here.
		/// </summary>
		private void ProcessMessage(string messageType, string message)
		{
			ITask task;
			lock (_actions)
			{
				_actions.TryGetValue(messageType, out task);
			}

			if (task == null)
			{
				lock (_unprocessedMessages)
				{
					lock (_actions)
					{
						_actions.TryGetValue(messageType, out task);
					}
					if (task == null)
					{
						List<UnprocessedMessage> messages;
						_unprocessedMessages.TryGetValue(messageType, out messages);
						if (messages == null)
						{
							messages = new List<UnprocessedMessage>();
							_unprocessedMessages.Add(messageType, messages);
						}

						messages.Add(new UnprocessedMessage(message));
						// Oldest go first: with a cap of 3, a fourth message removes the first,
						// leaving the newest three.
						if (messages.Count > _maxNumberOfMessagesToQueue)
							messages.RemoveAt(0);
						Log.Warn("No handler found for '{0}'. Holding on to message. Current pending message count: {1}", messageType, messages.Count);
					}
				}
				if (task == null)
					return;
			}

			// Runs outside all locks, so a slow handler blocks no registration; exceptions reach
			// the worker's catch.
			task.Run(message);
		}

		/// <summary>
		/// The list is taken out under the lock and replayed outside it, so new pending messages
		/// for the id start a fresh list.
		/// </summary>
		private void ProcessPendingMessages(string messageType, ITask task)
		{
			List<UnprocessedMessage> messages;
			lock (_unprocessedMessages)
			{
				_unprocessedMessages.TryGetValue(messageType, out messages);
				if (messages != null)
					_unprocessedMessages.Remove(messageType);
			}
			if (messages == null) return;
			Log.Debug("Processing {0} pending message(s) for '{1}'", messages.Count, messageType);
			foreach (var unprocessedMessage in messages)
				task.Run(unprocessedMessage.Data);
		}

		public override string ToString()
		{
			return string.Format("DirectServer {0}", _connectionInfo);
		}

		private interface ITask
		{
			void Run(string message);
		}

		private class JsonTask<T> : ITask
		{
			private readonly Action<T> _run;

			public JsonTask(Action<T> run)
			{
				_run = run;
			}

			/// <summary>
			/// A body that fails to deserialize throws before the handler runs.
			/// </summary>
			public void Run(string message)
			{
				_run(JsonConvert.DeserializeObject<T>(message));
			}
		}

		private class ParameterlessTask : ITask
		{
			private readonly Action _run;

			public ParameterlessTask(Action run)
			{
				_run = run;
			}

			/// <summary>
			/// The body is ignored.
			/// </summary>
			public void Run(string message)
			{
				_run();
			}
		}

		private class UnprocessedMessage
		{
			public DateTime Received { get; private set; }
			public string Data { get; private set; }

			public UnprocessedMessage(string data)
			{
				Data = data;
				// Local time, compared with the cutoff given to FlushPendingMessagesOlderThan.
				Received = DateTime.Now;
			}
		}
	}
}
