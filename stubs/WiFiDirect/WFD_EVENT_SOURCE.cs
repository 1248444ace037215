// STAND-IN: WiFiDirect.WFDWrapper.WFD_EVENT_SOURCE (vendor Wi-Fi Direct wrapper), the value P2PTools uses. The
// vendor's numeric value is not known; no native event buffer is ever produced here.
namespace WiFiDirect.WFDWrapper
{
    public enum WFD_EVENT_SOURCE
    {
        WFD_EVENT_SOURCE_GROUP = 1
    }
}
