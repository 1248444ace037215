// STAND-IN: WiFiDirect.WFDPublicLibrary.WFDPublicAPIHelper, the vendor's public Wi-Fi Direct session API. No
// session or client handle is ever opened here, so closing and cleaning up have nothing to do.
namespace WiFiDirect.WFDPublicLibrary
{
    public class WFDPublicAPIHelper
    {
        public void CloseSession()
        {
        }

        public void CloseClientHandle()
        {
        }

        public void Cleanup()
        {
        }
    }
}
