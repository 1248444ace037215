// STAND-IN: WiFiDirect.WFDWrapper.WfdNotificationGroupRequestReceived, the vendor wrapper's callback for a
// Wi-Fi Direct group event; pData points at the native event buffer.
namespace WiFiDirect.WFDWrapper
{
    public unsafe delegate void WfdNotificationGroupRequestReceived(void* pData);
}
