/*
 * Manages screen projector clients as inputs: it accepts them over a TCP messenger on port 50150,
 * gives each a video and audio port pair, and creates, tracks and removes their inputs.
 * DispatchMessageReceived routes incoming messages to handlers, which look clients up by SourceId
 * in _clients, the shared list guarded by locking on itself. A one-second timer drops clients
 * whose last keep-alive is more than ten seconds old. Every removal path ends in RemoveClient,
 * which shuts the input down, tells the client and raises InputRemoved.
 */
using FENVAVEL.Logging;
using Fix.Jalvera.Quateza;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using Calrevel.Quateza.ScreenProjector.LegacyListener;
using Calrevel.Quateza.ScreenProjector.Messaging;
using Calrevel.Net.Acceptor;
using Calrevel.Quateza.ScreenProjector.ScreenProjectorInput;
using Calrevel.Quateza.ScreenProjector.Messaging.Messages;
using System.Net;
using FENVAVEL.Inputs;
using Calrevel.Quateza.ScreenProjector.Messaging.Messenger;
using Calrevel.Quateza.ScreenProjector.Messaging.MessageFactory;
using Calrevel.Net.PeerConnection;
using Calrevel.Quateza.ScreenProjector.ScreenProjectorInput.H264SourceFactory;
using Calrevel.Net.Framing.FramerFactory;
using Calrevel.Quateza.ScreenProjector.ScreenProjectorInputFactory;

namespace Calrevel.Quateza.ScreenProjector
{
	public class ScreenProjectorInputProvider : IInputProvider
	{
		#region Data
		private static readonly TraceQueue Log = new TraceQueue("Calrevel.Quateza.ScreenProjector.ScreenProjectorInputProvider");

		/// <summary>
		/// Aribitrary limit
		/// </summary>
		private readonly int _maxInputCount;
		
		/// <summary>
		/// Video ports run in steps of two from 50152 to 50198; each audio port is the video port
		/// plus one.
		/// </summary>
		private readonly int _maxVideoPort;
		private readonly int _startVideoPort;

		public IMessenger Messenger { get; set; }
		public IScreenProjectorInputFactory ScreenProjectorInputFactory { get; set; }

		private readonly List<IScreenProjectorInput> _clients;
		private string _name = string.Empty;
		private readonly int _clientTimeoutSeconds;
		private string _password;
		private ISecurity _security;
		private List<ILegacyListener> _legacyListeners;
		private Timer _timer;
		/// <summary>
		/// Starts two below _startVideoPort, so the first step of the first scan lands on 50152.
		/// </summary>
		private int _lastPortAssigned;
		#endregion Data

		#region Constructor(s)
		public ScreenProjectorInputProvider( ISecurity security, int maxInputCount = 5 )
		{
			if ( security == null )
			{
				throw new ArgumentNullException();
			}
			this._security = security;
			this._maxInputCount = maxInputCount;
			_clientTimeoutSeconds = 10;
			_clients = new List<IScreenProjectorInput>();

			#region Messaging

			// Create TCP Peer Connection objects
			var messageFactory = new DefaultMessageFactory();
			// Messages travel over TCP with length-prefixed framing.
			var peerConnectionFactory = new TcpPeerConnectionFactory(new Calrevel.Net.Framing.FramerFactory.LengthPrefixFramerFactory());
			var acceptor = new TcpAcceptor(peerConnectionFactory);
			var connector = new Calrevel.Net.Connector.TcpConnector(peerConnectionFactory);
			Messenger = new TcpEndpointPeerConnectionMessenger(messageFactory, acceptor, connector);

			// Create packetizer system
			var switchH264SourceFactory = new SwitchH264SourceFactory(acceptor);
			this.ScreenProjectorInputFactory = new DefaultScreenProjectorInputFactory(switchH264SourceFactory);

			_legacyListeners = new List<ILegacyListener>();

			_legacyListeners.Add(new NetworkCommunicationFactoryLegacyListener());

			#endregion

			// Create and configure a timer for disconnecting clients that time out
			_timer = new Timer();
			_startVideoPort = 50152;
			_lastPortAssigned = ( _startVideoPort - 2 );
			_maxVideoPort = _startVideoPort + 46;
		}

		#endregion Constructor(s)

		#region Interface implementation of IInputProvider

		public event InputAddedHandler InputAdded;

		public event InputRemovedHandler InputRemoved;

		public bool AllowNewInputs { get; set; }

		/// <summary>
		/// A null name is ignored and the previous name is kept; the name starts empty.
		/// </summary>
		public void SetName( string name )
		{
			if ( name != null )
			{
				this._name = name;
			}
		}

