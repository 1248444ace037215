// STAND-IN: WiFiDirect.WFDWrapper.WFDDeviceInfo (vendor Wi-Fi Direct wrapper); P2PTools only declares it.
namespace WiFiDirect.WFDWrapper
{
    public class WFDDeviceInfo
    {
    }
}
