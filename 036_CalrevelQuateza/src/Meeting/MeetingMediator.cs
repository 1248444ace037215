/*
 * Links meeting events to the rest of the node. Start subscribes handlers to the meeting and to
 * config changes, then applies the current config at once; Stop removes the meeting event
 * handlers. Role, request and roster changes are rebroadcast through the fanout sender as exchange
 * messages. Meeting end, presenting and viewing drive the whiteboard and local audio. The field
 * _mutedInputId carries audio state between handlers: viewing fills it, and presenting or meeting
 * end restores the input it holds and clears it.
 */
using System;
using System.Collections.Generic;
using FENVAVEL.Inputs;
using FENVAVEL.Meeting;
using Fix.Jalvera.Quateza.Common;
using Fix.Jalvera.Quateza.Common.Meetings;
using Calrevel.Quateza.Common.Meetings.ConejoMeetings;
using Calrevel.Messaging.IxrinixExchange.Message;
using Calrevel.Messaging.Fanout;
using Calrevel.Messaging.IxrinixExchange;
using MeetingRole = Fix.Jalvera.Quateza.Common.Meetings.MeetingRole;

namespace Calrevel.Quateza.Meeting
{
    public class MeetingMediator : IComponent
    {
        #region Variables

        private readonly IIxrinixMeeting _ixrinixMeeting;
        private readonly RabbitMeetingMember _hostMeetingMember;
        private readonly IConfigManager _configManager;
        private readonly IWhiteboard _whiteboard;
        private readonly IExchangeSender<IIxrinixFanoutExchangeSendingMessage> _fanoutSender;
        private readonly IAudioManager _audioManager;
        /// <summary>
        /// Id of the input that was enabled before viewing muted local audio. It is null when
        /// nothing is waiting to be restored, which is how UnmuteLocalAudio knows whether to act.
        /// </summary>
        private Guid? _mutedInputId;

        #endregion

        #region Properties

        // IComponent.
        public string Name
        {
            get { return "Meeting Mediator"; }
        }

        #endregion

        #region Constructor

        public MeetingMediator(IIxrinixMeeting ixrinixMeeting, RabbitMeetingMember hostMeetingMember,
            IConfigManager configManager, IWhiteboard whiteboard, 
            IExchangeSender<IIxrinixFanoutExchangeSendingMessage> fanoutSender, IAudioManager audioManager)
        {
            _ixrinixMeeting = ixrinixMeeting;
            _hostMeetingMember = hostMeetingMember;
            _configManager = configManager;
            _whiteboard = whiteboard;
            _fanoutSender = fanoutSender;
            _audioManager = audioManager;
        }

        #endregion

        // IComponent
        public void Start()
        {
            _ixrinixMeeting.MeetingEnded += IxrinixMeetingOnIxrinixMeetingEnded;
            _ixrinixMeeting.PresentingStarting += IxrinixMeetingOnPresentingStarting;
            _ixrinixMeeting.ViewingStarting += IxrinixMeetingOnViewingStarting;
            _ixrinixMeeting.WhiteboardChanged += MeetingOnWhiteboardChanged;
            _ixrinixMeeting.AnnotationChanged += IxrinixMeetingOnAnnotationChanged;
            _ixrinixMeeting.MeetingRosterUpdated += MeetingOnMeetingRosterUpdated;
            _ixrinixMeeting.MeetingRequestsUpdated += IxrinixMeetingOnMeetingRequestsUpdated;
            _ixrinixMeeting.MeetingRoleChanged += IxrinixMeetingOnMeetingRoleChanged;
            
            _configManager.ConfigChanged += ConfigManagerOnConfigChanged;
            // Applies the config already loaded, so the node name and the auto-accept setting take
            // effect without waiting for a change event.
            ConfigManagerOnConfigChanged(_configManager.Config);
        }

