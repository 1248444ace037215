/*
 * Routes incoming handshakes to per-connection handlers. Register stores each handler under the
 * connection's name and registers the shared Callback with the direct server under that same name.
 * Callback finds the handler by the handshake's ConnectionName and runs it outside the lock. A
 * handshake with no handler logs a warning. An exception from a handler is logged and not
 * rethrown.
 */
using System;
using System.Collections.Generic;
using FENVAVEL.Logging;
using ConejoCore;

namespace Calrevel.Quateza.Meeting.Acceptors.ConnectionAcceptor
{
	public class RabbitConnectionAcceptor : IConnectionAcceptor
	{
		private static readonly TraceQueue Log = new TraceQueue( typeof( RabbitConnectionAcceptor ) );

		private readonly IDirectServer _directServer;
		private readonly Dictionary<string, Action<Handshake>> _callbacks;

		public RabbitConnectionAcceptor( IDirectServer directServer )
		{
			_directServer = directServer;
			_callbacks = new Dictionary<string, Action<Handshake>>();
		}

		public void Register(Connection name, Action<Handshake> callback)
		{
			lock( _callbacks )
			{
				// Dictionary.Add throws on a name that is already present, so each connection name
				// can be registered only once. When it throws, the server registration below is
				// skipped too.
				_callbacks.Add( name.Name, callback );
			}
			_directServer.Register( name.Name, new Action<Handshake>( Callback ) );
		}

		private void Callback( Handshake handshake )
		{
			Action<Handshake> callback;
			lock( _callbacks ) 
			{
				_callbacks.TryGetValue( handshake.ConnectionName, out callback );				
			}

			if( callback == null )
			{
				Log.Warn( "Handshake came in with no registered acceptor: {0}", handshake.ConnectionName );
				return;
			}

			try
			{
				callback( handshake );
			}
			catch( Exception excp )
			{
				Log.Error( excp, "Error invoking handshake callback: {0}", handshake.ConnectionName );
			}
		}
	}
}
