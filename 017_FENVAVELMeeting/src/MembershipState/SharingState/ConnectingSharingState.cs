/*
 * Tries to reach a presenter before viewing it. EnteredState asks the presenter factory for a
 * presenter and then waits for that presenter's connection-check result. A Successful result hands
 * the presenter to a new ViewingSharingState. A failed make or a non-successful check releases the
 * presenter and moves to WaitingSharingState. Factory and presenter callbacks go through Scheduler
 * before they touch state.
 */
namespace FENVAVEL.Meeting.MembershipState.SharingState
{
    public class ConnectingSharingState : SharingStateBase
    {
        private readonly IViewingInfo _viewingInfo;
        /// <summary>
        /// Set only when the factory reports Made; read later by the connection-result handler.
        /// </summary>
        private IPresenter _presenter;

        public ConnectingSharingState(ISharingStateContext sharingStateContext, StateDependencies stateDependencies, IViewingInfo viewingInfo)
            : base(sharingStateContext, stateDependencies)
        {
            _viewingInfo = viewingInfo;
        }

        public override void EnteredState()
        {
            // The factory answers through a callback. The handling is scheduled, and
            // ReleasePresenter is passed as the scheduler's third argument alongside the work.
            StateDependencies.PresenterFactory.Make(_viewingInfo, (result, presenter) => Scheduler.Schedule(() =>
                {
                    if (result != PresenterFactoryResult.Made)
                    {
                        Log.Warn("Couldn't connect to '{0}'", _viewingInfo);
                        SharingStateContext.OnCantConnectToPresenter(_viewingInfo);
                        ReleasePresenter(presenter);
                        // Any factory result other than Made ends the attempt; the context is
                        // told first so it can report the failure before the state changes.
                        SharingStateContext.SetSharingState(new WaitingSharingState(SharingStateContext, StateDependencies));
                        return;
                    }

                    _presenter = presenter;

                    // Subscribed before StartRaisingEvents, so the handler is attached by the time
                    // the presenter begins raising events.
                    presenter.ConnectionResult += PresenterOnConnectionResult;
                    presenter.StartRaisingEvents();
                },
                string.Format("CheckConnection to {0}", presenter),
                () => ReleasePresenter(presenter),
                "EnteredState"));
        }

        private void PresenterOnConnectionResult(CheckPresentingConnectionResult result)
        {
            // Unsubscribed before the work is queued, so a second result raised before this
            // runs is not queued and handled again.
            _presenter.ConnectionResult -= PresenterOnConnectionResult;

            Scheduler.Schedule(() =>
            {
                if (result != CheckPresentingConnectionResult.Successful)
                {
                    Log.Error("Connecting to presenter was not successful: {0}", result);
                    ReleasePresenter(_presenter);
                    SharingStateContext.SetSharingState(new WaitingSharingState(SharingStateContext, StateDependencies));
                    return;
                }

                // On success the presenter is not released: ownership moves to the viewing state,
                // which releases it in its own exit cleanup.
                SharingStateContext.SetSharingState(new ViewingSharingState(SharingStateContext, StateDependencies, _presenter, _viewingInfo));
            }, 
            string.Format("Processing CheckConnectionResult for {0}", _presenter),
            () => ReleasePresenter(_presenter),
            "PresenterOnConnectionResult");
        }

        private void ReleasePresenter(IPresenter presenter)
        {
            StateDependencies.PresenterFactory.Release(presenter);
        }

        public override void View(IViewingInfo viewingInfo)
        {
            // A new viewing request replaces this attempt with a fresh connecting state for the
            // new target.
            SharingStateContext.SetSharingState(new ConnectingSharingState(SharingStateContext, StateDependencies, viewingInfo));
        }

        public override void Present()
        {
            SharingStateContext.SetSharingState(new PresentingSharingState(SharingStateContext, StateDependencies));
        }
    }
}
