/*
 * Presents one direct client plus the shared direct server as a peer for a single connection id.
 * Sends go out through the client, and handlers are registered on the server under the command
 * name joined with the connection id. Request/response pairs use one-time names that also append
 * the request payload's Id. One lock, _sendLock, guards the disconnected flag and serializes every
 * send. The first client disconnect or failed send marks the peer disconnected for good: later
 * sends are skipped, and Disconnected is raised outside the lock.
 */
using System;
using System.Collections.Generic;
using FENVAVEL.Logging;
using ConejoCore;

namespace Calrevel.Quateza.Meeting.Peer
{
	public class DirectClientDirectPeer : IPeer
	{
		private static readonly TraceQueue Log = new TraceQueue( typeof( DirectClientDirectPeer ) );

		private readonly object _disconnectedLock;
		private readonly string _connectionId;
		private readonly IDirectServer _directServer;
		private bool _isDisconnected;
		private readonly List<string> _registeredActions;
		private readonly object _sendLock;

		/// <summary>
		/// A handler added after the disconnect runs at once, so late subscribers still learn of
		/// it. The flag is read under _sendLock because that lock, not _disconnectedLock, is what
		/// guards it.
		/// </summary>
		public event Action Disconnected
		{
			add
			{
				lock( _disconnectedLock )
				{
					DisconnectedBacking += value;
				}

				// check if this is already disconnected before registering for the disconnect
				var disconnected = false;
				lock( _sendLock )
				{
					if( _isDisconnected )
						disconnected = true;
				}
				if( disconnected )
					value();
			}
			remove
			{
				lock( _disconnectedLock )
				{
					DisconnectedBacking -= value;
				}
			}
		}

		/// <summary>
		/// The empty default lets the backing event be raised with no subscribers and no null
		/// check.
		/// </summary>
		private event Action DisconnectedBacking = () => { };

		public IDirectClient Client { get; private set; }

		public DirectClientDirectPeer( IDirectClient client, string connectionId, IDirectServer directServer )
		{
			Client = client;
			_connectionId = connectionId;
			_directServer = directServer;

			_isDisconnected = false;
			_registeredActions = new List<string>();
			_sendLock = new object();
			_disconnectedLock = new object();

			Client.Disconnected += ClientOnDisconnected;
		}

		/// <summary>
		/// Sets the flag only once. A repeat event, or one arriving after a failed send, returns
		/// without raising Disconnected again. The event is raised after the lock is released, so
		/// handlers do not run while sends are held.
		/// </summary>
		private void ClientOnDisconnected()
		{
			lock( _sendLock )
			{
				if( _isDisconnected )
					return;

				_isDisconnected = true;
			}

			DisconnectedBacking();
		}

		public override string ToString()
		{
			return _connectionId;
		}

		public void Send( ICommand command )
		{
			SafeSend( command, log: true, action: () => Client.SendMessage( GetName( command ), new PeerPayload() ) );
		}

		public void Send<T>( ICommand<T> command )
		{
			SafeSend( command, log: true, action: () => Client.SendMessage( GetName( command ), new PeerPayload<T> { Data = command.Data } ) );
		}

		/// <summary>
		/// Request/response send. The one-time reply handler is registered before the message goes
		/// out, so a fast reply is not missed. If the send fails, name holds the registered name
		/// and that registration is removed. If registration itself threw, name is still null and
		/// UnregisterName does nothing.
		/// </summary>
		public void Send<T>( ICommand command, Action<T> callback )
		{
			string name = null;
			SafeSend( command, log: true,
			          action: () =>
			                  {
				                  var payload = new PeerPayload();
				                  name = RegisterOneTimeCallback( command, payload, callback );
				                  Client.SendMessage( GetName( command ), payload );
			                  },
			          actionOnError: () => UnregisterName( name ) );
		}

		/// <summary>
		/// Works the same as the overload above, except command.Data travels in the request
		/// payload.
		/// </summary>
		public void Send<TInput, TOutput>( ICommand<TInput> command, Action<TOutput> callback )
		{
			string name = null;
			SafeSend( command, log: true,
			          action: () =>
			                  {
				                  var payload = new PeerPayload<TInput> {Data = command.Data};
				                  name = RegisterOneTimeCallback( command, payload, callback );
				                  Client.SendMessage( GetName( command ), payload );
			                  },
			          actionOnError: () => UnregisterName( name ) );
		}

		private void UnregisterName( string name )
		{
			if( string.IsNullOrEmpty( name ) )
				return;

			_directServer.Unregister( name );
			_registeredActions.Remove( name );
		}