        public void Stop()
        {
            _ixrinixMeeting.MeetingEnded -= IxrinixMeetingOnIxrinixMeetingEnded;
            _ixrinixMeeting.PresentingStarting -= IxrinixMeetingOnPresentingStarting;
            _ixrinixMeeting.ViewingStarting -= IxrinixMeetingOnViewingStarting;
            _ixrinixMeeting.WhiteboardChanged -= MeetingOnWhiteboardChanged;
            _ixrinixMeeting.AnnotationChanged -= IxrinixMeetingOnAnnotationChanged;
            _ixrinixMeeting.MeetingRosterUpdated -= MeetingOnMeetingRosterUpdated;
            _ixrinixMeeting.MeetingRequestsUpdated -= IxrinixMeetingOnMeetingRequestsUpdated;
            _ixrinixMeeting.MeetingRoleChanged -= IxrinixMeetingOnMeetingRoleChanged;
        }

        #region Event Handlers

        /// <summary>
        /// Handler for configuration changes.
        /// </summary>
        private void ConfigManagerOnConfigChanged(Config config)
        {
            // Keeps the host member's displayed name in step with the configured node name.
            _hostMeetingMember.Name = config.NodeName;
            _ixrinixMeeting.SetAutoAcceptMeetingRequests(config.AutoAcceptMeetingRequests);
        }

        private void IxrinixMeetingOnMeetingRoleChanged(MeetingRole meetingRole)
        {
            _fanoutSender.SendMessage(new MeetingRoleChangedIxrinixExchangeMessage(meetingRole));
        }

        private void IxrinixMeetingOnMeetingRequestsUpdated(List<MeetingRequest> meetingRequests)
        {
            _fanoutSender.SendMessage(new MeetingRequestsUpdateIxrinixExchangeMessage(meetingRequests));
        }

        private void MeetingOnMeetingRosterUpdated(List<MeetingMember> updatedMeetingMembers)
        {
            // Besides the member list, the roster message carries whether changing presenter is
            // allowed, read at the moment the roster update arrives.
            _fanoutSender.SendMessage(new ConnectedClientsChangedIxrinixExchangeMessage(updatedMeetingMembers, _ixrinixMeeting.IsChangingPresenterAllowed));
        }

        private void IxrinixMeetingOnIxrinixMeetingEnded(EndMeetingReason endMeetingReason)
        {
            // Restores any input muted while viewing before the whiteboard is told the meeting
            // ended.
            UnmuteLocalAudio();
            _whiteboard.MeetingEnded();
        }

        private void IxrinixMeetingOnPresentingStarting(MeetingViewingInfo viewingInfo)
        {
            // Taking over as presenter ends viewing, so the input muted for it is turned back on.
            UnmuteLocalAudio();
            _whiteboard.PresentingStarting();
        }

        private void IxrinixMeetingOnViewingStarting(MeetingViewingInfo meetingPresentingInfo)
        {
            MuteLocalAudio();
            // The whiteboard is given the presenter's connection info so it can follow that
            // member's session.
            _whiteboard.ViewingStarting(meetingPresentingInfo.ConnectionInfo);
        }

        private void MeetingOnWhiteboardChanged(bool isVisible)
        {
            _whiteboard.IsVisible = isVisible;
        }

        private void IxrinixMeetingOnAnnotationChanged(AnnotationState annotationState)
        {
            _whiteboard.AnnotationState = annotationState;
        }

        #endregion

        /// <summary>
        /// Mutes local audio inputs when receiving someone else's broadcast, allowing that member's inputs to be the active ones.
        /// This will be unmuted when the broadcast ends, and we become the presenter again.
        /// </summary>
        private void MuteLocalAudio()
        {
            // The stored id is kept until an unmute. Two viewing starts in a row with no unmute in
            // between keep the id returned by the first call.
            var previouslyEnabledId = _audioManager.DisableAllAudioAndReturnIdOfPrevouslyEnabledAudio();
            // If the audio manager returns null here, the field stays empty, and a later viewing
            // start can still record an id.
            if (!_mutedInputId.HasValue)
            {
                _mutedInputId = previouslyEnabledId;
            }
        }

        /// <summary>
        /// Unmutes local audio inputs when broadcasting has ended (We become the presenter again).
        /// </summary>
        private void UnmuteLocalAudio()
        {
            // When no id is stored, for example on presenting start or meeting end with no prior
            // viewing, audio is left as it is. Clearing the field after re-enabling lets the next
            // viewing record a fresh id.
            if (_mutedInputId.HasValue)
            {
                _audioManager.EnableAudio(_mutedInputId.Value, true);
                _mutedInputId = null;
            }
        }
    }
}
