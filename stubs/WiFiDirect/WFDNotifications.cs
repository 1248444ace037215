// STAND-IN: WiFiDirect.WFDWrapper.WFDNotifications, the vendor wrapper's native notification sink. With no
// Wi-Fi Direct adapter no group request ever arrives, so the event is never raised.
namespace WiFiDirect.WFDWrapper
{
    public class WFDNotifications
    {
#pragma warning disable 67
        public static event WfdNotificationGroupRequestReceived WfdNotificationGroupRequestReceivedEvent;
#pragma warning restore 67

        public void Cleanup()
        {
        }

        public void Dispose()
        {
        }
    }
}
