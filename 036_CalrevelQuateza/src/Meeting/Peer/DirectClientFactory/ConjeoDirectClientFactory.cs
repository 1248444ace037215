/*
 * Creates and releases direct clients for meeting connections, from either side of a handshake.
 * The initiating Make connects on a thread-pool thread and runs two JALVERAClient checks against
 * the remote. It then registers for the handshake reply on the shared direct server before sending
 * its own handshake, and the result arrives later through the callback. The responding Make
 * connects synchronously back to the address in the inbound handshake and answers on the reply
 * name. Both sides stamp their handshakes with reachable local connection info and configured node
 * values.
 */
using System;
using System.Threading;
using FENVAVEL.Logging;
using ConejoCore;
using Calrevel.Messaging;
using Calrevel.Messaging.Rabbit;

namespace Calrevel.Quateza.Meeting.Peer.DirectClientFactory
{

	internal class ConjeoDirectClientFactory : IDirectClientFactory
	{
		private static readonly TraceQueue Log = new TraceQueue( typeof( ConjeoDirectClientFactory ) );

		private readonly IModelFactory _modelFactory;
		private readonly IQueueingConsumerFactory _queueingConsumerFactory;
		private readonly IDirectServer _directServer;
		private readonly IPeerVisibleConnectionInfoFactory _connectionInfoFactory;
		private readonly IConfigManager _configManager;

		/// <summary>
		/// Appended to connection ids, so each end's local id ends up in the final id.
		/// </summary>
		private readonly string _localId;

		public ConjeoDirectClientFactory( IModelFactory modelFactory, IQueueingConsumerFactory queueingConsumerFactory, IDirectServer directServer,
		                                  IPeerVisibleConnectionInfoFactory connectionInfoFactory, IConfigManager configManager,
		                                  string localId )
		{
			_modelFactory = modelFactory;
			_queueingConsumerFactory = queueingConsumerFactory;
			_directServer = directServer;
			_connectionInfoFactory = connectionInfoFactory;
			_configManager = configManager;
			_localId = localId;
		}