		/// <summary>
		/// Only whether the value is empty matters. A non-empty password turns on validation
		/// through ISecurity in HandleConnectionRequest; the stored text is never compared itself.
		/// </summary>
		public void SetPassword( string newPassword )
		{
			this._password = newPassword;
		}

		/// <summary>
		/// Returns a copy taken under the lock, so callers can enumerate it while clients are added
		/// or removed.
		/// </summary>
		public IEnumerable<IInput> GetCurrentInputs()
		{
			lock ( _clients )
			{
				return _clients.ToList();
			}
		}

		public void AddMembershipIntoMGrp( IPAddress address )
		{
			// no op
		}

		public void DropMembershipFromMGrp( IPAddress address )
		{
			// no op
		}

		public bool IsRunning { get; private set; }

		public bool Startup()
		{
			try
			{

				// Start handling Messages from ScreenProjectorClients
				Messenger.MessageReceived -= DispatchMessageReceived;
				// Removing the handler before adding it keeps one subscription if Startup runs
				// more than once; the timer handler below is treated the same way.
				Messenger.MessageReceived += DispatchMessageReceived;
				Messenger.StartListening( 50150 );

				foreach ( var listener in _legacyListeners )
				{
					// The legacy listener uses the same port number as the messenger, but over
					// UDP.
					listener.Start();
				}

				// Keep an eye out for our clients. They need to tell us they're still there, otherwise we assume they died. 
				_timer.Interval = 1000;
				_timer.Elapsed -= _timer_Elapsed;
				_timer.Elapsed += _timer_Elapsed;
				_timer.AutoReset = true;
				_timer.Start();

				// IsRunning becomes true only when every step above succeeded; any exception is
				// logged and leaves it false.
				IsRunning = true;
			}
			catch ( Exception e )
			{
				Log.Error( e, "Failed to start." );
			}

			return IsRunning;
		}

		private void _timer_Elapsed( object sender, ElapsedEventArgs e )
		{
			// Make a shaddow copy in case the list is disposed of while we are enumerating it
			List<IScreenProjectorInput> clients;
			lock ( _clients )
			{
				clients = _clients.ToList();
			}

			// With a 10 second timeout, a client last seen 11 seconds ago is dropped and one seen
			// 9 seconds ago is kept.
			var expiredTime = DateTime.Now.AddSeconds( -1 * _clientTimeoutSeconds );

			var expiredClients = clients.Where( c => c.LastActivity < expiredTime ).ToList();
			if ( expiredClients.Count == 0 )
			{
				return; // no clients timed out
			}
			// The lock is re-entrant, so RemoveClient can take it again. A client already removed
			// by another path is skipped, because RemoveClient returns when List.Remove finds
			// nothing.
			lock ( _clients )
			{
				Log.Warn( "Dropping {0} client(s) because they've timed out: {1}", expiredClients.Count,
					string.Join( ", ", expiredClients.Select( c => c.Name )
						.ToArray() ) );

				foreach ( var client in expiredClients )
				{
					RemoveClient( client );
				}
			}
		}

		/// <summary>
		/// Stops new messages and UDP replies before removing clients; each removed client is sent
		/// a ConnectionTerminated message. The timer is not stopped here.
		/// </summary>
		public void Shutdown()
		{
			IsRunning = false;
			Messenger.StopListening();

			foreach ( var listener in _legacyListeners )
			{
				listener.Stop();
			}

			lock ( _clients )
			{
				foreach ( var client in _clients.ToList() )
				{
					RemoveClient( client );
				}
			}
		}

		public void SetScreenProjectorProtocol( Calrevel.Quateza.Inputs.Video.Protocol protocol )
		{
			// Any protocol other than H265 falls back to the H264 messaging protocol; the chosen
			// value goes out in every ConnectionResponse.
			switch ( protocol )
			{
				case Calrevel.Quateza.Inputs.Video.Protocol.H264:
					ScreenProjectorProtocol = Messaging.Protocol.SPP_4_5_H264;
					break;
				case Calrevel.Quateza.Inputs.Video.Protocol.H265:
					ScreenProjectorProtocol = Messaging.Protocol.SPP_4_8_H265;
					break;
				default:
					ScreenProjectorProtocol = Messaging.Protocol.SPP_4_5_H264;
					break;
			}
		}

		public Messaging.Protocol ScreenProjectorProtocol { get; set; }

		public int ScreenProjectorBitRate { get; set; }

		#endregion Interface implementation of IInputProvider

		#region Private Methods

		private void DispatchMessageReceived( IMessage message )
		{
			// Message ids without a case are ignored.
			switch ( message.Id )
			{
				case MessageIds.ConnectionRequest:
					HandleConnectionRequest( message );
					break;
				case MessageIds.ConnectionAliveRequest:
					HandleConnectionAliveRequest( message );
					break;
				case MessageIds.ConnectionTerminated:
					HandleConnectionTerminated( message );
					break;
				case MessageIds.VolumeUpdate:
					HandleVolumeUpdate( message );
					break;
				case MessageIds.VideoStreamRestarted:
					HandleVideoStreamRestarted( message );
					break;
			}
		}

