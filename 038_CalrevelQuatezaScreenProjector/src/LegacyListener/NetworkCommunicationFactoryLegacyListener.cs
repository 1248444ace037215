/*
 * Listens for UDP datagrams on port 50150 and answers every one with a fixed ConnectionResponse
 * carrying IncompatibleVersion. The answer goes to the sender's IP address on port 50151, not to
 * its source port. The _listening flag guards Start and Stop, so repeated calls do nothing, and
 * each reply uses a new sender that closes itself once the send completes.
 */
using FENVAVEL.Logging;
using System.Linq;
using System.Net;
using System.Text;
using Calrevel.Net.Simplex;
using Calrevel.Net.Simplex.NetworkCommunicationFactory;

namespace Calrevel.Quateza.ScreenProjector.LegacyListener
{
	public class NetworkCommunicationFactoryLegacyListener : ILegacyListener
	{
		private static TraceQueue Log = new TraceQueue(typeof(NetworkCommunicationFactoryLegacyListener));
		private INetworkCommunicationFactory _networkCommunicationFactory { get; set; }
		private bool _listening { get; set; }

		private INetworkListener _networkListener { get; set; }

		public NetworkCommunicationFactoryLegacyListener()
		{
			// One factory is created here and reused for the listener and for every reply sender.
			this._networkCommunicationFactory = new UdpNetworkCommunicationFactory();
		}

		public void Start()
		{
			if ( _listening )
			{
				return;
			}

			const int port = 50150;

			_listening = true;
			Log.Debug( "Creating listener on port {0}", port );

			this._networkListener = this._networkCommunicationFactory
																		.CreateNetworkListener( new IPEndPoint( IPAddress.Any, port ) );

			this._networkListener.Listen( DataCallback );
		}

		private void DataCallback( byte[] data, IPEndPoint from, IPEndPoint to)
		{
			var request = GetString( data );

			// hard-coded response to render us a useless client for 3.0/3.5/3.6 clients
			var response = @"ConnectionResponse,A,IncompatibleVersion,";
			const int responseport = 50151;

			Log.Trace ( "Data received from {0} to {1} - '{2}'. Replying with '{3}'", from, to, request, response );

			var sender = this._networkCommunicationFactory.CreateNetworkSender();
			// Only the address of the incoming endpoint is kept and the reply port is fixed, so a
			// client sending from port 40000 still gets its answer on 50151.
			sender.Open( new IPEndPoint( from.Address, responseport ) );

			// The sender is closed from the send-completion callback, so it stays open until the
			// datagram has gone out.
			sender.Send( GetBytes(response), i =>
			{ 
				sender.Close();
			});
		}

		public void Stop()
		{
			if ( !_listening )
			{
				return;
			}

			this._networkListener.Stop();
			this._networkListener = null;

			_listening = false;
		}

		private string GetString( byte[] data ) { return Encoding.ASCII.GetString( data ); }
		/// <summary>
		/// The fixed reply holds only ASCII characters, so UTF-8 encodes it as one byte per
		/// character.
		/// </summary>
		private byte[] GetBytes( string data ) { return Encoding.UTF8.GetBytes( data ); }
	}
}
