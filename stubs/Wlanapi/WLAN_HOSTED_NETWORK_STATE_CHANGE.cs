// STAND-IN: the Windows SDK's WLAN_HOSTED_NETWORK_STATE_CHANGE (wlanapi.h), the data of a hosted network
// state change notification, as 021 reads it.
namespace Calrevel.Quateza.Wifi
{
    /// <summary>
    /// A change of the hosted network's state.
    /// </summary>
    public struct WLAN_HOSTED_NETWORK_STATE_CHANGE
    {
        public WLAN_HOSTED_NETWORK_STATE OldState;
        public WLAN_HOSTED_NETWORK_STATE NewState;
        public WLAN_HOSTED_NETWORK_REASON StateChangeReason;
    }
}
