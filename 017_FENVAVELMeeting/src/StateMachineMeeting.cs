/*
 * Serialises a meeting through a state machine. Calls from the application and events from the
 * acceptors are each queued with LoggingScheduler.Schedule and then forwarded to
 * CurrentMembershipState. Notifications from the states leave through LoggingScheduler.RaiseEvent
 * as the public events. The machine starts in NoMembershipState. It returns there if scheduled
 * work throws, because OnFatalError is the scheduler's exception action. StateDependencies carries
 * the shared services and the meeting-enabled flag to every state.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FENVAVEL.Logging;
using FENVAVEL.Meeting.MembershipState;
using FENVAVEL.Meeting.MembershipState.SharingState;

namespace FENVAVEL.Meeting
{
    public class StateDependencies
    {
        /// <summary>
        /// This is the only settable flag. When it is false, invitations and rejoins get a
        /// NoLicense reply, and StartMeeting is ignored with a warning.
        /// </summary>
        public bool IsMeetingEnabled { get; set; }
        public IMeetingMember HostMeetingMember { get; private set; }
        public IWorkScheduler WorkScheduler { get; private set; }
        public IDrawingStatusSource DrawingStatusSource { get; private set; }
        public IFactory<IViewingInfo> ViewingInfoFactory { get; private set; }
        public IFactory<IPresentingInfo> PresentingInfoFactory { get; private set; }
        public IRemoteGuestFactory RemoteGuestFactory { get; private set; }
        public IFactory<IRemoteHostInfo, IRemoteHost> RemoteHostFactory { get; private set; }
        public IPresenterFactory PresenterFactory { get; private set; }
        public IFactory<IRemoteViewerInfo, IViewer> ViewerFactory { get; private set; }

        public StateDependencies(
            bool isMeetingEnabled,
            IMeetingMember hostMeetingMember,
            IWorkScheduler workScheduler,
            IDrawingStatusSource drawingStatusSource,
            IFactory<IViewingInfo> viewingInfoFactory,
            IFactory<IPresentingInfo> presentingInfoFactory,
            IRemoteGuestFactory remoteGuestFactory,
            IFactory<IRemoteHostInfo, IRemoteHost> remoteHostFactory,
            IPresenterFactory presenterFactory,
            IFactory<IRemoteViewerInfo, IViewer> viewerFactory)
        {
            IsMeetingEnabled = isMeetingEnabled;
            HostMeetingMember = hostMeetingMember;
            WorkScheduler = workScheduler;
            DrawingStatusSource = drawingStatusSource;
            ViewingInfoFactory = viewingInfoFactory;
            PresentingInfoFactory = presentingInfoFactory;
            RemoteGuestFactory = remoteGuestFactory;
            RemoteHostFactory = remoteHostFactory;
            PresenterFactory = presenterFactory;
            ViewerFactory = viewerFactory;
        }
    }

    public class StateMachineMeeting : IMembershipStateContext, IMeeting
    {
        private static readonly TraceQueue Log = new TraceQueue(typeof (StateMachineMeeting));
        private readonly StateDependencies _stateDependencies;
        private readonly LoggingScheduler _scheduler;

        public IMembershipState CurrentMembershipState { get; set; }

        public StateMachineMeeting(
            StateDependencies stateDependencies,
            IInvitationAcceptor invitationAcceptor,
            IViewerAcceptor viewerAcceptor,
            IRejoinMeetingAcceptor rejoinMeetingAcceptor)
        {
            _stateDependencies = stateDependencies;
            // Every piece of scheduled work that throws triggers OnFatalError before the exception
            // is rethrown.
            _scheduler = new LoggingScheduler(stateDependencies.WorkScheduler, Log, this, OnFatalError);
            invitationAcceptor.InvitedToMeeting += InvitationAcceptorOnInvitedToMeeting;
            viewerAcceptor.ViewerConnected += ViewerAcceptorOnViewerConnected;
            rejoinMeetingAcceptor.RejoinMeeting += RejoinMeetingAcceptorOnRejoinMeeting;
            // The initial state is set directly, not through SetMembershipState, so no exit, enter
            // or role notification runs for it.
            CurrentMembershipState = new NoMembershipState(EndMeetingReason.Unknown, this, _stateDependencies);
            Log.Info("Current membership state is {0}", CurrentMembershipState.ToString());
        }

        /// <summary>
        /// Each event starts with an empty delegate, so raising it with no subscribers does not
        /// throw.
        /// </summary>
        public event Action<IRemoteHostInfo, Action<InvitationResponse>> HostInvitedUsToMeeting = delegate {  };

        public event Action<IRemoteHostInfo, Action<PresentingRequestResponse>> HostRequestedUsToPresent = delegate {  };

        public event Action<IMeetingMember, Action<PresentingRequestResponse>> GuestRequestedToPresent = delegate { };

        public event Action<MeetingRole> MeetingRoleUpdated = delegate {  };

        public event Action<MeetingRoster> MeetingRosterUpdated = delegate {  };

        public event Action<IPresentingInfo> PresentingStarting = delegate {  };

        public event Action<IViewingInfo> ViewingStarting = delegate {  };

        public event Action<EndMeetingReason> MeetingEnded = delegate {  };

        public event Action MeetingIdle = delegate {  };

        public event Action<WhiteboardSharingState> WhiteboardChanged = delegate {  };

        public event Action<AnnotationSharingState> AnnotationChanged = delegate { };

        public override string ToString()
        {
            return string.Format("Meeting : {0}", CurrentMembershipState);
        }

        public void OnFatalError()
        {
            Log.Warn("Fatal Error occured. Moving to No Membership State");
            // This runs inside the scheduler's catch, so the reset happens before the original
            // exception is rethrown.
            SetMembershipState(new NoMembershipState(EndMeetingReason.Unknown, this, _stateDependencies));
        }

        public void OnMeetingIdle()
        {
            _scheduler.RaiseEvent(() => MeetingIdle());
        }

        public void OnHostInvitedUsToMeeting(IRemoteHostInfo remoteHostInfo, Action<InvitationResponse> response)
        {
            _scheduler.RaiseEvent(() => HostInvitedUsToMeeting(remoteHostInfo, response));
        }

        public void OnHostRequestedUsToStartPresenting(IRemoteHostInfo remoteHostInfo, Action<PresentingRequestResponse> response)
        {
            _scheduler.RaiseEvent(() => HostRequestedUsToPresent(remoteHostInfo, response));
        }

        public void OnGuestRequestedToStartPresenting(IMeetingMember guestRequestingToPresent, Action<PresentingRequestResponse> response)
        {
            _scheduler.RaiseEvent(() => GuestRequestedToPresent(guestRequestingToPresent, response));
        }

        public void OnAnnotationChanged(AnnotationSharingState annotationSharingState)
        {
            _scheduler.RaiseEvent(() => AnnotationChanged(annotationSharingState));
        }

        public void OnMeetingRoleChanged(MeetingRole meetingRole)
        {
            _scheduler.RaiseEvent(() => MeetingRoleUpdated(meetingRole));
        }

        public void OnMeetingRosterUpdated(MeetingRoster updatedMeetingRoster)
        {
            _scheduler.RaiseEvent(() => MeetingRosterUpdated(updatedMeetingRoster));
        }

        public void OnPresentingStarting(IPresentingInfo presentingInfo)
        {
            _scheduler.RaiseEvent(() => PresentingStarting(presentingInfo));
        }

        public void OnViewingStarting(IViewingInfo viewingInfo)
        {
            _scheduler.RaiseEvent(() => ViewingStarting(viewingInfo));
        }

        public void OnMeetingEnded(EndMeetingReason endMeetingReason)
        {
            _scheduler.RaiseEvent(() => MeetingEnded(endMeetingReason));
        }

        public void OnWhiteboardChanged(WhiteboardSharingState args)
        {
            _scheduler.RaiseEvent(() => WhiteboardChanged(args));
        }

        public void SetMembershipState(IMembershipState nextState)
        {
            Log.Debug("Moving from '{0}' to '{1}'", CurrentMembershipState, nextState);
            // The role is compared before the old state exits. A transition from a Guest state to
            // NoMembershipState therefore notifies once, with the new state's role, and then runs
            // the exit and enter steps.
            if (CurrentMembershipState.GetMeetingRole() != nextState.GetMeetingRole())
            {
                OnMeetingRoleChanged(nextState.GetMeetingRole());
            }
            CurrentMembershipState.ExitingState();
            CurrentMembershipState = nextState;
            CurrentMembershipState.EnteredState();
        }

        private void InvitationAcceptorOnInvitedToMeeting(IRemoteHostInfo remoteHostInfo)
        {
            _scheduler.Schedule(() =>
            {
                if (_stateDependencies.IsMeetingEnabled)
                {
                    CurrentMembershipState.InvitedToMeeting(remoteHostInfo);
                }
                else
                {
                    // No membership state sees the request. A host is made only to send the
                    // refusal and is released at once.
                    RespondWithNoLicenseAndRelease(remoteHostInfo);
                }
            });
        }

        private void ViewerAcceptorOnViewerConnected(IRemoteViewerInfo remoteViewerInfo)
        {
            _scheduler.Schedule(() => CurrentMembershipState.ViewerConnected(remoteViewerInfo));
        }

        private void RejoinMeetingAcceptorOnRejoinMeeting(IRemoteHostInfo remoteHostInfo)
        {
            _scheduler.Schedule(() =>
            {
                if (_stateDependencies.IsMeetingEnabled)
                {
                    CurrentMembershipState.RejoinMeeting(remoteHostInfo);
                }
                else
                {
                    RespondWithNoLicenseAndRelease(remoteHostInfo);
                }
            });
        }

        private void RespondWithNoLicenseAndRelease(IRemoteHostInfo remoteHostInfo)
        {
            Log.Warn("Responding to request with 'No License' response");
            // A host made only for this reply is released straight after it, so nothing keeps it.
            var remoteHost = _stateDependencies.RemoteHostFactory.Make(remoteHostInfo);
            remoteHost.RespondToMeetingRequest(InvitationResponse.NoLicense);
            _stateDependencies.RemoteHostFactory.Release(remoteHost);
        }

        public void GetMeetingRole(Action<MeetingRole> result)
        {
            // The role is read inside scheduled work, so it reflects only transitions already
            // processed. The value is then handed to the caller through RaiseEvent, which keeps
            // callback exceptions away from the fatal-error path.
            _scheduler.Schedule(() => _scheduler.RaiseEvent(() => result(CurrentMembershipState.GetMeetingRole())));
        }

        public void GetWhiteboardState(Action<WhiteboardSharingState> callback)
        {
            _scheduler.Schedule(() => _scheduler.RaiseEvent(() => callback(CurrentMembershipState.WhiteboardState)));
        }

        public void StartMeeting(MeetingRoster meetingRoster)
        {
            Log.Info("Start a meeting.");
            _scheduler.Schedule(() =>
            {
                if (_stateDependencies.IsMeetingEnabled)
                {
                    // Unlike invitations, a disabled meeting gets no reply here. It is only
                    // logged.
                    CurrentMembershipState.StartMeeting(meetingRoster);
                }
                else
                {
                    Log.Warn("Not staring meeting because meetings are not enabled.");
                }
            });
        }

        public void UpdateRoster(IEnumerable<IMeetingMember> added, IEnumerable<IMeetingMember> removed)
        {
            // The added and removed sequences are passed on as they are. If they are evaluated
            // lazily, that happens when the state reads them on the scheduler.
            _scheduler.Schedule(() => CurrentMembershipState.UpdateMeetingRoster(added, removed));
        }

        public void ChangePresenter(IMeetingMember newPresenter)
        {
            _scheduler.Schedule(() => CurrentMembershipState.RequestMemberToStartPresenting(newPresenter));
        }

        public void StopPresenting()
        {
            _scheduler.Schedule(() => CurrentMembershipState.StopPresenting());
        }

        public void RequestToHostToStartPresenting()
        {
            _scheduler.Schedule(() => CurrentMembershipState.RequestToHostToStartPresenting());
        }

        public void EndMeeting()
        {
            _scheduler.Schedule(() => CurrentMembershipState.EndMeeting());
        }

        public void ViewingStatusUpdated(ViewingStatus viewingStatus)
        {
            _scheduler.Schedule(() => CurrentMembershipState.ViewingStatusUpdated(viewingStatus));
        }

        public void GetMeetingRoster(Action<MeetingRoster> callback)
        {
            _scheduler.Schedule(() => _scheduler.RaiseEvent(() => callback(CurrentMembershipState.GetMeetingRoster())));
        }
    }

    /// <summary>
    /// Wraps IWorkScheduler with logging, a stop flag and error handling. State work and client
    /// callbacks are treated differently: a failure in state work triggers the exception action,
    /// while a failure in a callback is only logged.
    /// </summary>
    public class LoggingScheduler
    {
        private readonly IWorkScheduler _workScheduler;
        private readonly TraceQueue _log;
        private readonly object _owner;
        private readonly Action _actionToTakeOnExceptionDuringScheduledWork;
        /// <summary>
        /// This starts true and only StopAllWork changes it. Work that was queued before the change
        /// still checks the flag when it runs.
        /// </summary>
        private bool _running;

        public LoggingScheduler(IWorkScheduler workScheduler, TraceQueue log, object owner, Action actionToTakeOnExceptionDuringScheduledWork)
        {
            _workScheduler = workScheduler;
            _log = log;
            _owner = owner;
            _actionToTakeOnExceptionDuringScheduledWork = actionToTakeOnExceptionDuringScheduledWork;
            _running = true;
            // StateMachineMeeting passes itself as owner before it sets CurrentMembershipState.
            _log.Info("Created loggingScheduler by {0}", owner.ToString());
        }

        public void StopAllWork()
        {
            _log.Trace("Stopping all work for {0}", _owner);
            _running = false;
        }

        public void Schedule(Action workToDo, string extraInfo = null, Action workToDoIfNotRunning = null, [CallerMemberName]string methodName = "", [CallerLineNumber]int lineNumber = 0)
        {
            _workScheduler.Schedule(() =>
            {
                // The description is built when the work runs, so the owner's ToString shows the
                // state at that moment, not at queue time.
                var description = Description(methodName, lineNumber, extraInfo);
                if (!_running)
                {
                    _log.Debug("Can not complete scheduled work {0} because this work has been aborted.", description);

                    // The fallback runs only when the scheduler has stopped, and any exception it
                    // throws is logged and swallowed.
                    if (workToDoIfNotRunning != null)
                    {
                        try
                        {
                            _log.Debug("Performing 'work to do if not running'");
                            workToDoIfNotRunning();
                        }
                        catch (Exception ex)
                        {
                            _log.Warn(ex, "Error while performing workToDoIfNotRunning for {0}", description);
                        }
                    }
                }
                else
                {
                    try
                    {
                        _log.Trace("Executing {0}", description);
                        workToDo();
                    }
                    catch (Exception ex)
                    {
                        _log.Error(ex, "Exception during scheduled work. {0}. Performing action to take on exception.", description);
                        // The exception action runs before the rethrow. What happens to the
                        // rethrown exception is up to IWorkScheduler.
                        _actionToTakeOnExceptionDuringScheduledWork();
                        throw;
                    }
                }
            });
        }

        public void RaiseEvent(Action response, string extraInfo = null, [CallerMemberName]string methodName = "", [CallerLineNumber]int lineNumber = 0)
        {
            _workScheduler.RaiseEvent(() =>
            {
                var description = Description(methodName, lineNumber, extraInfo);
                if (!_running)
                {
                    // After a stop, callbacks are dropped with a warning, and there is no fallback
                    // as there is in Schedule.
                    _log.Warn("Can not raise scheduled response {0} because this response has been aborted.", description);
                }
                else
                {
                    try
                    {
                        _log.Trace("Raising {0}", description);
                        response();
                    }
                    catch (Exception ex)
                    {
                        // Exceptions from client callbacks are logged and swallowed. They never
                        // trigger the exception action, so a faulty subscriber cannot reset the
                        // meeting.
                        _log.Error(ex, "Exception during scheduled client response. {0}", description);
                    }
                }
            });
        }

        private string Description(string methodName, int lineNumber, string extraInfo)
        {
            // For example, extraInfo "retry" becomes " [retry]" and is appended last. A null
            // extraInfo is formatted as nothing.
            if (extraInfo != null) { extraInfo = string.Format(" [{0}]", extraInfo); }
            return string.Format("'{0}:{1}' (line {2}) {3}", _owner, methodName, lineNumber, extraInfo);
        }
    }
}
