// STAND-IN: WiFiDirect.WFDWrapper.WFDConfigMethod (vendor Wi-Fi Direct wrapper), the WPS config method flags
// P2PTools tests. DISPLAY is 128, as P2PTools' own comment says; the vendor's other values are not known, so
// they are other single bits, chosen here.
namespace WiFiDirect.WFDWrapper
{
    [System.Flags]
    public enum WFDConfigMethod
    {
        WFD_CONFIG_METHOD_DISPLAY = 0x0080,
        WFD_CONFIG_METHOD_KEYPAD = 0x0100,
        WFD_CONFIG_METHOD_PUSH_BUTTON = 0x0200
    }
}
