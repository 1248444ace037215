/*
 * Builds a one-shot snapshot of device state by querying a server, a meeting, a remote site
 * source, a whiteboard and a security object in sequence inside the static Populate method,
 * copying each answer onto public properties. The parameterless constructor pre-creates most lists
 * and the settings and license objects, so Populate can append to the meeting request, wireless
 * network and message lists without null checks. Populate also fills fixed option lists for
 * meeting and projector streaming and builds four meeting presets from those lists by index. A few
 * read-only properties compute values from the stored state each time they are read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FENVAVEL.Logging;
using Fix.RemoteSite;
using Fix.Jalvera.Quateza.Common.Meetings;
using Fix.Jalvera.Quateza.Wifi;
using Calrevel.Sys.Information;
using Calrevel.Quateza.Common.Meetings.ConejoMeetings;
using SolviVio;

namespace Fix.Jalvera.Quateza.Common
{
    public class ApplicationStatus
    {
        public static ApplicationStatus Populate(IQuatezaServer server, IIxrinixMeeting ixrinixMeeting, IRemoteSiteSource remoteSiteSource, IWhiteboard whiteboard, ISecurity security)
        {
            TraceQueue tq = new TraceQueue("Calrevel.Quateza.QuatezaCore.ApplicationStatus");

            ApplicationStatus appStatus = new ApplicationStatus();

            //Configuration
            tq.Trace("ApplicationStatus - GetConfigurationInfo");
            // Fetched once up front and read twice further down, for DisplayLayerNumbers and
            // IsForceManualDisplay.
            QuatezaConfigurationInfo configInfo = server.GetConfigurationInfo();

            //Grabs a list of the current members of the meeting (including guests)
            tq.Trace("ApplicationStatus - GetMeetingMemebers");
            // Assigning here replaces the empty list the constructor created with the list the
            // meeting returns.
            appStatus.AudienceMembers = ixrinixMeeting.Members;

            // IsChangingPresenterAllowed
            appStatus.IsChangingPresenterAllowed = ixrinixMeeting.IsChangingPresenterAllowed;

            tq.Trace("ApplicationStatus - GetCurrentMeetingRole");
            // CurrentRole drives the derived RoleTypeID and RoleString properties below.
            appStatus.CurrentRole = ixrinixMeeting.GetCurrentMeetingRole();

            //Determines if we want to display the layer number on the popups
            appStatus.DisplayLayerNumbers = configInfo.DisplayLayerNumbersOnWeb;

            //Determines whether on Duplicate Primary
            tq.Trace("ApplicationStatus - IsSrcDuplicated");
            appStatus.DuplicateInput1 = server.IsSrcDuplicated();

            //Resolutions 
            tq.Trace("ApplicationStatus - GetSupportedResolutions");
            appStatus.SupportedOutputResolutions = server.GetSupportedResolutions();

            //Resolutions
            tq.Trace("ApplicationStatus - GetCurrentOutputResolution");
            appStatus.CurrentOutputResolution = server.GetCurrentOutputResolution();

            //Determines whether the currently selected input will be displayed when a client connects
            appStatus.IsForceManualDisplay = configInfo.ShowInputsUponConnection;

            //Determines whether or not the whiteboard options should be disabled or not
            tq.Trace("ApplicationStatus - IsWhiteBoardEnabled");
            // Both IsWhiteBoardEnabled and isWhiteBoardVisible read whiteboard.IsVisible, so after
            // Populate the two properties always hold the same value.
            appStatus.IsWhiteBoardEnabled = whiteboard.IsVisible;

            // Determines if the whiteboard is visibly displayed
            tq.Trace("ApplicationStatus - IsWhiteBoardEnabled");
            appStatus.isWhiteBoardVisible = whiteboard.IsVisible;

            //Annotation state (Draw, Erase, Off)
            tq.Trace("ApplicationStatus - GetCurrentAnnotationState");
            appStatus.CurrentAnnotationState = whiteboard.AnnotationState;

            //Input information, ordered by layer
            tq.Trace("ApplicationStatus - GetInputs");
            // OrderBy sorts ascending by LayerIndex and is stable, so inputs sharing an index keep
            // the server's order; ToList turns the result into the stored list.
            appStatus.LayerInfo = server.GetInputs().OrderBy(o => o.LayerIndex).ToList();

            //Network settings
            tq.Trace("ApplicationStatus - GetNodeSettings");
            appStatus.NodeSettings = server.GetNodeSettings();

            //List of remote sites
            tq.Trace("ApplicationStatus - GetRemoteSites");
            appStatus.RemoteClients = remoteSiteSource.GetRemoteSites();

            //Amount of time you can connect before you lose security
            tq.Trace("ApplicationStatus - GetSecurityTimeLeft");
            appStatus.SecuritySecondsLeft = security.GetSecurityTimeLeft();

            //Security settings
            tq.Trace("ApplicationStatus - GetSecuritySettings");
            appStatus.SecuritySettings = security.GetSecuritySettings();

            // Get all license options (multisite and wifi)
            tq.Trace("ApplicationStatus - GetLicensedFeatures");
            // LicenseItems has to be assigned before the four lines below read it.
            appStatus.LicenseItems = server.GetLicensedFeatures();

            // These flags are copied once, so they do not follow later changes to LicenseItems or
            // its license; the enabled values are worked out from expiry and overrides at this
            // moment.
            appStatus.MultisiteEnabled = appStatus.LicenseItems.IsMultiSiteEnabled;
            appStatus.WifiEnabled = appStatus.LicenseItems.IsWifiEnabled;
            appStatus.IsMultiSiteAvailableForPurchase = appStatus.LicenseItems.IsMultiSiteAvailableForPurchase;
            appStatus.IsWifiAvailableForPurchase = appStatus.LicenseItems.IsWifiAvailableForPurchase;

            //Gathers any waiting meeting requests
            tq.Trace("ApplicationStatus - GetCurrentMeetingRequest");
            // AddRange appends to the list made by the constructor; a null result from the meeting
            // would make List.AddRange throw ArgumentNullException.
            appStatus.CurrentMeetingRequest.AddRange(ixrinixMeeting.GetPendingMeetingRequests());

            //wifi info
            tq.Trace("ApplicationStatus - GetWirelessNetworks");
            appStatus.WirelessNetworks.AddRange(server.GetWirelessNetworks());

            tq.Trace("ApplicationStatus - GetIxrinixMessages");
            appStatus.IxrinixMessages.AddRange(server.GetIxrinixMessages());

            appStatus.IsSoftwareUpdateRequired = server.IsSoftwareUpdateRequired();

            //available devices for meeting audio options 
            tq.Trace("ApplicationStatus - GetAvailableAudioOutputDevices");
            appStatus.AvailableAudioOutputDevices = server.GetAvailableAudioOutputDevices();

            // The presets below pick entries from this list and the frame rate and width lists by
            // position, so reordering or shortening any of them changes the presets or makes an
            // index throw ArgumentOutOfRangeException.
            appStatus.MeetingEncodingBitRateOptions = new List<int>()
            {
                1024, 2048, 3072, 4096
            };

            appStatus.MeetingFrameRateOptions = new List<int>()
            {
                15, 30
            };

            appStatus.MeetingResolutionMaxWidthOptions = new List<int>()
            {
                1280, 1920
            };

            appStatus.MeetingMTUSizeOptions = new List<int>()
            {
                1250,
                1300,
                1350,
                1400,
                1450
            };

            appStatus.MeetingProtocolOptions = new List<string>()
            {
                "UDP",
                "TCP"
            };

            appStatus.ProjectorEncodingBitRateOptions = new List<int>()
            {
                1024, 2048, 3072, 4096
            };

            appStatus.ProjectorProtocolOptions = new List<string>()
            {
                "UDP",
                "TCP"
            };

            // Preset i takes bit rate i, frame rate index 0 for the first two and 1 for the last
            // two, and width index 1 for all four; for example the first is 1024, 15, 1920 and the
            // last is 4096, 30, 1920.
            appStatus.MeetingPresets = new List<MeetingPreset>()
            {
                //"Low Quality", "Standard", "High Quality", "Extreme Quality"
                new MeetingPreset(appStatus.MeetingEncodingBitRateOptions[0], appStatus.MeetingFrameRateOptions[0], appStatus.MeetingResolutionMaxWidthOptions[1]),
                new MeetingPreset(appStatus.MeetingEncodingBitRateOptions[1], appStatus.MeetingFrameRateOptions[0], appStatus.MeetingResolutionMaxWidthOptions[1]),
                new MeetingPreset(appStatus.MeetingEncodingBitRateOptions[2], appStatus.MeetingFrameRateOptions[1], appStatus.MeetingResolutionMaxWidthOptions[1]),
                new MeetingPreset(appStatus.MeetingEncodingBitRateOptions[3], appStatus.MeetingFrameRateOptions[1], appStatus.MeetingResolutionMaxWidthOptions[1]),
            };

            return appStatus;
        }

        /// <summary>
        /// Populate relies on these initialised collections for its AddRange calls;
        /// SupportedOutputResolutions, MeetingPresets, AvailableAudioOutputDevices and
        /// SecuritySettings are not created here and stay null until assigned.
        /// </summary>
        public ApplicationStatus()
        {
            RemoteClients = new List<RemoteSite.RemoteSite>();
            NodeSettings = new NodeSettings();
            LicenseItems = new LicensedFeatures();
            AudienceMembers = new List<MeetingMember>();
            LayerInfo = new List<QuatezaInputInfo>();
            CurrentMeetingRequest = new List<MeetingRequest>();
            WirelessNetworks = new List<CalrevelWifiInfo>();
            IxrinixMessages = new List<IxrinixMessage>();
            MeetingEncodingBitRateOptions = new List<int>();
            MeetingFrameRateOptions = new List<int>();
            MeetingResolutionMaxWidthOptions = new List<int>();
            MeetingMTUSizeOptions = new List<int>();
            MeetingProtocolOptions = new List<string>();
            ProjectorEncodingBitRateOptions = new List<int>();
            ProjectorProtocolOptions = new List<string>();
        }

        public NodeSettings NodeSettings { get; set; }
        public LicensedFeatures LicenseItems { get; set; }
        public SecuritySettings SecuritySettings { get; set; }
        public MeetingRole CurrentRole { get; set; }
        public List<MeetingRequest> CurrentMeetingRequest { get; set; }

        public List<CalrevelWifiInfo> WirelessNetworks { get; set; }

        public bool MultisiteEnabled { get; set; }
        public bool WifiEnabled { get; set; }
        public bool IsWifiAvailableForPurchase { get; set; }
        public bool IsMultiSiteAvailableForPurchase { get; set; }

        public string ProductName { get; set; }

        public List<IxrinixMessage> IxrinixMessages { get; set; }

        public CalrevelWifiStatus WifiState { get; set; }

        /// <summary>
        /// Returns the enum's underlying integer, so the number depends on how MeetingRole defines
        /// its members.
        /// </summary>
        public int RoleTypeID
        {
            get
            {
                return (int) this.CurrentRole;
            }
        }

        public string RoleString
        {
            get
            {
                // Any value not listed, as well as None, yields the text "None".
                switch (this.CurrentRole)
                {
                    case MeetingRole.Guest:
                        return "Guest";
                    case MeetingRole.Host:
                        return "Host";
                    case MeetingRole.Presenter:
                        return "Presenter";
                    case MeetingRole.None:
                        return "None";
                    default:
                        return "None";
                }
            }
        }

        public WifiType ConnectedWifi 
        {
            get
            {
                // Reads NodeSettings at call time; the constructor sets it, but if a caller
                // assigns null this line throws NullReferenceException.
                NetworkAdapterInfo ni = NodeSettings.GetConnectedNetworkAdapterInfoForWireless();

                // No connected wireless adapter gives NotSet.
                if (ni == null)
                    return WifiType.NotSet;

                // ToLower makes the match case-insensitive, so a description such as "Virtual
                // Adapter" yields WAP and any other connected adapter yields Wifi; a null
                // Description would throw here.
                if (ni.Description.ToLower().Contains("virtual"))
                    return WifiType.WAP;
                else
                    return WifiType.Wifi;
            }
        }

        public List<QuatezaInputInfo> LayerInfo { get; set; }
        public List<RemoteSite.RemoteSite> RemoteClients { get; set; }
        public bool isWhiteBoardVisible { get; set; }
        public List<MeetingMember> AudienceMembers { get; set; }
        public bool IsChangingPresenterAllowed { get; set; }
        public bool IsWhiteBoardEnabled { get; set; }
        public AnnotationState CurrentAnnotationState { get; set; }
        public bool IsForceManualDisplay { get; set; }
        public bool DisplayLayerNumbers { get; set; }
        public int SecuritySecondsLeft { get; set; }
        public List<String> SupportedOutputResolutions { get; set; }
        public string CurrentOutputResolution { get; set; }
        public bool DuplicateInput1 { get; set; }

        public List<MeetingPreset> MeetingPresets { get; set; }
        public List<int> MeetingEncodingBitRateOptions { get; set; }
        public List<int> MeetingFrameRateOptions { get; set; }
        public List<int> MeetingResolutionMaxWidthOptions { get; set; }
        public List<int> MeetingMTUSizeOptions { get; set; }
        public List<string> MeetingProtocolOptions { get; set; }

        public List<int> ProjectorEncodingBitRateOptions { get; set; }
        public List<string> ProjectorProtocolOptions { get; set; }

        public bool IsSoftwareUpdateRequired { get; set; }
        public List<string> AvailableAudioOutputDevices { get; set; }
    }
}
