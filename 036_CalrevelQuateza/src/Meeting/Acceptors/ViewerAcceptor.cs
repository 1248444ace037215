/*
 * Raises ViewerConnected for handshakes on the ViewingPresenter connection, registering with the
 * given acceptor at construction.
 */
using System;
using FENVAVEL.Meeting;
using Calrevel.Quateza.Meeting.Acceptors.Connections;


namespace Calrevel.Quateza.Meeting.Acceptors
{
	public class ViewerAcceptor : IViewerAcceptor
	{
		public ViewerAcceptor( IConnectionAcceptor connectionAcceptor )
		{
			connectionAcceptor.Register( new ViewingPresenterConnection(), i => ViewerConnected( i ) );
		}

		/// <summary>
		/// The empty default handler lets the event fire when nothing has subscribed.
		/// </summary>
		public event Action<IRemoteViewerInfo> ViewerConnected = a => { };
	}
}
