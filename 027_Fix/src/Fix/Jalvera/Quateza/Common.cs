using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Threading.Tasks;
using Fix.Jalvera.Quateza.Common.Meetings;
using Fix.Jalvera.Quateza.Wifi;
using FENVAVEL.AddressBook;
using Fix.RemoteSite;
using SolviVio;
using Calrevel.Messaging;
using Calrevel.Quateza.Common.Meetings.ConejoMeetings;
using FENVAVEL.Meeting;
using MeetingRequest = Fix.Jalvera.Quateza.Common.Meetings.MeetingRequest;

namespace Fix.Jalvera.Quateza
{
    /// <summary>
    /// Unknown is first, so default(QuatezaInputType) is Unknown. Members without a Description
    /// attribute have no display text of their own.
    /// </summary>
    public enum QuatezaInputType
    {
        Unknown,

        [Description("DVI")]
        DVI,

        [Description("Network Projector")]
        NetworkProjector,

        [Description("Airplay")]
        Airplay,

        Whiteboard,

        [Description("Remote Meeting")]
        RemoteMeeting,

        [Description("Screen Projector")]
        ScreenProjector,

        DuplicatedInput
    }

    public enum AudioOutputDeviceType
    {
        LineOut,
        DisplayA,
        DisplayB
    }

    public enum CurrentInputStatus
    {
        Okay,
        Lagging,
        Frozen,
        Offline,
        Unknown
    }

    /// <summary>
    /// The RequestSystemRestart comment says the service hard-reboots whatever the mode.
    /// </summary>
    public enum RestartMode
    {
        /// <summary>
        /// Restart the Quateza application
        /// </summary>
        ExitApplication, 

        /// <summary>
        /// Reboot and restart Quateza
        /// </summary>
        RebootSystem,

        /// <summary>
        /// Shutdown the machine and when it turns on restart Quateza.
        /// </summary>
        ShutdownSystem,

        // Names the JALVERA server and the external API restart under.
        Reboot = RebootSystem,
        Shutdown = ShutdownSystem
    }

    public interface IQuatezaServer
    {
        Common.ApplicationStatus GetApplicationStatus();
        QuatezaConfigurationInfo GetConfigurationInfo();
        Common.NodeSettings GetNodeSettings();
        List<QuatezaInputInfo> GetInputs();
        /// <summary>
        /// Maps a layer position to the input's ID.
        /// </summary>
        Guid GetInputIDByIndex(int layerIndex); //For Piece
        int GetOutputCount();

        /// <summary>
        /// Sets the forced display to be the current active source.
        /// If a source is forced it will show that input on all screens.
        /// And it will not accept new connections.
        /// </summary>
        /// <returns>True if forced currently</returns>
        bool ToggleForceDisplay();

        /// <summary>
        /// Send a disconnection request to the server for the given input.
        /// </summary>
        Task<bool> ForceDisconnect(Guid inputID);

        /// <summary>
        /// Enables the display of all inputs on this system to be shown upon connection.
        /// </summary>
        Task<bool> SetShowInputsUponConnection(bool showInputsUponConnection);

        /// <summary>
        /// Enables the display of numbers on the layers on this system.
        /// </summary>
        Task<bool> SetDisplayLayerNumbers(bool showNumbers);

        /// <summary>
        /// Issues a requests to the system to reboot, regardless of the mode the windows service will perform
        /// a hard system reboot.
        /// </summary>
        void RequestSystemRestart(RestartMode mode);

        /// <summary>
        /// Both overloads move one layer to another's position. One identifies layers by ID, the
        /// other by index.
        /// </summary>
        bool SetLayerIndex(Guid layerToMoveID, Guid newLayerPositionID);

        bool SetLayerIndex(int layerToMove, int newLayerPosition);

        bool SetInputVisibility(Guid inputID, bool isVisible);

        Task<bool> SetInputAudioEnabled(Guid inputID, bool isAudioEnabled);

        /// <summary>
        /// Defaults are an empty file name and removing the file after it is copied.
        /// </summary>
        bool SetBackgroundImage(Common.BackgroundOption option, string fileName = "", bool removeAfterCopy = true);

        bool SetNodeSettings(Common.NodeSettings settings);

        bool RotateLayers();

        void SetSingleSource(bool singleSource);

        bool IsSrcDuplicated();

        void SetPrimaryDisplay(PrimaryDisplay primarydisplay, bool saveToFile);

        List<string> GetSupportedResolutions();

        string GetCurrentOutputResolution();

        /// <summary>
        /// Get the current display configuration.
        /// </summary>
        QuatezaOutputInfo GetOutputInfo();

        /// <summary>
        /// This method will get all the inputs and if there are touch screens that are connected to the system it will then make
        /// the 1st natural associations. The natural associations take the input that is closest in location to the touch screen.
        /// </summary>
        void SetFirstTouchScreenAssociation();

