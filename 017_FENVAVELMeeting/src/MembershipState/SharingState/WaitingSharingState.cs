/*
 * Idle sharing state that waits for a view or present intent, then swaps itself out on the shared
 * context for a state built from the same context and dependencies.
 */
namespace FENVAVEL.Meeting.MembershipState.SharingState
{
    public class WaitingSharingState : SharingStateBase
    {
        public WaitingSharingState(
            ISharingStateContext sharingStateContext,
            StateDependencies stateDependencies)
            : base(sharingStateContext, stateDependencies)
        {
        }

        #region Intents

        /// <summary>
        /// The viewing info goes only to the new connecting state.
        /// </summary>
        public override void View(IViewingInfo viewingInfo)
        {
            SharingStateContext.SetSharingState(new ConnectingSharingState(SharingStateContext, StateDependencies, viewingInfo));
        }

        public override void Present()
        {
            SharingStateContext.SetSharingState(new PresentingSharingState(SharingStateContext, StateDependencies));
        }

        #endregion
    }
}
