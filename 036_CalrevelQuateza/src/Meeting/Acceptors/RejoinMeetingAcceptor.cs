/*
 * Raises RejoinMeeting for handshakes on the RejoinMeeting connection, registering with the given
 * acceptor at construction.
 */
using System;
using FENVAVEL.Meeting;
using Calrevel.Quateza.Meeting.Acceptors.Connections;

namespace Calrevel.Quateza.Meeting.Acceptors
{

	public class RejoinMeetingAcceptor : IRejoinMeetingAcceptor
	{
		public RejoinMeetingAcceptor( IConnectionAcceptor connectionAcceptor )
		{
			connectionAcceptor.Register( new RejoinMeetingConnection( ), s => RejoinMeeting( s ) );
		}

		/// <summary>
		/// The empty default handler lets the event fire when nothing has subscribed.
		/// </summary>
		public event Action<IRemoteHostInfo> RejoinMeeting = s => { };
	}
}
