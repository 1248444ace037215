// STAND-IN: WiFiDirect.WFDWrapper.WFDRoleType (vendor Wi-Fi Direct wrapper), the value P2PTools uses.
namespace WiFiDirect.WFDWrapper
{
    public enum WFDRoleType
    {
        WFD_ROLE_TYPE_UNKNOWN = 0
    }
}
