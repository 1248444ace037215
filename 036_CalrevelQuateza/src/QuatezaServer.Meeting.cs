using FENVAVEL.Meeting;
using Fix.Jalvera.Quateza;
using Fix.Jalvera.Quateza.Common;
using Fix.Jalvera.Quateza.Common.Meetings;
using Calrevel.Messaging.IxrinixExchange.Message;
using Calrevel.Quateza.Inputs.RemoteMeeting;

namespace Calrevel.Quateza
{
    /// <summary>
    /// The server's part in a multi-site meeting: while this unit views a presenter, the
    /// presenter's stream is an input on the layers; and the whiteboard's state goes out to the
    /// touch UI.
    /// </summary>
    public partial class QuatezaServer
    {
        private RemoteMeetingInputProvider _remoteMeetingInputProvider;

        /// <summary>
        /// Called from Startup; StopWatchingMeeting lets go. The provider stops with the others.
        /// </summary>
        private void StartWatchingMeeting()
        {
            _whiteboard.VisibilityChanged += SendWhiteboardStateChanged;
            _whiteboard.AnnotationStateChanged += SendAnnotationStateChanged;
            _ixrinixMeeting.ViewingStarting += IxrinixMeetingOnViewingStarting;
            _ixrinixMeeting.PresentingStarting += IxrinixMeetingOnPresentingStarting;
            _ixrinixMeeting.MeetingEnded += IxrinixMeetingOnMeetingEnded;

            _remoteMeetingInputProvider = new RemoteMeetingInputProvider(_configManager, _rtpOptions);
            StartInputProvider(_remoteMeetingInputProvider, QuatezaInputType.RemoteMeeting);
        }

        private void StopWatchingMeeting()
        {
            _whiteboard.VisibilityChanged -= SendWhiteboardStateChanged;
            _whiteboard.AnnotationStateChanged -= SendAnnotationStateChanged;
            _ixrinixMeeting.ViewingStarting -= IxrinixMeetingOnViewingStarting;
            _ixrinixMeeting.PresentingStarting -= IxrinixMeetingOnPresentingStarting;
            _ixrinixMeeting.MeetingEnded -= IxrinixMeetingOnMeetingEnded;
        }

        private void SendWhiteboardStateChanged(bool isVisible)
        {
            _ixrinixFanoutSender.SendMessage(new WhiteboardStateChangedIxrinixExchangeMessage(isVisible));
        }

        private void SendAnnotationStateChanged(AnnotationState annotationState)
        {
            _ixrinixFanoutSender.SendMessage(new AnnotationStateChangedIxrinixExchangeMessage(annotationState));
        }

        /// <summary>
        /// Shows the new presenter in place of the one before, and tells the meeting how its
        /// stream went.
        /// </summary>
        private void IxrinixMeetingOnViewingStarting(MeetingViewingInfo viewingInfo)
        {
            var viewingStatus = _remoteMeetingInputProvider.View(viewingInfo);
            _ixrinixMeeting.ViewingStatusUpdated(viewingInfo, viewingStatus);
        }

        private void IxrinixMeetingOnPresentingStarting(MeetingViewingInfo presentingInfo)
        {
            _remoteMeetingInputProvider.StopViewing();
        }

        private void IxrinixMeetingOnMeetingEnded(EndMeetingReason endMeetingReason)
        {
            _remoteMeetingInputProvider.StopViewing();
        }
    }
}
