using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using Fix.Jalvera.Quateza.Common.Meetings;
using FENVAVEL.AddressBook;
using Fix.RemoteSite;
using FENVAVEL.Meeting;
using Calrevel.Messaging;
using Calrevel.Quateza.Common.Meetings.ConejoMeetings;
using MeetingRequest = Fix.Jalvera.Quateza.Common.Meetings.MeetingRequest;
using MeetingRole = Fix.Jalvera.Quateza.Common.Meetings.MeetingRole;
using ViewingStatus = Fix.Jalvera.Quateza.Common.Meetings.ViewingStatus;

namespace Fix.Jalvera.Quateza.Common
{
    /// <summary>
    /// Values are implicit ordinals. Inserting a member before the end renumbers every later
    /// member, so new formats belong at the end, as p1920x2160_59 is.
    /// </summary>
    public enum FactoryOutputFormat
    {
        VGA_59,
        SVGA_59,
        XGA_59,
        SXGA_59,
        UXGA_59,
        QXGA_59,
        p848x480_59,
        p856x484_59,
        p960x540_59,
        p1024x576_59,
        p1280x800_59,
        p1366x768_59,
        p1600x1024_59,
        p1400x1050_59,
        p1680x1050_59,
        p1920x1200_59,
        p1920x1200DVI_59,
        p2048x1080_59,
        p2048x1200_59,
        p2048x1200DVI_59,
        p2560x1600_59,
        p480_59,
        p720_59,
        p1080_59,
        MicroTile_1x3_59,
        MicroTile_2x3_59,
        MicroTile_3x2_59,

        p1080_29,
        p1080_24,
        i480_29,
        i1080_29,

        VGA_50,
        SVGA_50,
        XGA_50,
        SXGA_50,
        UXGA_50,
        QXGA_50,
        p848x480_50,
        p856x484_50,
        p960x540_50,
        p1024x576_50,
        p1280x800_50,
        p1366x768_50,
        p1600x1024_50,
        p1400x1050_50,
        p1680x1050_50,
        p1920x1200_50,
        p1856x1392_50,
        p1920x1440_50,
        p2048x1080_50,
        p2560x1600_50,
        p575_50,
        p720_50,
        p1080_50,
        MicroTile_1x3_50,
        MicroTile_2x3_50,
        MicroTile_3x2_50,
        i575_25,
        i1080_25,
        p1080_25,
        p1080_23_98,
        p2048x1080_24,
        p2048x1080_23_98,

        p1920x2160_59,

        // The names the factory output table (Calrevel.Common.OutputConfigFactorySortedList) keys
        // its timings by, and the names the server uses, are other spellings of the formats above
        // and share their values.
        FOF_VGA_59 = VGA_59,
        FOF_SVGA_59 = SVGA_59,
        FOF_XGA_59 = XGA_59,
        FOF_SXGA_59 = SXGA_59,
        FOF_UXGA_59 = UXGA_59,
        FOF_QXGA_59 = QXGA_59,
        FOF_848x480_59 = p848x480_59,
        FOF_856x484_59 = p856x484_59,
        FOF_960x540_59 = p960x540_59,
        FOF_1024x576_59 = p1024x576_59,
        FOF_1280x800_59 = p1280x800_59,
        FOF_1366x768_59 = p1366x768_59,
        FOF_1600x1024_59 = p1600x1024_59,
        FOF_1400x1050_59 = p1400x1050_59,
        FOF_1680x1050_59 = p1680x1050_59,
        FOF_1920x1200_59 = p1920x1200_59,
        FOF_1920x1200_RB_59 = p1920x1200DVI_59,
        FOF_2048x1080_59 = p2048x1080_59,
        FOF_2048x1200_59 = p2048x1200_59,
        FOF_2048x1200_RB_59 = p2048x1200DVI_59,
        FOF_2560x1600_59 = p2560x1600_59,
        FOF_480p_60_HD = p480_59,
        FOF_720p_60_HD = p720_59,
        FOF_1080_60_HD = p1080_59,
        FOF_MicroTile_1x3_1620p_60 = MicroTile_1x3_59,
        FOF_MicroTile_2x3_60 = MicroTile_2x3_59,
        FOF_MicroTile_3x2_60 = MicroTile_3x2_59,
        FOF_1080_29_HD = p1080_29,
        FOF_VGA_50 = VGA_50,
        FOF_SVGA_50 = SVGA_50,
        FOF_XGA_50 = XGA_50,
        FOF_SXGA_50 = SXGA_50,
        FOF_UXGA_50 = UXGA_50,
        FOF_QXGA_50 = QXGA_50,
        FOF_848x480_50 = p848x480_50,
        FOF_856x484_50 = p856x484_50,
        FOF_960x540_50 = p960x540_50,
        FOF_1024x576_50 = p1024x576_50,
        FOF_1280x800_50 = p1280x800_50,
        FOF_1366x768_50 = p1366x768_50,
        FOF_1600x1024_50 = p1600x1024_50,
        FOF_1400x1050_50 = p1400x1050_50,
        FOF_1680x1050_50 = p1680x1050_50,
        FOF_1920x1200_50 = p1920x1200_50,
        FOF_1856x1392_50 = p1856x1392_50,
        FOF_1920x1440_50 = p1920x1440_50,
        FOF_2048x1080_50 = p2048x1080_50,
        FOF_2560x1600_50 = p2560x1600_50,
        FOF_575p_50_HD = p575_50,
        FOF_720p_50_HD = p720_50,
        FOF_1080_50_HD = p1080_50,
        FOF_MicroTile_1x3_1620p_50 = MicroTile_1x3_50,
        FOF_MicroTile_2x3_50 = MicroTile_2x3_50,
        FOF_MicroTile_3x2_50 = MicroTile_3x2_50,
        FOF_1080_25_HD = p1080_25,
        FOF_1080_24_HD = p1080_24,
        FOF_2048x1080_HD = p2048x1080_24,
        FOF_1080_2396_HD = p1080_23_98,
        FOF_2048x1080_2396_HD = p2048x1080_23_98,
        FOF_1920x2160_60 = p1920x2160_59,
        WideScreenHDTV1080P60 = p1080_59,
        WideScreenHDTV720P60 = p720_59
    };


