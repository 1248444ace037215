using FENVAVEL.Meeting;
using Fix.Jalvera.Quateza;
using Fix.Jalvera.Quateza.Common;
using Fix.Jalvera.Quateza.Common.Meetings;
using Calrevel.Messaging.IxrinixExchange.Message;
using Calrevel.Quateza.Inputs.RemoteMeeting;

namespace Calrevel.Quateza
{
    /// <summary>
    /// The server's part in a multi-site meeting: in a meeting the outputs run at the meeting
    /// resolution; while this unit presents, the encoder streams the composited outputs with the
    /// presenting info's login; while it views a presenter, the presenter's stream is an input on
    /// the layers; and the whiteboard's state goes out to the touch UI.
    /// </summary>
    public partial class QuatezaServer
    {
        private RemoteMeetingInputProvider _remoteMeetingInputProvider;
        private volatile bool _isPresenting;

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
            _ixrinixMeeting.MeetingRoleChanged += IxrinixMeetingOnMeetingRoleChanged;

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
            _ixrinixMeeting.MeetingRoleChanged -= IxrinixMeetingOnMeetingRoleChanged;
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
            _isPresenting = false;
            var viewingStatus = _remoteMeetingInputProvider.View(viewingInfo);
            _ixrinixMeeting.ViewingStatusUpdated(viewingInfo, viewingStatus);
        }

        /// <summary>
        /// The viewers log in to this unit's stream with the presenting info's user and password.
        /// </summary>
        private void IxrinixMeetingOnPresentingStarting(MeetingViewingInfo presentingInfo)
        {
            _remoteMeetingInputProvider.StopViewing();
            _encoder.SetRtspUserPass(presentingInfo.RtspUsername, presentingInfo.RtspPassword);
            _isPresenting = true;
        }

        private void IxrinixMeetingOnMeetingEnded(EndMeetingReason endMeetingReason)
        {
            _isPresenting = false;
            _remoteMeetingInputProvider.StopViewing();
            _encoder.ClearRtspUserPass();
            StartOutputs(_configManager.Config);
        }

        /// <summary>
        /// In a meeting the outputs take the meeting resolution (16:9, at most the config's width),
        /// and the layers are laid out for it.
        /// </summary>
        private void IxrinixMeetingOnMeetingRoleChanged(Fix.Jalvera.Quateza.Common.Meetings.MeetingRole meetingRole)
        {
            if (meetingRole == Fix.Jalvera.Quateza.Common.Meetings.MeetingRole.None)
                return;

            var maxWidth = _configManager.Config.MeetingResolutionMaxWidth;
            _outputManager.MaxMeetingResolutionWidth = maxWidth;
            _outputManager.MaxMeetingResolutionHeight = maxWidth * 9 / 16;
            _outputManager.StartMeetingResolution();
            Relayout();
        }
    }
}