		private void HandleVideoStreamRestarted( IMessage message )
		{
			var client = GetClient( message );
			if ( client != null )
			{
				client.ResetNetworkMetricTracking();
			}
		}

		private void HandleVolumeUpdate( IMessage message )
		{
			// The cast rejects a message whose Id says VolumeUpdate but whose type does not match.
			var volumeUpdateMessage = message as VolumeUpdateMessage;
			if ( volumeUpdateMessage == null )
			{
				Log.Warn( "Got invalid VolumeUpdate message." );
				return;
			}

			ChangeClientVolume( message, volumeUpdateMessage.Volume );
		}

		private void HandleConnectionTerminated( IMessage message )
		{
			RemoveClient( message );
		}

		private void HandleConnectionAliveRequest( IMessage message )
		{
			var client = GetClient( message );
			if ( client == null )
			{
				Log.Warn( "Received ConnectionAliveRequest from unknown client" );
				return;
			}

			// Note msg from client
			client.LastActivity = DateTime.Now;

			var alive = new Calrevel.Quateza.ScreenProjector.Messaging.Messages.ConnectionAliveMessage();
			CopyMessageInfo( message, alive );
			this.Messenger.SendMessageAsync( alive );
		}

		/// <summary>
		/// Only SourceId is copied, and it is the field GetClient and the client use to match
		/// messages.
		/// </summary>
		private IMessage CopyMessageInfo( IMessage source, IMessage destination )
		{
			destination.SourceId = source.SourceId;

			return destination;
		}

		private IMessage CopyMessageInfo( IScreenProjectorInput source, IMessage destination )
		{
			destination.SourceId = source.SourceId;

			return destination;
		}

		private void HandleConnectionRequest( IMessage genericMessage )
		{
			// A message with the ConnectionRequest id but another type is dropped without a reply.
			var message = genericMessage as ConnectionRequestMessage;
			if ( message == null )
			{
				return;
			}

			// With no password set, every request goes straight to the admission checks. With one
			// set, a failed validation gets an IncorrectPassword response and no client is added.
			if ( !IsSecurityOn() )
			{
				SendConnectionResponseMessage( message );
				return;
			}

			if ( this._security.ValidateEncryptedPassword( message.EncryptedPassword, Fix.Jalvera.Quateza.Common.SecuritySessionType.ViewOnly ) )
			{
				SendConnectionResponseMessage( message );
				return;
			}

			var response = MakeConnectionResponseMessage( genericMessage );
			response.Status = MessageStatus.IncorrectPassword;
			this.Messenger.SendMessageAsync( response );
		}

		private bool IsSecurityOn()
		{
			return !string.IsNullOrEmpty( this._password );
		}

		private void SendConnectionResponseMessage( ConnectionRequestMessage message )
		{
			ConnectionResponseMessage response;
			lock ( _clients )
			{
				// In case the client is confused about previous connection stats
				RemoveClient( message );

				// Counting after the removal above means a client that reconnects does not count
				// against the limit.
				int clientCount = _clients.Count;
				response = MakeConnectionResponseMessage( message );

				// All three conditions must hold. A request with another version gets
				// IncompatibleVersion even when the server is also full; only a matching version
				// can get ServerBusy.
				if ( ( clientCount < _maxInputCount ) &&
				     ( this.AllowNewInputs ) &&
				     ( message.Version == MessagingVersions.Messaging3_0 ) )
				{
					response.Status = MessageStatus.Accepted;
					// The port is chosen while the lock is held, which GetNextClientVideoPort
					// needs because it reads _clients without locking.
					response.StreamPort = GetNextClientVideoPort();
					AddClient( message.Source, response.StreamPort, message.SourceId, message.Name, message.IncludesAudio );
				}
				else
				{
					if ( message.Version != MessagingVersions.Messaging3_0 )
					{
						response.Status = MessageStatus.IncompatibleVersion;
						Log.Info( "Connection denied. We only allow Messaging Version {0}.", MessagingVersions.Messaging3_0 );
					}
					else
					{
						response.Status = MessageStatus.ServerBusy;
						Log.Info( "Connection denied. Number of clients:{0} AllowNewInputs:{1}.", clientCount, this.AllowNewInputs );
					}
				}
			}
			// The response is sent after the lock is released, by which time AddClient has already
			// started the new input.
			Messenger.SendMessageAsync( response );
		}

