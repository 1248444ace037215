/*
 * Picks the address peers should use. It takes the first adapter matching HardwareConfig.NicName1
 * if that adapter is found and up, otherwise the one matching NicName2. If neither is up, Make
 * logs a warning and throws. The result uses the secure port given at construction and is always
 * marked secure.
 */
using System;
using FENVAVEL.Logging;
using Calrevel.Net;
using Calrevel.Messaging;


namespace Calrevel.Quateza.Meeting.PeerVisibleConnectionInfoFactory
{
	public class Nic1Then2PeerVisibleConnectionInfoFactory : IPeerVisibleConnectionInfoFactory
	{
		private static readonly TraceQueue Log = new TraceQueue( typeof( Nic1Then2PeerVisibleConnectionInfoFactory ) );
		private readonly int _securePort;

		public Nic1Then2PeerVisibleConnectionInfoFactory( int securePort )
		{
			_securePort = securePort;
		}

		public ConnectionInfo Make()
		{

			var adapterInfo = Calrevel.Net.Utilities.GetNetworkAdapterInfoByNameSubstring( HardwareConfig.NicName1 ) ;
			if( adapterInfo == null || !adapterInfo.IsUp )
				adapterInfo = Calrevel.Net.Utilities.GetNetworkAdapterInfoByNameSubstring( HardwareConfig.NicName2 );

			if( adapterInfo == null || !adapterInfo.IsUp)
			{
				Log.Warn(  "Unable to get IP address. Throwing exception" );
				throw new Exception( "Unable to determine Local IP address" );
			}
			return new ConnectionInfo( adapterInfo.LocalAddress.ToString(), _securePort, true );
		}		

	}
}
