/*
 * Default behaviour shared by all membership states: each operation a state does not override is
 * logged as a wrong call and otherwise ignored. Incoming invitations, rejoins and viewer
 * connections are still answered with a rejection and then released, so the remote side is not
 * left waiting. Sharing-state callbacks are passed straight on to the membership state context.
 * Leaving a state stops all its scheduled work before the subclass's exit step runs.
 */
using System.Collections.Generic;
using FENVAVEL.Logging;
using FENVAVEL.Meeting.MembershipState.SharingState;

namespace FENVAVEL.Meeting.MembershipState
{
	public class MembershipStateBase : IMembershipState, ISharingStateContext
	{
		protected TraceQueue Log { get; private set; }
		protected readonly LoggingScheduler Scheduler;
		private readonly WrongCallLogger _wrongCallLogger;

		protected IMembershipStateContext MembershipStateContext { get; private set; }
		protected StateDependencies StateDependencies { get; private set; }

		public MembershipStateBase(IMembershipStateContext membershipStateContext, StateDependencies stateDependencies)
		{
			MembershipStateContext = membershipStateContext;
			StateDependencies = stateDependencies;
			// The log is created first because the wrong-call logger and the scheduler both take
			// it.
			Log = new TraceQueue(this);
			_wrongCallLogger = new WrongCallLogger(Log);
			// Scheduled work runs through the shared work scheduler, with fatal errors reported to
			// the context through OnFatalError.
			Scheduler = new LoggingScheduler(StateDependencies.WorkScheduler, Log, this, OnFatalError);
		}

		public override string ToString()
		{
			return GetType().Name;
		}

		public void OnCantConnectToPresenter(IViewingInfo viewingInfo)
		{
			Log.Warn("Can't connect to presenter: {0}", viewingInfo);
		}

		public void OnFatalError()
		{
			MembershipStateContext.OnFatalError();
		}

		#region Invitation State

		public virtual void InvitedToMeeting(IRemoteHostInfo remoteHostInfo)
		{
			_wrongCallLogger.LogWrongCall("InvitedToMeeting");
			MakeRejectAndReleaseRemoteHost(remoteHostInfo);
		}
		public virtual void RejoinMeeting(IRemoteHostInfo remoteHostInfo)
		{
			_wrongCallLogger.LogWrongCall("RejoinMeeting");
			MakeRejectAndReleaseRemoteHost(remoteHostInfo);
		}

		/// <summary>
		/// A remote host object is made only to send RejectContactingServer and is released at
		/// once.
		/// </summary>
		private void MakeRejectAndReleaseRemoteHost(IRemoteHostInfo remoteHostInfo)
		{
			var pendingRemoteHost = StateDependencies.RemoteHostFactory.Make(remoteHostInfo);
			pendingRemoteHost.RespondToMeetingRequest(InvitationResponse.RejectContactingServer);
			StateDependencies.RemoteHostFactory.Release(pendingRemoteHost);
		}

		#endregion

		#region Meeting Roster State

		public virtual MeetingRole GetMeetingRole()
		{
			return MeetingRole.None;
		}

		#endregion

		public virtual void ViewerConnected(IRemoteViewerInfo remoteViewerInfo)
		{
			_wrongCallLogger.LogWrongCall("ViewerConnected");
			var remoteViewer = StateDependencies.ViewerFactory.Make(remoteViewerInfo);
			// The viewer is told that nothing is being presented here, then released.
			remoteViewer.ConnectionResult(CheckPresentingConnectionResult.NotPresenting);
			StateDependencies.ViewerFactory.Release(remoteViewer);
		}

		#region Host State

		public virtual void UpdateMeetingRoster(IEnumerable<IMeetingMember> added, IEnumerable<IMeetingMember> removed)
		{
			_wrongCallLogger.LogWrongCall("UpdateMeetingRoster");
		}

		public virtual void RequestMemberToStartPresenting(IMeetingMember newPresenter)
		{
			_wrongCallLogger.LogWrongCall("RequestMemberToStartPresenting");
		}

		public virtual void StopPresenting()
		{
			_wrongCallLogger.LogWrongCall("StopPresenting");
		}

		public virtual void RequestToHostToStartPresenting()
		{
			_wrongCallLogger.LogWrongCall("RequestToHostToStartPresenting");
		}

		public virtual MeetingRoster GetMeetingRoster()
		{
			// States without a meeting report an empty roster.
			return new MeetingRoster(new IMeetingMember[] { });
		}

		#endregion

		public virtual void SetSharingState(ISharingState nextState)
		{
			_wrongCallLogger.LogWrongCall("SetSharingState");
		}

		#region ISharingState Context

		public void OnPresentingStarting(IPresentingInfo presentingInfo)
		{
			MembershipStateContext.OnPresentingStarting(presentingInfo);
		}

		public void OnViewingStarting(IViewingInfo viewingInfo)
		{
			MembershipStateContext.OnViewingStarting(viewingInfo);
		}

		public void OnWhiteboardChanged(WhiteboardSharingState whiteboardSharingState)
		{
			MembershipStateContext.OnWhiteboardChanged(whiteboardSharingState);
		}

		public void OnAnnotationSharingStateChanged(AnnotationSharingState annotationSharingState)
		{
			MembershipStateContext.OnAnnotationChanged(annotationSharingState);
		}

		public virtual WhiteboardSharingState WhiteboardState
		{
			get
			{
				_wrongCallLogger.LogWrongCall("WhiteboardState");
				return WhiteboardSharingState.Off;
			}
		}

		#endregion

		#region MembershipState

		public virtual void EndMeeting()
		{
			_wrongCallLogger.LogWrongCall("EndMeeting");
		}

		public virtual void ViewingStatusUpdated(ViewingStatus viewingStatus)
		{
			_wrongCallLogger.LogWrongCall("ViewingStatusUpdated");
		}

		public virtual void StartMeeting(MeetingRoster meetingRoster)
		{
			_wrongCallLogger.LogWrongCall("StartMeeting");
		}

		#endregion

		public virtual void EnteredState()
		{
			
		}

		public void ExitingState()
		{
			// Work is stopped first so no queued callback runs against a state that is being left.
			Scheduler.StopAllWork();
			DoExitingState();
		}

		protected virtual void DoExitingState()
		{
		}
	}
}
