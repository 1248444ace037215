using System;


namespace Calrevel.Quateza.Wifi
{
    #region WLAN_HOSTED_NETWORK_CONNECTION_SETTINGS
    /// <summary>
    /// Specifies the connection settings of a hosted network.
    /// This is also known as the 'WLAN_HOSTED_NETWORK_CONNECTION_SETTINGS' structure.
    /// </summary>
    public struct WLAN_HOSTED_NETWORK_CONNECTION_SETTINGS
    {
        /// <summary>
        /// The SSID of a hosted network.
        /// </summary>
        public DOT11_SSID hostedNetworkSSID;
        /// <summary>
        /// The maximum number of peers allowed to connect to the hosted network.
        /// </summary>
        public UInt32 dwMaxNumberOfPeers;
    }
    #endregion

    #region WLAN_HOSTED_NETWORK_NOTIFICATION_CODE
    /// <summary>
    /// Defines a hosted network notification code, which is contained in a notification information structure.
    /// This is also known as the 'WLAN_HOSTED_NETWORK_NOTIFICATION_CODE' structure.
    /// </summary>
    public enum WLAN_HOSTED_NETWORK_NOTIFICATION_CODE
    {
        /// <summary>
        /// The hosted network state has changed.
        /// </summary>
        wlan_hosted_network_state_change = 0x00001000,
        /// <summary>
        /// A peer has changed state.
        /// </summary>
        wlan_hosted_network_peer_state_change = 0x00001001,
        /// <summary>
        /// The hosted network radio state has changed.
        /// </summary>
        wlan_hosted_network_radio_state_change = 0x00001002,
    }
    #endregion

    #region WLAN_HOSTED_NETWORK_OPCODE
    /// <summary>
    /// Specifies the operational settings to query in a call to the WlanHostedNetworkQueryProperty function,
    /// and to set in a call to the WlanHostedNetworkSetProperty function.
    /// This is also known as the 'WLAN_HOSTED_NETWORK_OPCODE' enumeration.
    /// </summary>
    public enum WLAN_HOSTED_NETWORK_OPCODE
    {
        /// <summary>
        /// Get or set the connection settings.
        /// </summary>
        wlan_hosted_network_opcode_connection_settings,
        /// <summary>
        /// Get or set the security settings.
        /// </summary>
        wlan_hosted_network_opcode_security_settings,
        /// <summary>
        /// Get or set the station profile.
        /// </summary>
        wlan_hosted_network_opcode_station_profile,
        /// <summary>
        /// Get or set the enabled setting, which contains a BOOL that is set to TRUE if the network should be enabled and FALSE if the network should be disabled.
        /// </summary>
        wlan_hosted_network_opcode_enable,
    }
    #endregion

    #region WLAN_HOSTED_NETWORK_PEER_AUTH_STATE
    /// <summary>
    /// Defines the authentication state of a peer on a hosted network.
    /// This is also known as the 'WLAN_HOSTED_NETWORK_PEER_AUTH_STATE' enumeration
    /// </summary>
    public enum WLAN_HOSTED_NETWORK_PEER_AUTH_STATE
    {
        /// <summary>
        /// The authentication state for a peer is not valid.
        /// </summary>
        wlan_hosted_network_peer_state_invalid,
        /// <summary>
        /// The peer is authenticated.
        /// </summary>
        wlan_hosted_network_peer_state_authenticated,
    }
    #endregion

    #region WLAN_HOSTED_NETWORK_PEER_STATE
    /// <summary>
    /// Specifies the state of a peer on a hosted network. 
    /// This is also known as the 'WLAN_HOSTED_NETWORK_PEER_STATE' structure.
    /// </summary>
    public struct WLAN_HOSTED_NETWORK_PEER_STATE
    {
        /// <summary>
        /// The MAC address of the peer.
        /// </summary>
        public DOT11_MAC_ADDRESS PeerMacAddress;

        /// <summary>
        /// The authentication state of the peer.
        /// </summary>
        public WLAN_HOSTED_NETWORK_PEER_AUTH_STATE PeerAuthState;
    }
    #endregion