        /// <summary>
        /// This method will retrieve a list of touch screen devices that were detected. The Collection contains two pieces of information:
        /// 1) ID of the Touch Screen 
        /// 2) Rectangle that describes where the touch screen is located on the screen. 
        /// </summary>
        List<Tuple<Guid, Rectangle>> GetInputLocations();

        /// <summary>
        /// This method will find out if the Touch Screens have been setup with the system. If no driver has been loaded up, this will return false.
        /// Otherwise, this will return true.
        /// </summary>
        bool CheckIfTouchIsSetup();

        /// <summary>
        /// Gets the licensed features in this version of CalrevelIxrinix.
        /// </summary>
        Common.LicensedFeatures GetLicensedFeatures();

        /// <summary>
        /// Generates a license request.
        /// </summary>
        /// <param name="customerInfo">The customer information to add to the license request.</param>
        /// <returns>Returns the request ID that was generated.</returns>
        Task<LicenseRequest> GenerateLicenseRequest(LicenseCustomerInformation customerInfo);

        /// <summary>
        /// Gets all the wifi networks the wifi card could connect too.
        /// </summary>
        List<CalrevelWifiInfo> GetWirelessNetworks();

        /// <summary>
        /// Connect to the wi-fi profile in the hardware.
        /// </summary>
        /// <param name="wifiInfo"></param>
        /// <returns></returns>
        bool ConnectToWirelessNetwork(CalrevelWifiInfo wifiInfo);

        /// <summary>
        /// Returns a list of ixrinix info messages that exist.
        /// </summary>
        /// <returns></returns>
        List<Common.IxrinixMessage> GetIxrinixMessages();

        /// <summary>
        /// Removes a ixrinix message.
        /// </summary>
        bool ClearIxrinixMessage(string messageID);

        /// <summary>
        /// Gets if a software update is required.
        /// </summary>
        /// <returns></returns>
        bool IsSoftwareUpdateRequired();

        /// <summary>
        /// Ignores that a software update is required.
        /// </summary>
        void IgnoreSoftwareUpdateRequired();

        /// <summary>
        /// Unspecified and an empty name are the defaults when the caller gives no background.
        /// </summary>
        void UpdateBackground(Common.BackgroundOption type = Common.BackgroundOption.Unspecified, string backgroundFileName = "");

        /// <summary>
        /// Configures the display to show the diagnostic information when a player
        /// enters the standby state.
        /// </summary>
        bool ShowDiagInfoOnInputs { get; set; }

        /// <summary>
        /// Get all the available audio devices names.
        /// </summary>
        List<string> GetAvailableAudioOutputDevices();
        /// <summary>
        /// Exchanges two layers given by index, unlike SetLayerIndex, which moves one layer.
        /// </summary>
        bool SwapLayers(int firstIndex, int secondIndex);
    }

    public interface ISecurity
    {
        event Action<Common.SecuritySessionState> SecurityStatusChanged;
        event Action SecuritySettingsChanged;
        event Action PasswordChanged;

        string StartSecureSession();
        /// <summary>
        /// The duration is a plain int; its unit is not given by this contract.
        /// </summary>
        bool SetIxrinixPassword(string password, int duration);
        bool EndSecureSession();
        void EndSecuritySession(Common.SecuritySessionState state);
        bool ValidatePassword(string password, Common.SecuritySessionType sessionType);
        /// <summary>
        /// Same check as ValidatePassword but takes the password in encrypted form, as returned by
        /// GetEncryptedIxrinixPassword.
        /// </summary>
        bool ValidateEncryptedPassword(string encryptedPassword, Common.SecuritySessionType sessionType);

        /// <summary>
        /// Simulates the ixrinix remaining idle for the idle timeout duration.
        /// </summary>
        void IxrinixIsIdle();
        string GetIxrinixPassword();        
        string GetEncryptedIxrinixPassword();
        int GetSecurityTimeLeft();
        Common.SecuritySettings GetSecuritySettings();
        bool SetSecuritySettings(Common.SecuritySettings settings);

        string GenerateMeetingPassword();
    }

    /// <summary>
    /// Values start at 1, so default(PrimaryDisplay), which is 0, is not a named display.
    /// </summary>
    public enum PrimaryDisplay
    {
        /// <summary>
        ///This represents display one's position as Primary. The purpose of this is to indicate that IxrinixScreen will be the display presenting Input content and DesktopScreen will be only for I.FT Management.
        /// </summary>
        A = 1,
        /// <summary>
        /// This represents display Two's position as Primary. The purpose of this is to indicate that DesktopScreen will be the display presenting Input content and IxrinixScreen will be only for I.FT Management.
        /// </summary>
        B = 2,
        /// <summary>
        /// B's window sits right of A's, so a primary on the right is B (the touch UI's name).
        /// </summary>
        Right = B,
        /// <summary>
        /// The touch UI's name for A as primary.
        /// </summary>
        APlaneRight = A,
    }
}
