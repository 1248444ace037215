/*
 * Tracks whether the device is in use and raises IxrinixIdleStateChanged when the state moves
 * between InUse, Waiting and Idle. A one-second timer checks for activity (an active meeting, a
 * visible whiteboard, or any connected input) and passes the result to GetIxrinixIdleStateChange,
 * which counts _secondsUntilInactive down while nothing is active. Event handlers and the timer
 * share state under _idleMonitorLock, and the change event is raised outside the lock. The
 * countdown length comes from SetInactivitySeconds; until that is called, the state goes straight
 * from InUse to Idle.
 */
using System;
using System.Linq;
using FENVAVEL.Inputs;
using FENVAVEL.Logging;
using FENVAVEL.Meeting;
using Fix.Jalvera.Quateza.Common;
using Fix.Jalvera.Quateza.Common.Meetings;
using Calrevel.Messaging;
using Calrevel.Messaging.IxrinixExchange;
using Calrevel.Messaging.IxrinixExchange.Message;
using Calrevel.Messaging.Fanout;
using Calrevel.Sys;
using IInput=FENVAVEL.Inputs.IInput;

namespace Calrevel.Quateza.IxrinixIdleMonitor
{
    public class ServerWatchingIxrinixIdleMonitorComponent : IIxrinixIdleMonitor, IComponent
    {
        private readonly IWhiteboard _whiteboard;
        private readonly IIxrinixMeeting _ixrinixMeeting;
        private readonly IInputManager _inputManager;
        private readonly object _idleMonitorLock;
        private readonly System.Timers.Timer _timer;
        private bool _isCurrentlyInMeeting;
        /// <summary>
        /// Seconds left before Idle; a value above 0 while nothing is active means Waiting. It
        /// stays null until a change to InUse happens with _inactivitySeconds set.
        /// </summary>
        private int? _secondsUntilInactive;
        /// <summary>
        /// Configured countdown length; null means there is no Waiting period.
        /// </summary>
        private int? _inactivitySeconds;
        private bool _isWhiteboardCurrentlyVisible;
        private IxrinixIdleState _currentIxrinixIdleState;
        private static readonly TraceQueue Log = new TraceQueue(typeof (ServerWatchingIxrinixIdleMonitorComponent));

        /// <summary>
        /// Starts as an empty delegate, so raising the event needs no null check.
        /// </summary>
        public event Action<IxrinixIdleState> IxrinixIdleStateChanged = delegate { };

        public string Name
        {
            get { return "Ixrinix Idle Monitor"; }
        }

        public ServerWatchingIxrinixIdleMonitorComponent(IWhiteboard whiteboard, IIxrinixMeeting ixrinixMeeting, IInputManager inputManager)
        {
            _whiteboard = whiteboard;
            _ixrinixMeeting = ixrinixMeeting;
            _inputManager = inputManager;
            _idleMonitorLock = new object();
            _secondsUntilInactive = null;
            _inactivitySeconds = null;
            // Starting as Idle means the first active tick reports InUse, while inactive ticks
            // report nothing.
            _currentIxrinixIdleState = IxrinixIdleState.Idle;
            // A 1000 ms interval makes each tick one second of countdown. System.Timers.Timer
            // raises Elapsed on thread-pool threads, which is why shared fields are locked.
            _timer = new System.Timers.Timer(1000.0);
            _timer.Elapsed += _timer_Elapsed;
        }

        public void Start()
        {
            _ixrinixMeeting.MeetingEnded += IxrinixMeetingOnMeetingEnded;
            _ixrinixMeeting.PresentingStarting += IxrinixMeetingOnPresentingStarting;
            _ixrinixMeeting.ViewingStarting += IxrinixMeetingOnViewingStarting;
            _whiteboard.VisibilityChanged += WhiteboardOnVisibilityChanged;
            _timer.Start();
        }

        public void Stop()
        {
            _ixrinixMeeting.MeetingEnded -= IxrinixMeetingOnMeetingEnded;
            _ixrinixMeeting.PresentingStarting -= IxrinixMeetingOnPresentingStarting;
            _ixrinixMeeting.ViewingStarting -= IxrinixMeetingOnViewingStarting;
            _whiteboard.VisibilityChanged -= WhiteboardOnVisibilityChanged;
            _timer.Stop();
        }

        private void WhiteboardOnVisibilityChanged(bool isVisible)
        {
            lock (_idleMonitorLock)
            {
                _isWhiteboardCurrentlyVisible = isVisible;
            }
        }

