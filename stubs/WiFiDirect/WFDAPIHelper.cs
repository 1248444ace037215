// STAND-IN: WiFiDirect.WFDWrapper.WFDAPIHelper, the vendor's Wi-Fi Direct device helper (native, behind a
// C++/CLI wrapper). No Wi-Fi Direct adapter is present here: discovery finds no device, no device list
// or pairing profile is handed out, and accepting a session gives no session handle.
namespace WiFiDirect.WFDWrapper
{
    public unsafe class WFDAPIHelper
    {
        /// <summary>The config method offered in the next negotiation (0: the framework's default).</summary>
        public uint PreferredLocalPCConfigMethod { get; set; }

        /// <summary>The pairing profile XML (UTF-16) of the last accepted session; none here.</summary>
        public void* XMLPairProfile
        {
            get { return null; }
        }

        /// <summary>The native list of discovered devices; none here.</summary>
        public void* DiscoveredDevices
        {
            get { return null; }
        }

        /// <summary>Sets the listen (discoverable) state; there is no adapter to set it on.</summary>
        public void SetDiscoverableState(int discoverable)
        {
        }

        /// <summary>The local methods a peer offering these can use: the ones both sides support (none here).</summary>
        public uint ChooseLocalConfigMethodFromLocalSupported(uint configMethods)
        {
            return 0;
        }

        /// <summary>The local method to use against a peer supporting these (none here).</summary>
        public uint ChooseLocalConfigMethodFromRemoteSupported(uint configMethods)
        {
            return 0;
        }

        /// <summary>Accepts a group request. With no adapter no session opens, so the handle stays null.</summary>
        public void AcceptSession(void* session, sbyte* wpsKey, int goIntent, sbyte* goName, void** sessionHandle, bool persistent)
        {
            if (sessionHandle != null)
            {
                *sessionHandle = null;
            }
        }

        public void FlushDiscoveryCache()
        {
        }

        /// <summary>Runs a discovery; the number of devices found (none here).</summary>
        public uint DiscoverDevices()
        {
            return 0;
        }

        public void Dispose()
        {
        }
    }
}