    /// <summary>
    /// Unspecified is used by UpdateBackground as the default.
    /// </summary>
    public enum BackgroundOption
    {
        Default,
        Image,
        Color,
        Unspecified
    }

    public enum IxrinixMessageType { Info, Warning, Error, Preemption }

    /// <summary>
    /// Values are fixed explicitly. Three and Four are named by number only.
    /// </summary>
    public enum NetworkUsage
    {
        Adaptive = 0,
        Basic = 1,
        Advanced = 2,
        Three = 3,
        Four = 4
    }

    /// <summary>
    /// NotSet is 0, so an uninitialised field reads as NotSet.
    /// </summary>
    public enum NetworkDisplay
    {
        NotSet = 0,
        Wired,
        Wireless,
        Wap,
        WiredNic2,
        /// <summary>
        /// Wired address with the wireless SSID shown beside it (see NodeSettings.DisplayWireless).
        /// </summary>
        Both = Wired
    }

    public enum SecuritySessionState
    {
        /// <summary>
        /// This session is active.
        /// </summary>
        Started,

        /// <summary>
        /// This session expired by a user session timeout.
        /// </summary>
        Expired,

        /// <summary>
        /// This session has been ended for inactivity.
        /// </summary>
        EndedForInactivity,

        /// <summary>
        /// This session has been ended by an administrator.
        /// </summary>
        EndedByAdministrator,

        /// <summary>
        /// This session has been ended by the user.
        /// </summary>
        EndByUser,

        // Names the security service and its clients use for the states above.
        Secure = Started,
        Secured = Started,
        TimedSessionOver = Expired,
        StandardSessionTimedOut = EndedForInactivity,

        EndedThroughJalvera,
        InProgress,
        NoHostPasswordSetYet,
        InvalidPasswordTryAgain,
        The64CharacterLimitForThePasswordToShareWasExceeded
    }

    /// <summary>
    /// Starts at 1, so 0 is not a valid session type.
    /// </summary>
    public enum SecuritySessionType
    {
        /// <summary>
        /// Defines the role for the session to be of a standard user. This
        /// user has limited access to system configuration.
        /// </summary>
        Standard = 1,

        /// <summary>
        /// Defines the role for the session to be of an administrative user. This
        /// user has was is known as a lock down password. This user has full access
        /// to the entire system.
        /// </summary>
        Admin = 2,

        // Names the security service and the screen projector validate under.
        SecureSession = Standard,
        AdministratorSession = Admin,
        ViewOnly = Standard
    }

    // AnnotationState: one copy, in WhiteBoardStatus.cs, holds these members (On, Off, Unavailable) too.

    public interface IRemoteSiteSource
    {
        /// <summary>
        /// Event is raised when the remote sites have been changed.
        /// </summary>
        event Action RemoteSitesChanged;

        /// <summary>
        /// Get all the current remote sites.
        /// </summary>
        /// <returns></returns>
        List<Fix.RemoteSite.RemoteSite> GetRemoteSites();
    }

    public interface IWhiteboard
    {
        event Action<AnnotationState> AnnotationStateChanged;
        event Action<bool> VisibilityChanged;

        bool IsVisible { get; set; }

        AnnotationState AnnotationState { get; set; }

        /// <summary>
        /// Sends all the annotation commands up to the local input.
        /// </summary>
        void SendOutAnnotationCommands();

        void RemoveInputAnnotation(Guid id);