		/// <summary>
		/// Reports through callback either Connected, with the client and the responder's
		/// connection id, or a failure result with a null client and a null id. An exception raised
		/// before the pool work is queued gives Error; later failures give NotConnected or
		/// IncompatibleVersion.
		/// </summary>
		public void Make( ConnectionInfo remoteConnectionInfo, bool isExternal, Connection connectionName, Action<DirectClientCreationResult, IDirectClient, string> callback )
		{
			try
			{
				// HandshakeId is a fresh GUID. ConnectionId joins the current tick count and the
				// local id, so ticks 100 and id "A" give "100-A".
				var initialHandshake = new Handshake
				                       {
					                       HandshakeId = Guid.NewGuid().ToString( ),
					                       ConnectionName = connectionName.Name,
					                       ConnectionId = string.Format( "{0}-{1}", DateTime.Now.Ticks, _localId ),
					                       Version = 1
				                       };

				// Tells the remote how to reach this node: the NAT external address when
				// isExternal, otherwise the peer-visible local address.
				SetConnectionInfoToHandshake( initialHandshake, MakeConnectionInfo( isExternal ), isExternal );
				SetConfigValuesToHandshake( initialHandshake );

				Log.Debug( "Initiating '{0}' handshake with '{1}'", connectionName.Name, remoteConnectionInfo );
				// The connection is made on a pool thread, and dc is null when startup failed. An
				// exception thrown inside this callback is caught by the pool wrapper, which calls
				// it again with null, so the failure surfaces as NotConnected.
				StartupClient( remoteConnectionInfo,
				               dc =>
				               {
					               if( dc == null )
					               {
						               CallbackFailure( callback, DirectClientCreationResult.NotConnected );
						               return;
					               }

					               Log.Trace( "Querying Target using JALVERA Client" );
					               // Both JALVERA checks run after the client is up. A unit failing
					               // either check has its client shut down before the failure is
					               // reported.
					               var jalveraClient = new JALVERAClient( remoteConnectionInfo, _modelFactory, _queueingConsumerFactory );

					              // Check if other ixrinix is processing RCP calls

					               if( !IsOtherIxrinixProcessingJalveraCalls( jalveraClient ) )
					               {
						               ShutdownClient( dc );
						               CallbackFailure( callback, DirectClientCreationResult.NotConnected );
					                   return;
					                }

					               // Check if othe ixrinix is compatable for meetings
					               if( !IsOtherIxrinixMeetingVersionCompatible( jalveraClient ) )
					               {
						               ShutdownClient( dc );
						               CallbackFailure( callback, DirectClientCreationResult.IncompatibleVersion);
						               return;
					               }

					               // The reply handler is registered before the handshake is sent,
					               // so a fast response is not missed. It unregisters itself on
					               // the first reply.
					               _directServer.Register<Handshake>( initialHandshake.GetHandshakeMessageResponseName( ), otherHandshake =>
					                                                                                                      {
						                                                                                                      _directServer.Unregister(
								                                                                                                      initialHandshake
										                                                                                                      .GetHandshakeMessageResponseName( ) );
						                                                                                                      Log.Debug( "Handshake response received: {0}", otherHandshake );
						                                                                                                      // When the responder reports connection info
						                                                                                                      // different from what the caller supplied (per
						                                                                                                      // ConnectionInfo.Equals), the first client is shut
						                                                                                                      // down. A new client is then started synchronously
						                                                                                                      // on the responder's info, and a failure there
						                                                                                                      // reports NotConnected.
						                                                                                                      var otherConnectionInfo = otherHandshake.MakeConnectionInfo( );
						                                                                                                      if( !otherConnectionInfo.Equals( remoteConnectionInfo ) )
						                                                                                                      {
							                                                                                                      Log.Warn(
									                                                                                                      "Connection info from host ({0}) does not match what we were given ({1}). Making connection using host info.",
									                                                                                                      otherConnectionInfo, remoteConnectionInfo );
							                                                                                                      ShutdownClient( dc );
							                                                                                                      try
							                                                                                                      {
								                                                                                                      dc = StartupClient( otherConnectionInfo );
							                                                                                                      }
							                                                                                                      catch( Exception excp )
							                                                                                                      {
								                                                                                                      Log.Warn( excp, "Error trying to connect to '{0}'", otherConnectionInfo );
								                                                                                                      CallbackFailure( callback, DirectClientCreationResult.NotConnected );
								                                                                                                      return;
							                                                                                                      }
						                                                                                                      }
						                                                                                                      // The id is the responder's: its Make(Handshake)
						                                                                                                      // builds it as this handshake's ConnectionId plus
						                                                                                                      // its own local id, such as "100-A-B". Both ends
						                                                                                                      // therefore share one id when both run this factory.
						                                                                                                      callback( DirectClientCreationResult.Connected, dc, otherHandshake.ConnectionId );
					                                                                                                      } );

					               // The message name is the connection name, matching the names
					               // that RabbitConnectionAcceptor registers on the server.
					               dc.SendMessage( connectionName.Name, initialHandshake );
				               } );
			}
			catch( Exception excp )
			{
				Log.Warn( excp, "Error making client." );
				CallbackFailure( callback, DirectClientCreationResult.Error );
			}
		}


		/// <summary>
		/// Every failure carries a null client and a null connection id.
		/// </summary>
		private static void CallbackFailure( Action<DirectClientCreationResult, IDirectClient, string> callback, DirectClientCreationResult result )
		{
			callback( result, null, null );
		}

		/// <summary>
		/// Compatible here means only that GetMeetingVersion reports Success; no version value is
		/// compared.
		/// </summary>
		private static bool IsOtherIxrinixMeetingVersionCompatible( JALVERAClient jalveraClient )
		{
			return jalveraClient.GetMeetingVersion( ).Success;
		}

		private static bool IsOtherIxrinixProcessingJalveraCalls( JALVERAClient jalveraClient )
		{
			return jalveraClient.IsMeetingInProgress( ).Success;
		}