        private void IxrinixMeetingOnViewingStarting(MeetingViewingInfo meetingViewingInfo)
        {
            lock (_idleMonitorLock)
            {
                _isCurrentlyInMeeting = true;
            }
        }

        private void IxrinixMeetingOnPresentingStarting(MeetingViewingInfo meetingViewingInfo)
        {
            lock (_idleMonitorLock)
            {
                _isCurrentlyInMeeting = true;
            }
        }

        private void IxrinixMeetingOnMeetingEnded(EndMeetingReason endMeetingReason)
        {
             lock (_idleMonitorLock)
             {
                 _isCurrentlyInMeeting = false;
             }
        }

        public void SetInactivitySeconds(int inactiveAfterThisManySeconds)
        {
            lock(_idleMonitorLock)
            {
                _inactivitySeconds = inactiveAfterThisManySeconds;
                // Only a countdown that is already running is restarted with the new length. At 0
                // or null, the new value is loaded on the next change to InUse.
                if (_secondsUntilInactive != null && _secondsUntilInactive.Value > 0)
                    ResetSecondsUntilInactive();
            }
        }

        private void _timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            IxrinixIdleState? changedState;

            lock (_idleMonitorLock)
            {
                // The state decision is made under the lock, and the event is raised after the
                // lock is released, so subscribers run without holding it.
                changedState = GetIxrinixIdleStateChange(IsIxrinixCurrentlyActive());
            }

            if (changedState != null)
                OnIxrinixIdleStateChanged(changedState.Value);
        }

        private void OnIxrinixIdleStateChanged(IxrinixIdleState state)
        {
            Log.Info("The Idle State of the Ixrinix is now: {0}", state);
            IxrinixIdleStateChanged(state);
        }

        /// <summary>
        /// Trace with _inactivitySeconds 3: the first active tick returns InUse and loads the
        /// countdown to 3. Inactive ticks take it to 2 (returns Waiting), 1 (returns null) and 0
        /// (returns Idle). Activity during Waiting returns InUse and reloads it to 3.
        /// </summary>
        public IxrinixIdleState? GetIxrinixIdleStateChange(bool isIxrinixCurrentlyActive)
        {
            // The decrement happens before classifying, so with a countdown of 1 the first
            // inactive tick reaches 0 and goes straight to Idle, never reporting Waiting.
            if(!isIxrinixCurrentlyActive && _secondsUntilInactive != null && _secondsUntilInactive.Value > 0)
                _secondsUntilInactive = _secondsUntilInactive.Value - 1;
                
            var result = GetIdleState(isIxrinixCurrentlyActive);

            if (result == _currentIxrinixIdleState)
                return null;

            // The countdown is loaded when the state becomes InUse, so it runs down once activity
            // stops: Waiting while it runs, then Idle.
            if (result == IxrinixIdleState.InUse && _inactivitySeconds != null)
                _secondsUntilInactive = _inactivitySeconds.Value;

            _currentIxrinixIdleState = result;
            return _currentIxrinixIdleState;
        }

        private IxrinixIdleState GetIdleState(bool isIxrinixCurrentlyActive)
        {
            if (isIxrinixCurrentlyActive)
                return IxrinixIdleState.InUse;
            else if (_secondsUntilInactive != null && _secondsUntilInactive.Value > 0)
                return IxrinixIdleState.Waiting;
            else
                return IxrinixIdleState.Idle;

        }

        private void ResetSecondsUntilInactive()
        {
            if (_inactivitySeconds != null)
            {
                Log.Debug("Setting seconds until inactive to: {0}", _inactivitySeconds.Value);
                _secondsUntilInactive = _inactivitySeconds.Value;    
            } 
        }

        /// <summary>
        /// Returns true at the first match, checked in this order: meeting, whiteboard, then any
        /// provider with a connected input. A provider with a null input list counts as not
        /// connected.
        /// </summary>
        private bool IsIxrinixCurrentlyActive()
        {
            try
            {
                if (_isCurrentlyInMeeting)
                    return true;

                if (_isWhiteboardCurrentlyVisible)
                    return true;

                return _inputManager.GetInputProviders().Any(provider =>
                                                             {
                                                                 var inputs = provider.GetCurrentInputs();
                                                                 var providerIsConnected = inputs != null &&
                                                                                           inputs.Any(
                                                                                               i => i.IsInputConnected);

                                                                 return providerIsConnected;
                                                             });
            }
            catch (Exception e)
            {
                // An error counts as active, which keeps the state at InUse or moves it there
                // instead of letting the countdown run out.
                Log.Error(e, "Error determining if the Ixrinix is currently active. Assuming yes.");
                return true;
            }
        }
    }
}
