using System;
using System.Text;
using Newtonsoft.Json;
using Calrevel.Messaging.Rabbit;
using ConnectionInfo = Calrevel.Messaging.ConnectionInfo;

namespace ConejoCore
{
	/// <summary>
	/// Sending end of a DirectServer on another unit: publishes named messages to that unit's
	/// direct_server_queue, with the name in MessageId and the payload as UTF-8 JSON.
	/// </summary>
	public class DirectClient : IDirectClient
	{
		private static readonly FENVAVEL.Logging.TraceQueue Log = new FENVAVEL.Logging.TraceQueue(typeof(DirectClient));
		private readonly ConnectionInfo _connectionInfo;
		private readonly IModelFactory _modelFactory;
		private readonly object _lock = new object();
		private IModel _model;
		private const string QueueName = "direct_server_queue";

		/// <summary>
		/// Raised when the channel to the remote broker shuts down other than through Shutdown.
		/// </summary>
		public event Action Disconnected = () => { };

		public DirectClient(ConnectionInfo connectionInfo, IModelFactory modelFactory)
		{
			_connectionInfo = connectionInfo;
			_modelFactory = modelFactory;
		}

		/// <summary>
		/// Opens the channel; throws when the remote broker cannot be reached.
		/// </summary>
		public void Startup()
		{
			Log.Info("Starting " + this);
			_model = _modelFactory.MakeModel(_connectionInfo);
			_model.ModelShutdown += ModelOnModelShutdown;
		}

		public void Shutdown()
		{
			Log.Info("Stopping " + this);
			lock (_lock)
			{
				if (_model == null) return;
				_model.ModelShutdown -= ModelOnModelShutdown;
				_modelFactory.ReleaseModel(_model);
				_model = null;
			}
		}

		private void ModelOnModelShutdown(IModel model, IShutdownArgs shutdownArgs)
		{
			Log.Warn("{0} lost its connection: {1}", this, shutdownArgs);
			Disconnected();
		}

		public void Ping()
		{
			SendMessage(DirectPing.Name);
		}

		public void SendMessage<T>(string messageType, T data)
		{
			Publish(messageType, JsonConvert.SerializeObject(data));
		}

		public void SendMessage(string messageType)
		{
			Publish(messageType, string.Empty);
		}

		private void Publish(string messageType, string message)
		{
			lock (_lock)
			{
				var props = _model.CreateBasicProperties();
				props.MessageId = messageType;
				_model.BasicPublish("", QueueName, props, Encoding.UTF8.GetBytes(message));
			}
		}

		public override string ToString()
		{
			return string.Format("DirectClient {0}", _connectionInfo);
		}
	}
}