		/// <summary>
		/// Answers an inbound handshake by connecting synchronously to the address it carries and
		/// replying with this node's reachable info. The reply reuses the initiator's HandshakeId
		/// and extends its ConnectionId with the local id, so "100-A" becomes "100-A-B". Connection
		/// exceptions propagate to the caller; otherwise the result is Connected.
		/// </summary>
		public Tuple<DirectClientCreationResult, IDirectClient, string> Make( Handshake inboundHandshakeRequest )
		{
			var initialConnectionId = string.Format( "{0}-{1}", inboundHandshakeRequest.ConnectionId, _localId );
			var connectionInfo = inboundHandshakeRequest.MakeConnectionInfo( );

			var responseHandshake = new Handshake
			                        {
				                        HandshakeId = inboundHandshakeRequest.HandshakeId,
				                        ConnectionId = initialConnectionId,
				                        Version = 1
			                        };

			// Reachability follows the initiator's IsExternal flag, so an external request is
			// answered with the NAT address.
			SetConnectionInfoToHandshake( responseHandshake, MakeConnectionInfo( inboundHandshakeRequest.IsExternal ), inboundHandshakeRequest.IsExternal );
			SetConfigValuesToHandshake(responseHandshake);

			var dc = StartupClient( connectionInfo );

			dc.SendMessage( responseHandshake.GetHandshakeMessageResponseName( ), responseHandshake );

			return new Tuple<DirectClientCreationResult, IDirectClient, string>( DirectClientCreationResult.Connected, dc, initialConnectionId );
		}

		/// <summary>
		/// External connections advertise the configured NAT ExternalIP and ExternalRabbitPort,
		/// always marked secure. When NAT is disabled this only logs a warning, and the values are
		/// still used. Internal connections defer to the injected peer-visible factory.
		/// </summary>
		private ConnectionInfo MakeConnectionInfo( bool isExternal )
		{
			// if we are doing an external connection, just use that info
			if( isExternal )
			{
				var config = _configManager.Config;

				if( !config.NAT.IsEnabled )
					Log.Warn( "Connecting to an external source without NAT enabled" );

				return new ConnectionInfo( config.NAT.ExternalIP, config.NAT.ExternalRabbitPort, isSecure: true );
			}

			return _connectionInfoFactory.Make( );
		}

		/// <summary>
		/// Synchronous overload: exceptions from construction or Startup reach the caller.
		/// </summary>
		private DirectClient StartupClient( ConnectionInfo connectionInfo )
		{
			var dc = new DirectClient( connectionInfo, _modelFactory );
			dc.Startup( );
			return dc;
		}

		/// <summary>
		/// Asynchronous overload: success and failure both come back through callback, with null on
		/// failure, and callback runs on the pool thread.
		/// </summary>
		private void StartupClient( ConnectionInfo connectionInfo, Action<DirectClient> callback )
		{
			/*we use a threadpool thread here*/
			ThreadPool.QueueUserWorkItem( o =>
			                              {
				                              try
				                              {
					                              Log.Trace("Creating DirectClient to {0}", connectionInfo);
					                              var dc = new DirectClient( connectionInfo, _modelFactory );
					                              dc.Startup( );
					                              callback( dc );
				                              }
				                              catch( Exception excp )
				                              {
					                              Log.Warn( excp, "Error trying to connect to '{0}'", connectionInfo );
					                              callback( null );
				                              }
			                              } );
		}

		/// <summary>
		/// Only DirectClient instances are shut down; any other implementation is logged and left
		/// untouched.
		/// </summary>
		public void Release( IDirectClient item )
		{
			var client = item as DirectClient;
			if( client == null )
			{
				Log.Error( "Attempted to release incorrect type of IDirectClient: {0}", item );
				return;
			}
			ShutdownClient( client );
		}

		/// <summary>
		/// Shutdown exceptions are logged rather than rethrown, so release and failure paths go on
		/// to report their results.
		/// </summary>
		private static void ShutdownClient( DirectClient client )
		{
			try
			{
				client.Shutdown( );
			}
			catch( Exception excp )
			{
				Log.Warn( excp, "Error releasing {0}", client );
			}
		}

		private void SetConfigValuesToHandshake( Handshake target )
		{
			var config = _configManager.Config;

			target.IxrinixName = config.NodeName;
			target.IxrinixLocation = config.NodeLocation;	
			target.SerialNumber = config.SerialNumber;
		}

		private static void SetConnectionInfoToHandshake( Handshake target, ConnectionInfo source, bool isExternal )
		{
			target.Hostname = source.Host;
			target.Port = source.Port;
			target.IsSecure = source.IsSecure;
			target.IsExternal = isExternal;
		}
	}
}