        /// <summary>
        /// Clears all traces of all the input's current annotations.
        /// </summary>
        void ClearAllAnnotationsAndWhiteboard();

        /// <summary>
        /// Disables the display of the whiteboard.
        /// </summary>
        /// <param name="sendToConnectedClients">True to have remote clients to update as well.</param>
        void DisableWhiteboard(bool sendToConnectedClients = true);

        /// <summary>
        /// Enables the display of the whiteboard.
        /// </summary>
        /// <param name="sendToConnectedClients">True to have remote clients to update as well.</param>
        void EnableWhiteboard(bool sendToConnectedClients = true);

        /// <summary>
        /// Get the current copy of the whiteboard image.
        /// </summary>
        Bitmap GetWhiteboardImage();

        WhiteBoardStatus GetWhiteBoardStatus();

        void MeetingEnded();

        void PresentingStarting();

        void ViewingStarting(ConnectionInfo connectionInfo);
    }

    /// <summary>
    /// An address book of entries keyed by Guid that can also be read as remote sites.
    /// </summary>
    public interface IIxrinixAddressBook : IAddressBook<IIxrinixAddressBookEntry, Guid>
    {
        List<Fix.RemoteSite.RemoteSite> GetRemoteSites();
    }

    public interface IIxrinixAddressBookEntry : IEntry<Guid>
    {
        MeetingRequestResponse Status { get; set; }

        bool IsSelected { get; set; }

        Guid ID { get; set; }

        string Name { get; set; }

        string HostName { get; set; }

        string IPAddressString { get; set; }

        IPAddress IPAddress { get; }

        string Location { get; set; }

        bool IsExternal { get; set; }

        int ExternalPort { get; set; }

        /// <summary>
        /// Returns a RemoteSite, not an entry, so it bridges to the remote site type.
        /// </summary>
        Fix.RemoteSite.RemoteSite Copy();
    }

    public interface IIxrinixAddressBookManager
    {
        event Action<IIxrinixAddressBook> BookUpdated;

        IIxrinixAddressBook Book { get; }

        void Add(IIxrinixAddressBookEntry newEntry);

        void Add(Fix.RemoteSite.RemoteSite newEntry);

        void ReplaceAddressBook(IIxrinixAddressBook newAddressBook);

        void ReplaceAddressBook(IEnumerable<Fix.RemoteSite.RemoteSite> remoteSites);

        void Remove(Guid id);
    }

    public enum IxrinixInfoVisibility
    {
        None,
        Primary,
        Secondary,
        Both,
        PrimaryOnly = Primary,
        SecondaryOnly = Secondary
    }

    public interface IIxrinixMeeting
    {
        event Action<MeetingRole> MeetingRoleChanged;
        event Action<bool> WhiteboardChanged;
        event Action<AnnotationState> AnnotationChanged;
        event Action<List<MeetingMember>> MeetingRosterUpdated;
        event Action<List<MeetingRequest>> MeetingRequestsUpdated;
        event Action<EndMeetingReason> MeetingEnded;
        event Action<MeetingViewingInfo> PresentingStarting;
        event Action<MeetingViewingInfo> ViewingStarting;

        List<MeetingRequest> GetPendingMeetingRequests();
        MeetingRole GetCurrentMeetingRole();

        void EndCurrentMeeting();

        bool IsChangingPresenterAllowed { get; }

        int GetVersion();
        bool StartMeeting(List<Fix.RemoteSite.RemoteSite> remoteSites);

        /// <summary>
        /// Adds and drops members by ID in one call.
        /// </summary>
        string ManageMeeting(List<Guid> addList, List<Guid> dropList);

        /// <summary>
        /// Change the current presenter in this meeting to a different off site member.
        /// In order to call this method your current meeting role must be host and the public method
        /// is not allowed.
        /// </summary>
        void ChangePresenter(Guid memberId);

        /// <summary>
        /// Removes you as the Presenter. Only the host is allowed to call this method.
        /// </summary>
        bool StopPresenting();

        /// <summary>
        /// Makes a request to the host to take over presenter duties. Only guest members in a meeting are
        /// allowed to create these requests.
        /// </summary>
        void RequestToHostToStartPresenting();

        /// <summary>
        /// Approve or reject a given request to be presenter.
        /// Only the host is allowed to call this method.
        /// </summary>
        /// <param name="requestId"></param>
        /// <param name="response"></param>
        void AnswerRequest(string requestId, bool response);

        /// <summary>
        /// Updates the status of a viewing authorization session.
        /// </summary>
        void ViewingStatusUpdated(MeetingViewingInfo viewingInfo, ViewingStatus viewingStatus);

        void SetAutoAcceptMeetingRequests(bool autoAcceptMeetingRequests);

        MeetingViewingInfo LastViewingInfo { get; }

        List<MeetingMember> Members { get; }

        bool InMeeting { get; }
    }
}
