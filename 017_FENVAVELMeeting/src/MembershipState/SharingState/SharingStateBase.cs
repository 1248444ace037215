/*
 * Base for sharing states. It supplies logging, a LoggingScheduler given the context's
 * OnFatalError, and default members. The defaults log a wrong call. For ViewerConnected, the
 * default also answers the viewer NotPresenting and releases it at once. Subclasses override only
 * the calls that are valid in their state.
 */
using FENVAVEL.Logging;

namespace FENVAVEL.Meeting.MembershipState.SharingState
{
    public class SharingStateBase : ISharingState
    {
        private WrongCallLogger WrongCallLogger { get; set; }

        protected TraceQueue Log { get; private set; }

        protected ISharingStateContext SharingStateContext { get; private set; }

        protected StateDependencies StateDependencies { get; private set; }

        protected LoggingScheduler Scheduler { get; private set; }

        protected SharingStateBase(ISharingStateContext sharingStateContext, StateDependencies stateDependencies)
        {
            SharingStateContext = sharingStateContext;
            StateDependencies = stateDependencies;
            Log = new TraceQueue(this);
            WrongCallLogger = new WrongCallLogger(Log);
            Scheduler = new LoggingScheduler(StateDependencies.WorkScheduler, Log, this, sharingStateContext.OnFatalError);
        }

        public override string ToString()
        {
            // Returns only the concrete type name, for example "ViewingSharingState".
            return GetType().Name;
        }

        public virtual WhiteboardSharingState WhiteboardState
        {
            get
            {
                WrongCallLogger.LogWrongCall("WhiteboardState");
                // After logging the wrong call, callers still get a defined value, None.
                return WhiteboardSharingState.None;
            }
        }

        public virtual void Present()
        {
            WrongCallLogger.LogWrongCall("Present");
        }
        
        public virtual void View(IViewingInfo viewingInfo)
        {
            WrongCallLogger.LogWrongCall("View");
        }

        public virtual void ViewerConnected(IRemoteViewerInfo remoteViewerInfo)
        {
            WrongCallLogger.LogWrongCall("ViewerConnected");

            IViewer viewer = StateDependencies.ViewerFactory.Make(remoteViewerInfo);
            // Even in a state that does not take viewers, the viewer gets a NotPresenting answer
            // before it is handed back to the factory.
            viewer.ConnectionResult(CheckPresentingConnectionResult.NotPresenting);
            StateDependencies.ViewerFactory.Release(viewer);
        }

        public virtual void EnteredState()
        {
        }

        /// <summary>
        /// This is not virtual: StopAllWork always runs first and the DoExitingState hook second,
        /// so no subclass can reorder the two steps.
        /// </summary>
        public void ExitingState()
        {
            Scheduler.StopAllWork();
            DoExitingState();
        }

        public virtual MeetingRole GetMeetingRole()
        {
            // The default role is None; PresentingSharingState overrides it with Presenter.
            return MeetingRole.None;
        }

        protected virtual void DoExitingState()
        {
        }
    }
}
