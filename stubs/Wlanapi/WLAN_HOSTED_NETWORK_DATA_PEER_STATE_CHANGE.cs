// STAND-IN: the Windows SDK's WLAN_HOSTED_NETWORK_DATA_PEER_STATE_CHANGE (wlanapi.h), the data of a hosted
// network peer state change notification, as 021 reads it (28 bytes: two 12-byte peer states and a reason).
namespace Calrevel.Quateza.Wifi
{
    /// <summary>
    /// A change of a peer's state on the hosted network.
    /// </summary>
    public struct WLAN_HOSTED_NETWORK_DATA_PEER_STATE_CHANGE
    {
        public WLAN_HOSTED_NETWORK_PEER_STATE OldState;
        public WLAN_HOSTED_NETWORK_PEER_STATE NewState;
        public WLAN_HOSTED_NETWORK_REASON PeerStateChangeReason;
    }
}
