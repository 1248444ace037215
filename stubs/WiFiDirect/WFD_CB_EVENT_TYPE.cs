// STAND-IN: WiFiDirect.WFDWrapper.WFD_CB_EVENT_TYPE (vendor Wi-Fi Direct wrapper), the values P2PTools uses.
// The vendor's numeric values are not known; no native event buffer is ever produced here.
namespace WiFiDirect.WFDWrapper
{
    public enum WFD_CB_EVENT_TYPE
    {
        WFD_CB_EVENT_GROUP_REQUEST_RECEIVED = 1,
        WFD_CB_EVENT_GROUP_PEER_STATE_CHANGED,
        WFD_CB_EVENT_LOCAL_GO_NEG_REQUEST_SEND_CONF_REQ_RECEIVED,
        WFD_CB_EVENT_REMOTE_GO_NEG_REQUEST_RECEIVED,
        WFD_CB_EVENT_GC_JOIN_REQUEST_RECEIVED
    }
}
