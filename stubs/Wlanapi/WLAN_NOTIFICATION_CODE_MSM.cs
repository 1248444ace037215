// STAND-IN: the Windows SDK's WLAN_NOTIFICATION_MSM codes (wlanapi.h), as 021 uses them.
namespace Calrevel.Quateza.Wifi
{
    /// <summary>
    /// Notification codes of the media-specific module (source MSM).
    /// </summary>
    public enum WLAN_NOTIFICATION_CODE_MSM
    {
        wlan_notification_msm_associating = 1,
        wlan_notification_msm_associated,
        wlan_notification_msm_authenticating,
        wlan_notification_msm_connected,
        wlan_notification_msm_roaming_start,
        wlan_notification_msm_roaming_end,
        wlan_notification_msm_radio_state_change,
        wlan_notification_msm_signal_quality_change,
        wlan_notification_msm_disassociating,
        wlan_notification_msm_disconnected,
        wlan_notification_msm_peer_join,
        wlan_notification_msm_peer_leave,
        wlan_notification_msm_adapter_removal,
        wlan_notification_msm_adapter_operation_mode_change
    }
}
