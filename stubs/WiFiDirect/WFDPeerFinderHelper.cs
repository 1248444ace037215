// STAND-IN: WiFiDirect.WFDWrapper.WFDPeerFinderHelper (vendor Wi-Fi Direct wrapper); P2PTools only creates it.
namespace WiFiDirect.WFDWrapper
{
    public class WFDPeerFinderHelper
    {
    }
}
