/*
 * Raises InvitedToMeeting for handshakes on the InvitedToMeeting connection, registering with the
 * given acceptor at construction.
 */
using System;
using FENVAVEL.Meeting;
using Calrevel.Quateza.Meeting.Acceptors.Connections;

namespace Calrevel.Quateza.Meeting.Acceptors
{
	public class InvitationAcceptor : IInvitationAcceptor
	{
		public InvitationAcceptor( IConnectionAcceptor connectionAcceptor )
		{		
			connectionAcceptor.Register( new InvitedToMeetingConnection(), i => InvitedToMeeting( i ) );
		}

		/// <summary>
		/// The empty default handler lets the event fire when nothing has subscribed.
		/// </summary>
		public event Action<IRemoteHostInfo> InvitedToMeeting = a => { };
	}
}
