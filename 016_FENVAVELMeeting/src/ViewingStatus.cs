/*
 * Pairs viewing info with a connection state and is passed to ViewingStatusUpdated. Both values
 * are set only by the constructor, and its text form prints the state followed by the info.
 */
namespace FENVAVEL.Meeting
{
    public class ViewingStatus
    {
        public IViewingInfo ViewingInfo { get; private set; }
        public ViewingStatusState State { get; private set; }

        public ViewingStatus(IViewingInfo viewingInfo, ViewingStatusState state)
        {
            ViewingInfo = viewingInfo;
            State = state;
        }

        public override string ToString()
        {
            return string.Format("{0} {1}", State, ViewingInfo);
        }
    }
}