    #region WLAN_HOSTED_NETWORK_REASON
    /// <summary>
    /// Defines the result of a hosted network operation.
    /// This is also known as the 'WLAN_HOSTED_NETWORK_REASON' enumeration.
    /// </summary>
    public enum WLAN_HOSTED_NETWORK_REASON
    {
        /// <summary>
        /// Operation was successful.
        /// </summary>
        wlan_hosted_network_reason_success,
        /// <summary>
        /// Unspecified failure.
        /// </summary>
        wlan_hosted_network_reason_unspecified,
        /// <summary>
        /// Operation failed due to bad parameters.
        /// </summary>
        wlan_hosted_network_reason_bad_parameters,
        /// <summary>
        /// Hosted network service is shutting down.
        /// </summary>
        wlan_hosted_network_reason_service_shutting_down,
        /// <summary>
        /// Hosted network service ran out of system resources.
        /// </summary>
        wlan_hosted_network_reason_insufficient_resources,
        /// <summary>
        /// Operation failed because the calling process was not elevated.
        /// </summary>
        wlan_hosted_network_reason_elevation_required,
        /// <summary>
        /// Operation failed because a change request to write was made
        /// from a process that did not have the correct permissions.
        /// </summary>
        wlan_hosted_network_reason_read_only,
        /// <summary>
        /// The hosted network service persistent store is not available.
        /// </summary>
        wlan_hosted_network_reason_persistence_failed,
        /// <summary>
        /// Unable to crypt the security information.
        /// </summary>
        wlan_hosted_network_reason_crypt_error,
        /// <summary>
        /// Unable to impersonate the client.
        /// </summary>
        wlan_hosted_network_reason_impersonation,
        /// <summary>
        /// Operation failed because the hosted network was not already started.
        /// </summary>
        wlan_hosted_network_reason_stop_before_start,
        /// <summary>
        /// Operation failed because the interface is available.
        /// </summary>
        wlan_hosted_network_reason_interface_available,
        /// <summary>
        /// Operation failed because the interface is unavailable.
        /// </summary>
        wlan_hosted_network_reason_interface_unavailable,
        /// <summary>
        /// Operation failed because the host miniport is stopped.
        /// </summary>
        wlan_hosted_network_reason_miniport_stopped,
        /// <summary>
        /// Operation failed because the host miniport has been started.
        /// </summary>
        wlan_hosted_network_reason_miniport_started,
        /// <summary>
        /// Operation failed because an incompatible connection has been started.
        /// </summary>
        wlan_hosted_network_reason_incompatible_connection_started,
        /// <summary>
        /// Operation failed because an incompatible connection has been stopped.
        /// </summary>
        wlan_hosted_network_reason_incompatible_connection_stopped,
        /// <summary>
        /// User controls prevent the operation.
        /// </summary>
        wlan_hosted_network_reason_user_action,
        /// <summary>
        /// Operation was aborted by the client.
        /// </summary>
        wlan_hosted_network_reason_client_abort,
        /// <summary>
        /// The infrastructure access point failed to start.
        /// </summary>
        wlan_hosted_network_reason_ap_start_failed,
        /// <summary>
        /// A peer joined the hosted network.
        /// </summary>
        wlan_hosted_network_reason_peer_arrived,
        /// <summary>
        /// A peer left the hosted network.
        /// </summary>
        wlan_hosted_network_reason_peer_departed,
        /// <summary>
        /// A peer timed out.
        /// </summary>
        wlan_hosted_network_reason_peer_timeout,
        /// <summary>
        /// Operation was denied by the Group Policy setting.
        /// </summary>
        wlan_hosted_network_reason_gp_denied,
        /// <summary>
        /// Operation failed because the service is unavailable.
        /// </summary>
        wlan_hosted_network_reason_service_unavailable,
        /// <summary>
        /// Hosted network device change.
        /// </summary>
        wlan_hosted_network_reason_device_change,
        /// <summary>
        /// Hosted network properties change.
        /// </summary>
        wlan_hosted_network_reason_properties_change,
        /// <summary>
        /// Hosted network virtual station blocking use.
        /// </summary>
        wlan_hosted_network_reason_virtual_station_blocking_use,
        /// <summary>
        /// Hosted network service available on virtual station.
        /// </summary>
        wlan_hosted_network_reason_service_available_on_virtual_station,
    }
    #endregion

    #region WLAN_HOSTED_NETWORK_STATE
    /// <summary>
    /// Defines the status of a hosted network.
    /// This is also known as the 'WLAN_HOSTED_NETWORK_STATE' enumeration.
    /// </summary>
    public enum WLAN_HOSTED_NETWORK_STATE
    {
        /// <summary>
        /// The hosted network is unavailable.
        /// </summary>
        wlan_hosted_network_unavailable,
        /// <summary>
        /// The hosted network is idle.
        /// </summary>
        wlan_hosted_network_idle,
        /// <summary>
        /// The hosted network is active.
        /// </summary>
        wlan_hosted_network_active,
    }
    #endregion

    #region DOT11_RADIO_STATE
    /// <summary>
    /// Specifies the state of the radio device.  Provides the current radio state.
    /// This is also known as the 'DOT11_RADIO_STATE' enumeration.
    /// </summary>
    public enum DOT11_RADIO_STATE
    {
        /// <summary>
        /// Zero means the radio state is not known. The numeric values must match the native
        /// enumeration.
        /// </summary>
        dot11_radio_state_unknown = 0,
        /// <summary>
        /// Hardware on.
        /// </summary>
        dot11_radio_state_on = 1,
        /// <summary>
        /// Hardware off.
        /// </summary>
        dot11_radio_state_off = 2,
    }
    #endregion
}
