// STAND-IN: WiFiDirect.WFDWrapper.WFDAPIException (vendor Wi-Fi Direct wrapper); P2PTools only creates it.
using System;

namespace WiFiDirect.WFDWrapper
{
    public class WFDAPIException : Exception
    {
    }
}