		private void SendOneTimeResponse<T>( ICommand command, PeerPayload payloadFromRemotePeer, T response )
		{
			SafeSend( command, log: true, action: () => Client.SendMessage( GetOnetimeName( command, payloadFromRemotePeer ), new PeerPayload<T> { Data = response } ) );
		}

		/// <summary>
		/// Runs action under _sendLock, so sends never overlap. Any exception triggers
		/// actionOnError, whose own failure is only logged, and permanently marks the peer
		/// disconnected. Disconnected is then raised once the lock is released. The name argument
		/// is used only in log text.
		/// </summary>
		protected void SafeSend( object name, bool log, Action action, Action actionOnError = null )
		{
			var dcCalled = false;
			lock( _sendLock )
			{
				if( _isDisconnected )
				{
					Log.Trace( "Not performing '{0}' because we are disconnected.", name );
					return;
				}

				try
				{
					if( log )
						Log.Trace( "Performing '{0}'", name );
					action();
				}
				catch( Exception excp )
				{
					Log.Warn( "Error sending '{0}'. {1}. Performing OnError Action.", name, excp.Message );
					if( actionOnError != null )
					{
						try
						{
							actionOnError();
						}
						catch( Exception innerExcp )
						{
							Log.Error( innerExcp, "Error performing OnError action for '{0}'.", name );
						}
					}

					_isDisconnected = true;
					dcCalled = true;
				}
			}
			if (dcCalled)
				DisconnectedBacking();
		}	

		/// <summary>
		/// Registers a handler on "&lt;command&gt;-&lt;connection id&gt;-&lt;payload Id&gt;". The
		/// handler removes its own registration before passing the reply's Data to callback. The
		/// name is also recorded so UnregisterAll can remove it.
		/// </summary>
		private string RegisterOneTimeCallback<T>( ICommand command, PeerPayload payload, Action<T> callback )
		{
			var otName = GetOnetimeName( command, payload );
			_registeredActions.Add( otName );

			_directServer.Register<PeerPayload<T>>( otName, ( r ) =>
			                                                {
				                                                _registeredActions.Remove( otName );
				                                                _directServer.Unregister( otName );
				                                                callback( r.Data );
			                                                } );

			return otName;
		}

		/// <summary>
		/// Each inbound registration is recorded in _registeredActions so UnregisterAll can remove
		/// it later.
		/// </summary>
		public void Register( ICommand command, Action callback )
		{
			var name = GetName( command );
			_registeredActions.Add( name );
			_directServer.Register<PeerPayload>( name, p => callback() );
		}

		public void Register<T>( ICommand<T> command, Action<T> callback )
		{
			var name = GetName( command );
			_registeredActions.Add( name );
			_directServer.Register<PeerPayload<T>>( name, p => callback( p.Data ) );
		}

		/// <summary>
		/// The handler receives a reply function. Calling it sends the response on a one-time name
		/// built from the received payload's Id, the same scheme the requester used when it
		/// registered.
		/// </summary>
		public void RegisterAndRespond<T>( ICommand command, Action<Action<T>> callback )
		{
			var name = GetName( command );
			_registeredActions.Add( name );
			_directServer.Register<PeerPayload>( name,
			                                     payloadFromRemotePeer =>
			                                     callback( response => SendOneTimeResponse( command, payloadFromRemotePeer, response ) ) );
		}

		public void RegisterAndRespond<TInput, TOutput>( ICommand<TInput> command, Action<TInput, Action<TOutput>> callback )
		{
			var name = GetName( command );
			_registeredActions.Add( name );
			_directServer.Register<PeerPayload<TInput>>( name,
			                                             payloadFromRemotePeer =>
			                                             callback( payloadFromRemotePeer.Data, response => SendOneTimeResponse( command, payloadFromRemotePeer, response ) ) );
		}

		public void UnregisterAll()
		{
			foreach( var action in _registeredActions )
				_directServer.Unregister( action );
		}

		private string GetOnetimeName( ICommand command, PeerPayload payload )
		{
			return string.Format( "{0}-{1}", GetName( command ), payload.Id );
		}

		/// <summary>
		/// For example, command "Disconnect" on connection "100-A-B" gives "Disconnect-100-A-B",
		/// and GetOnetimeName then appends "-" plus the payload Id.
		/// </summary>
		private string GetName( ICommand command )
		{
			return string.Format( "{0}-{1}", command.Name, _connectionId );
		}
	}
}