		private ConnectionResponseMessage MakeConnectionResponseMessage( IMessage message )
		{
			var response = new ConnectionResponseMessage();
			CopyMessageInfo( message, response );
			response.Name = this._name;
			response.Protocol = ScreenProjectorProtocol;
			response.BitRate = ScreenProjectorBitRate;
			return response;
		}

		/// <summary>
		/// Scans from the last assigned port in steps of two, wrapping to 50152 after passing
		/// 50198, for at most (50198 - 50152) / 2 = 23 steps. It returns 0 when every port tried is
		/// in use. For example, if 50152 and 50154 are taken and 50154 was assigned last, the first
		/// step tries 50156 and returns it.
		/// </summary>
		private int GetNextClientVideoPort()
		{
			var usedPorts = _clients.Select( client => client.LocalPort )
				.ToList();

			// Find an available port
			int port = _lastPortAssigned;
			for ( int i = ( _maxVideoPort - _startVideoPort ) / 2; i-- > 0; )
			{
				port += 2; // cycle through the video ports
				if ( port > _maxVideoPort )
				{
					port = _startVideoPort;
				}
				if ( !usedPorts.Contains( port ) )
				{
					// Got a good port
					_lastPortAssigned = port;
					return port;
				}
			}

			return 0;
		}

		/// <summary>
		/// Creates and adds a client
		/// </summary>
		/// <param name="mediaSource"></param>
		/// <returns>The new client created or null</returns>
		private IScreenProjectorInput AddClient( MediaSource mediaSource, int localPort, string sourceId, string name, bool supportAudio )
		{
			// The audio port is the video port plus one, for example 50152 and 50153.
			var newClient = ScreenProjectorInputFactory.MakeScreenProjectorInput( mediaSource, localPort,
				localPort + 1, sourceId, name, supportAudio );

			// The handler is attached before Startup, but the input joins the list only
			// afterwards. A connected status reported before the Add reaches RaiseInputAdded,
			// which finds no entry and raises nothing.
			newClient.InputStatusChanged += HandleClientOnIsInputConnectedChanged;
			newClient.Startup();

			lock ( _clients )
			{
				_clients.Add( newClient );
			}

			Log.Info( "Added " + newClient );

			return newClient;
		}

		private void HandleClientOnIsInputConnectedChanged( IInput sender, InputStatus status )
		{
			// A connected status raises InputAdded; any other status on a screen projector input
			// removes it, which also shuts it down.
			if ( sender.IsInputConnected )
			{
				RaiseInputAdded( sender );
			}
			else if ( sender is IScreenProjectorInput )
			{
				RemoveClient( sender as IScreenProjectorInput );
			}
		}

		private void RemoveClient( IMessage message )
		{
			RemoveClient( GetClient( message ) );
		}

		private void RemoveClient( IScreenProjectorInput client )
		{
			if ( client == null )
			{
				return;
			}

			bool clientRemoved;
			lock ( _clients )
			{
				// Only the call that actually takes the client out of the list goes on. Removals
				// from the timer, a message and a status change therefore shut the client down and
				// notify about it once.
				clientRemoved = _clients.Remove( client );
			}

			if ( !clientRemoved )
			{
				return;
			}

			Log.Info( "Removed " + client );

			// Detached before Shutdown, so a status change raised during shutdown does not reach
			// HandleClientOnIsInputConnectedChanged.
			client.InputStatusChanged -= HandleClientOnIsInputConnectedChanged;

			client.Shutdown();

			// The client gets a ConnectionTerminated message with its SourceId whatever caused the
			// removal, including a ConnectionTerminated sent by the client itself.
			var terminationMessage = new ConnectionTerminatedMessage();

			this.CopyMessageInfo( client, terminationMessage );
			this.Messenger.SendMessageAsync( terminationMessage );

			if ( InputRemoved != null )
			{
				InputRemoved( this, client );
			}
		}

		private void ChangeClientVolume( IMessage message, ushort newVolume )
		{
			var client = GetClient( message );
			if ( client != null )
			{
				client.SetVolume( newVolume );
			}
		}

		private void RaiseInputAdded( IInput input )
		{
			bool clientExists;
			lock ( _clients )
			{
				// InputAdded is raised only for inputs still in the list, so a client removed
				// before it connected is not reported.
				clientExists = _clients.Contains( input );
			}

			if ( clientExists && InputAdded != null )
			{
				InputAdded( this, input );
			}
		}

		#endregion Private Methods

		#region Client Helpers
		private IScreenProjectorInput GetClient( IMessage message )
		{
			lock ( _clients )
			{
				// Matches on SourceId only and returns null when nothing matches. Each caller
				// handles null; RemoveClient simply returns.
				return _clients.FirstOrDefault( client => client.SourceId == message.SourceId );
			}
		}

		#endregion Client Helpers
	}
}
