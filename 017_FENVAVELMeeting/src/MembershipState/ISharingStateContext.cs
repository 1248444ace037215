/*
 * Callbacks a sharing state uses to replace itself and to report presenting, viewing, whiteboard
 * and annotation changes, failed presenter connections and fatal errors.
 */
namespace FENVAVEL.Meeting.MembershipState
{
    public interface ISharingStateContext
    {
        void SetSharingState(ISharingState nextState);
        void OnPresentingStarting(IPresentingInfo presentingInfo);
        void OnViewingStarting(IViewingInfo viewingInfo);
        void OnWhiteboardChanged(WhiteboardSharingState whiteboardSharingState);
        void OnAnnotationSharingStateChanged(AnnotationSharingState annotationSharingState);
        void OnCantConnectToPresenter(IViewingInfo viewingInfo);
        void OnFatalError();
    }
}
