// STAND-IN: the Windows SDK's WLAN_NOTIFICATION_ACM codes (wlanapi.h), as 021 uses them.
namespace Calrevel.Quateza.Wifi
{
    /// <summary>
    /// Notification codes of the auto-configuration module (source ACM).
    /// </summary>
    public enum WLAN_NOTIFICATION_CODE_ACM
    {
        wlan_notification_acm_autoconf_enabled = 1,
        wlan_notification_acm_autoconf_disabled,
        wlan_notification_acm_background_scan_enabled,
        wlan_notification_acm_background_scan_disabled,
        wlan_notification_acm_bss_type_change,
        wlan_notification_acm_power_setting_change,
        wlan_notification_acm_scan_complete,
        wlan_notification_acm_scan_fail,
        wlan_notification_acm_connection_start,
        wlan_notification_acm_connection_complete,
        wlan_notification_acm_connection_attempt_fail,
        wlan_notification_acm_filter_list_change,
        wlan_notification_acm_interface_arrival,
        wlan_notification_acm_interface_removal,
        wlan_notification_acm_profile_change,
        wlan_notification_acm_profile_name_change,
        wlan_notification_acm_profiles_exhausted,
        wlan_notification_acm_network_not_available,
        wlan_notification_acm_network_available,
        wlan_notification_acm_disconnecting,
        wlan_notification_acm_disconnected,
        wlan_notification_acm_adhoc_network_state_change
    }
}
