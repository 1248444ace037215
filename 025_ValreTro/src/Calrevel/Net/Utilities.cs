/*
 * Static helpers that list local network adapters, check whether a TCP endpoint accepts
 * connections, parse MAC address strings, and change an adapter's IP settings through WMI and
 * netsh. Adapter lists are built from NetworkInterface and cached per address family in a shared,
 * locked SortedList until ClearCaches runs; the address lookups and the connectivity check all
 * read through that cache. The SetDynamicIPAddress and SetStaticIPAddress overloads clean up their
 * input and pass it to SetIPAddress. SetIPAddress finds the Win32_NetworkAdapterConfiguration
 * instance by MAC and then either enables DHCP or applies addresses, gateways and DNS in that
 * order, sending IPv6 addresses through netsh. MAC text is parsed by TryParseMacAddress (":" or
 * "-" separators) or by GetMacArray (three layouts).
 */
namespace Calrevel.Net
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Management;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;

    using Calrevel.Sys.Information;

    using FENVAVEL.Logging;

    /// <summary>
    /// Stateless apart from the two static caches, which are guarded by locking on the cache
    /// objects themselves, so the members can be called from several threads.
    /// </summary>
    public static class Utilities
    {
        /// <summary>
        /// Length of a MAC address in bytes. Both parsers size their output from it and
        /// TryParseMacAddress requires twice this many hex digits.
        /// </summary>
        public const int MacAddressBytes = 6;

        /// <summary>
        /// Cache of mac addresses corresponding to remote addresses.
        /// </summary>
        private static readonly SortedList<string, byte[]> cachedRemoteMacAddresses =
            new SortedList<string, byte[]>();

        /// <summary>
        /// Cache of local adapter lists corresponding to address families (Ipv4 / Ipv6).
        /// </summary>
        private static readonly SortedList<AddressFamily, List<NetworkAdapterInfo>> cachedLocalAdapters =
            new SortedList<AddressFamily, List<NetworkAdapterInfo>>();

        /// <summary>
        /// Determine if there is a valid Network Connection.
        /// </summary>
        /// <returns> True if there the network is up, false otherwise. </returns>
        public static bool NetworkConnectionAvailable(AddressFamily addressFamily = AddressFamily.InterNetwork)
        {
            // returen true if we have network connection
            return NetworkInterface.GetIsNetworkAvailable()
                   && (Utilities.GetFirstLocalIPAddress(addressFamily) != null);
        }

        /// <summary>
        /// Clears any cached information conerning local adapters / remote mac addresses.
        /// </summary>
        public static void ClearCaches()
        {
            // Each cache is locked and cleared separately, so a reader may briefly see one cleared
            // while the other is not yet. The next GetLocalAdapterList call for a family rebuilds
            // that family's entry from the live interfaces.
            lock (Utilities.cachedLocalAdapters)
            {
                Utilities.cachedLocalAdapters.Clear();
            }

            lock (Utilities.cachedRemoteMacAddresses)
            {
                Utilities.cachedRemoteMacAddresses.Clear();
            }
        }

        /// <summary>
        /// Gets the list of local IP addresses.
        /// </summary>
        /// <param name="addressFamily">AddressFamily to return (Ipv4/Ipv6)</param>
        /// <returns> The list of local IP addresses.</returns>
        public static IEnumerable<IPAddress> GetLocalIPAddressList(
            AddressFamily addressFamily = AddressFamily.InterNetwork)
        {
            // Goes through the per-family cache, so the addresses reflect the adapters as they
            // were when the cache entry was built, not necessarily the current state.
            return GetLocalAdapterList(addressFamily).Select(s => s.LocalAddress);
        }

        /// <summary>
        /// Matches the adapter description case-insensitively and only looks at IPv4 unicast
        /// addresses. When several adapters match, each one overwrites the previous result, so the
        /// last match in enumeration order wins. Returns null when nothing matches or no match has
        /// an IPv4 address. Operational status and interface type are not filtered, so the result
        /// may describe an adapter that is down. The result is not cached.
        /// </summary>
        public static NetworkAdapterInfo GetNetworkAdapterInfoByNameSubstring(string subString)
        {
            NetworkAdapterInfo networkAdapterInfo = null;
            // Queries the live interface list on every call, unlike GetLocalAdapterList.
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Both sides are upper-cased so that, for example, "gigabit" matches a description
                // containing "Gigabit". subString must not be null.
                if (adapter.Description.ToUpper().Contains(subString.ToUpper()))
                {
                    IPInterfaceProperties props = adapter.GetIPProperties();
                    if (props != null)
                    {
                        UnicastIPAddressInformation ipInfo =
                            props.UnicastAddresses.FirstOrDefault(
                                ip => ip.Address.AddressFamily == AddressFamily.InterNetwork);
                        if (ipInfo != null)
                        {
                            GatewayIPAddressInformation gatewayInfo =
                                props.GatewayAddresses.FirstOrDefault();
                            IPAddress dns = props.DnsAddresses.FirstOrDefault();

                            // May be null when the interface has no IPv4 configuration, which is
                            // why IsDHCP below checks p before reading IsDhcpEnabled.
                            IPv4InterfaceProperties p = props.GetIPv4Properties();

                            IPAddress ip0 = ipInfo.Address;
                            // Strips a scope suffix such as "%12" from an IPv6 text form, so
                            // "fe80::1%12" becomes "fe80::1". The address is then parsed back
                            // without it.
                            if (ipInfo.Address.AddressFamily == AddressFamily.InterNetworkV6)
                            {
                                int index = ip0.ToString().IndexOf('%');
                                if (index > -1)
                                {
                                    ip0 = IPAddress.Parse(ip0.ToString().Substring(0, index));
                                }
                            }

                            // Only the first gateway and first DNS server are kept. The DNS
                            // address is passed through MapToIPv4, so an IPv4-mapped IPv6 entry is
                            // reported in IPv4 form.
                            networkAdapterInfo = new NetworkAdapterInfo
                            {
                                InterfaceName = adapter.Name,
                                LocalAddress = ip0,
                                LocalMacAddress = adapter.GetPhysicalAddress().GetAddressBytes(),
                                DefaultGateway = gatewayInfo == null ? null : gatewayInfo.Address,
                                Subnet = ipInfo == null ? null : ipInfo.IPv4Mask,
                                IsDHCP = p != null && p.IsDhcpEnabled,
                                PrimaryDNS = dns == null ? null : dns.MapToIPv4(),
                                ID = adapter.Id,
                                IsUp = adapter.OperationalStatus == OperationalStatus.Up,
                                IsWireless =
                                    adapter.NetworkInterfaceType
                                    == NetworkInterfaceType.Wireless80211
                            };
                        }
                    }
                }
            }

            return networkAdapterInfo;
        }

        /// <summary>
        /// Get The Mac AddressOf The Local Virtual MFG LAN adapter
        /// </summary>
        /// <returns>The virtual mac address of LAN adapter</returns>
        public static byte[] GetLocalMacAddress()
        {
            // Searches WMI for physical adapters (AdapterTypeID set) and returns the MAC of the
            // first one whose Description contains a fixed hardware string, or null when none
            // does. The string is read in WMI's form and converted with GetMacArray.
            ObjectQuery query = null;

            var connection = new ConnectionOptions();

            query = new ObjectQuery("SELECT * FROM Win32_NetworkAdapter WHERE AdapterTypeID <> NULL");

            // Setup scope
            var scope = new ManagementScope(@"root\cimv2", connection);
            // Connect throws if the WMI namespace cannot be reached. Nothing here catches it, so
            // the exception reaches the caller.
            scope.Connect();

            // Execute searcher
            var searcher = new ManagementObjectSearcher(scope, query);

            // Timeout, set to 7 secs
            searcher.Options.Timeout = new TimeSpan(0, 0, 0, 0, 7000);

            // Execute search
            foreach (ManagementObject obj in searcher.Get())
            {
                // The flag is per WMI object. It is set when the Description property matches, and
                // a MACAddress property read after that point in the property order is returned.
                var HardwareIdentified = false;
                foreach (PropertyData pro in obj.Properties)
                {
                    if (pro.Name == "Description" && pro.Value.ToString().Contains("Intel(R) 82579V"))
                    {
                        HardwareIdentified = true;
                    }

                    if (HardwareIdentified)
                    {
                        if (pro.Name == "MACAddress")
                        {
                            // GetMacArray throws ArgumentException if the value is not in one of
                            // its accepted layouts, and that exception ends the search.
                            return Utilities.GetMacArray(pro.Value.ToString());
                        }
                    }
                }

                HardwareIdentified = false;
            }

            // Reached when no adapter's description matched, or when a matching adapter had no
            // MACAddress after its Description.
            return null;
        }

        /// <summary>
        /// Converts a string MAC address to a byte array.  
        /// Throws exception if the argument is not in the correct format.
        /// </summary>
        /// <param name="mac"> The mac.</param>
        /// <returns> like 32:4D:5E:2B:20:70 </returns>
        private static byte[] GetMacArray(string mac)
        {
            // Null and empty input both raise ArgumentNullException, before the format checks that
            // raise ArgumentException.
            if (string.IsNullOrEmpty(mac))
            {
                throw new ArgumentNullException("mac");
            }

            // Filled in place by whichever layout matches. Unused positions stay zero only if
            // parsing fails, and in that case the catch below throws instead.
            var bMAC = new byte[MacAddressBytes];

            try
            {
                // Strategy 1: Pattern xx:xx:xx:xx:xx:xx where x is 0-9 or A-F
                string[] macParts = mac.Split(':', '-');

                // Layout 1 is six parts split on ":" or "-", for example "32:4D:5E:2B:20:70" or
                // "32-4D-5E-2B-20-70". Any other part count falls through to the dotted and plain
                // layouts.
                if (macParts.Length != MacAddressBytes)
                {
                    // Strategy 2: Pattern xxxx.xxxx.xxxx where x is 0-9 or A-F
                    macParts = mac.Split('.');
                    // Layout 2 is three dot-separated groups of four hex digits. "324D.5E2B.2070"
                    // yields the bytes 32 4D, 5E 2B and 20 70, written to positions 0-1, 2-3 and
                    // 4-5.
                    if (macParts.Length == 3)
                    {
                        for (int i = 0; i < 3; i++)
                        {
                            bMAC[i * 2] = byte.Parse(
                                macParts[i].Substring(0, 2), NumberStyles.HexNumber);

                            bMAC[(i * 2) + 1] = byte.Parse(
                                macParts[i].Substring(2, 2), NumberStyles.HexNumber);
                        }
                    }
                    else
                    {
                        // Strategy 3. Any 12 hexadecimal digits
                        for (int i = 0; i < 12; i += 2)
                        {
                            // Layout 3 reads the first twelve characters as six two-digit hex
                            // pairs. "324D5E2B2070" yields 32, 4D, 5E, 2B, 20, 70. Strings shorter
                            // than twelve characters make Substring throw, and the catch turns
                            // that into a format error.
                            bMAC[i / 2] = byte.Parse(
                                           mac.Substring(i, 2), NumberStyles.HexNumber);
                        }
                    }
                }
                else
                {
                    // Each part goes through byte.Parse with HexNumber, so a one-digit part such
                    // as "0" is accepted as 0x00, and a part over FF fails.
                    for (int i = 0; i < MacAddressBytes; i++)
                    {
                        bMAC[i] = byte.Parse(macParts[i], NumberStyles.HexNumber);
                    }
                }
            }
            catch
            {
                // Every parse or substring failure, whatever its type, is reported as the same
                // ArgumentException naming the rejected input.
                throw new ArgumentException("Argument doesn't have the correct format: " + mac, "mac");
            }

            return bMAC;
        }

        /// <summary>
        /// Get the list of local adapters.
        /// </summary>
        /// <returns> The list of local adapters.</returns>
        public static List<NetworkAdapterInfo> GetLocalAdapterList(
            AddressFamily addressFamily = AddressFamily.InterNetwork)
        {
            // Looks up the cache under the lock but builds the list outside it, so slow interface
            // enumeration does not block other callers. Two threads that miss at the same time may
            // both build a list.
            lock (Utilities.cachedLocalAdapters)
            {
                // The cached list instance itself is returned, so every caller shares it. Anything
                // a caller adds or removes changes what later callers see until ClearCaches.
                if (Utilities.cachedLocalAdapters.ContainsKey(addressFamily))
                {
                    return Utilities.cachedLocalAdapters[addressFamily];
                }
            }

            // Only Ethernet-style and Wi-Fi interfaces are considered. Loopback, tunnel and other
            // types never appear in the list.
            var interfaceTypesToInclude = new List<NetworkInterfaceType>
                                              {
                                                  NetworkInterfaceType.Ethernet,
                                                  NetworkInterfaceType.FastEthernetFx,
                                                  NetworkInterfaceType.FastEthernetT,
                                                  NetworkInterfaceType.GigabitEthernet,
                                                  NetworkInterfaceType.Wireless80211,
                                              };
            // Any exception during enumeration is logged and turned into an empty list that is not
            // cached, so the next call tries again.
            try
            {
                var addresses = new List<NetworkAdapterInfo>();

                // Get all (local) network interfaces
                foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // An adapter counts only if it is up, has an included type, and is not a
                    // mobile remote adapter identified by its description text.
                    if (adapter.OperationalStatus == OperationalStatus.Up
                        && interfaceTypesToInclude.Contains(adapter.NetworkInterfaceType)
                        && !adapter.Description.Contains("Microsoft Windows Mobile Remote Adapter"))
                    {
                        IPInterfaceProperties props = adapter.GetIPProperties();
                        if (props != null)
                        {
                            // Takes only the first unicast address of the requested family per
                            // adapter. An adapter with several IPv4 addresses therefore
                            // contributes one entry.
                            UnicastIPAddressInformation ipInfo =
                                props.UnicastAddresses.FirstOrDefault(ip => ip.Address.AddressFamily == addressFamily);
                            if (ipInfo != null)
                            {
                                GatewayIPAddressInformation gatewayInfo = props.GatewayAddresses.FirstOrDefault();
                                IPAddress dns = props.DnsAddresses.FirstOrDefault();

                                IPv4InterfaceProperties p = props.GetIPv4Properties();

                                IPAddress ip0 = ipInfo.Address;
                                // For the IPv6 family the scope suffix is removed, so a link-local
                                // "fe80::1%12" is stored as "fe80::1". DeleteExistingIPv6 later
                                // relies on this stored form.
                                if (ipInfo.Address.AddressFamily == AddressFamily.InterNetworkV6)
                                {
                                    int index = ip0.ToString().IndexOf('%');
                                    if (index > -1)
                                    {
                                        ip0 = IPAddress.Parse(ip0.ToString().Substring(0, index));
                                    }
                                }

                                // Built the same way as in GetNetworkAdapterInfoByNameSubstring.
                                // Subnet comes from IPv4Mask whatever family was requested.
                                addresses.Add(
                                    new NetworkAdapterInfo
                                        {
                                            InterfaceName = adapter.Name,
                                            LocalAddress = ip0,
                                            LocalMacAddress = adapter.GetPhysicalAddress().GetAddressBytes(),
                                            DefaultGateway = gatewayInfo == null ? null : gatewayInfo.Address,
                                            Subnet = ipInfo == null ? null : ipInfo.IPv4Mask,
                                            IsDHCP = p != null && p.IsDhcpEnabled,
                                            PrimaryDNS = dns == null ? null : dns.MapToIPv4(),
                                            ID = adapter.Id,
                                            IsUp = adapter.OperationalStatus == OperationalStatus.Up,
                                            IsWireless =
                                                adapter.NetworkInterfaceType
                                                == NetworkInterfaceType.Wireless80211
                                        });
                            }
                        }
                    }
                }

                lock (Utilities.cachedLocalAdapters)
                {
                    // Rechecked because another thread may have stored its list after the first
                    // lookup. The first list stored stays cached, while this call still returns
                    // its own copy.
                    if (!Utilities.cachedLocalAdapters.ContainsKey(addressFamily))
                    {
                        Utilities.cachedLocalAdapters.Add(addressFamily, addresses);
                    }
                }

                // An empty result from a successful scan is cached too, so a machine that had no
                // matching adapter reports none until ClearCaches.
                return addresses;
            }
            catch (Exception e)
            {
                // Logged at debug level only; callers see just the empty list.
                TraceQueue.TraceOld(
                    "Exception getting local adapters: " + e.Message,
                    TracingLevel.DEBUG,
                    null);

                return new List<NetworkAdapterInfo>();
            }
        }

        /// <summary>
        /// Gets the first local non-wifi ip address.
        /// </summary>
        /// <param name="remoteIP"> </param>
        /// <param name="addressFamily"> </param>
        /// <returns> The first local non-wifi IP address.</returns>
        public static IPAddress GetFirstLocalNonWifiIPAddress(IPAddress remoteIP, AddressFamily addressFamily = AddressFamily.InterNetwork)
        {
            // Picks the local address whose leading bytes match the remote address longest,
            // comparing byte by byte. The Wi-Fi flag is not checked. remoteIP must not be null.
            byte[] remote = remoteIP.GetAddressBytes();

            IPAddress ipAddress = null;

            // Seeds the result with the first adapter, so the first one is returned when no
            // address shares even its first byte with the remote. The result is null when there
            // are no adapters.
            List<NetworkAdapterInfo> localAdapters = GetLocalAdapterList(addressFamily);
            if (localAdapters != null && localAdapters.Count >= 1)
            {
                ipAddress = localAdapters[0].LocalAddress;
            }

            int bestLocalMatch = 0;
            foreach (NetworkAdapterInfo adapter in localAdapters)
            {
                byte[] candidate = adapter.LocalAddress.GetAddressBytes();
                int length = 0;
                for (int i = 0; i < candidate.Length && i < remote.Length; i++)
                {
                    if (candidate[i] != remote[i])
                        break;
                    else
                    {
                        length++;
                    }
                }

                // Strictly greater, so on a tie the earlier adapter in list order is kept.
                if (length > bestLocalMatch)
                {
                    bestLocalMatch = length;
                    ipAddress = adapter.LocalAddress;
                }
            }

            return ipAddress;
        }

        /// <summary>
        /// Get the first local ip address.
        /// </summary>
        /// <returns> The first local IP address.</returns>
        public static IPAddress GetFirstLocalIPAddress(AddressFamily addressFamily = AddressFamily.InterNetwork)
        {
            return GetLocalIPAddressList(addressFamily).FirstOrDefault();
        }

        /// <summary>
        /// Quickly checks if we can connect to the provided host and port by 
        /// using a TCP connection and return a boolean true or false that
        /// indicates the availability.
        /// </summary>
        /// <param name="host">Hostname or IPAddress to test.</param>
        /// <param name="port">Port to test.</param>
        /// <returns>True if the socket can at least connect to the host.</returns>
        public static bool IsSourceAvailable(string host, int port)
        {
            IPAddress remoteAddress;

            // Only literal IP addresses are accepted. A host name fails TryParse and is reported
            // as unavailable without any DNS lookup.
            if (!IPAddress.TryParse(host, out remoteAddress))
            {
                return false;
            }

            // The TCP socket uses the same address family as the parsed address.
            var socket = new Socket(
                remoteAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

            // A non-blocking socket makes Connect return at once, usually with WouldBlock, so Poll
            // below can bound the wait.
            socket.Blocking = false;

            // use async socket.connect to work around exception cruft in timeout discovery / synchronous socket connect
            try
            {
                socket.Connect(remoteAddress, port);
            }
            catch (SocketException e)
            {
                // WouldBlock means the connect is in progress. Any other socket error, such as an
                // unreachable network, reports failure at once.
                if (e.SocketErrorCode != SocketError.WouldBlock)
                {
                    return false;
                }
            }

            // poll for 30 seconds - MK3 watchdog
            bool isConnected = socket.Poll(30000000, SelectMode.SelectWrite);

            // A refused connect also leaves the socket writable on Linux/Mono, so the pending
            // socket error decides whether the handshake really succeeded.
            isConnected = isConnected && (int)socket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Error) == 0;

            // Shutdown is only valid on a connected socket, so it is skipped when the connect did
            // not finish.
            if (isConnected)
            {
                socket.Shutdown(SocketShutdown.Both);
            }

            socket.Close();

            return isConnected;
        }

        /// <summary>
        /// Sets the network interface to use dynamic (dhcp) addressing.
        /// </summary>    
        /// <returns>true if success</returns>
        public static bool SetDynamicIPAddress(byte[] adapterMac)
        {
            // A null MAC is rejected here before any WMI query is made.
            if (adapterMac == null)
            {
                return false;
            }

            // DHCP mode ignores all address lists, so none are passed.
            return SetIPAddress(adapterMac, true);
        }

        /// <summary>
        /// Sets the static ip address of the MAC provided.
        /// </summary>
        /// <param name="adapterMac">Mac Address of the device.</param>
        /// <param name="address">IP Address to use.</param>
        /// <param name="subnet">Subnet to use.</param>
        /// <param name="gateway">Gateway to use.</param>
        /// <param name="dns">DNS server addresses to use (optional).</param>
        /// <returns>True if valid arguments were sent.</returns>
        public static bool SetStaticIPAddress(byte[] adapterMac,
                                              IPAddress address,
                                              IPAddress subnet,
                                              IPAddress gateway,
                                              params IPAddress[] dns)
        {
            // Null DNS entries are dropped. Whether dns arrives as null or as an array holding
            // only null, the list ends up empty and no DNS servers are set in WMI.
            var dnsArray = new List<IPAddress>();
            if (dns != null)
            {
                foreach (var d in dns)
                {
                    if (d != null)
                    {
                        dnsArray.Add(d);
                    }
                }
            }

            // Each single value becomes a one-element list, because SetIPAddress works on lists
            // for WMI's array parameters.
            return SetIPAddress(
                adapterMac,
                false,
                new List<IPAddress>() { address },
                new List<IPAddress>() { subnet },
                new List<IPAddress>() { gateway },
                dnsArray);
        }

        /// <summary>
        /// Use WMI to set the static IP settings of the MFG LAN Adapter.
        /// </summary>
        /// <param name="adapterMac">The mac of the mfg adapter.</param>
        /// <param name="address">The IP Address</param>
        /// <param name="subnet">The subnet in dotted format</param>
        /// <param name="gateway">The gateway in dotted format</param>
        /// <param name="dns">The DNS Server in dotted format</param>
        public static void SetStaticIPAddress(byte[] adapterMac, string address,
            string subnet, string gateway, string dns)
        {
            // Unparsable text becomes null. A null address, subnet or gateway makes the method
            // return below without changing anything and without telling the caller.
            var addressIP = GenerateIPAddress(address);
            var subnetIP = GenerateIPAddress(subnet);
            var gatewayIP = GenerateIPAddress(gateway);
            IPAddress dnsIP = null;
            // For these two exact strings no DNS server is passed. dns must not be null, because
            // Equals is called on it.
            if (!dns.Equals("0.0.0.1") && !dns.Equals("0.0.0.0"))
            {
                dnsIP = GenerateIPAddress(dns);
            }

            if (addressIP == null || subnetIP == null || gatewayIP == null)
            {
                return;
            }

            SetStaticIPAddress(adapterMac, addressIP, subnetIP, gatewayIP, dnsIP);
        }

        /// <summary>
        /// Generate an IP Address object from a text address
        /// </summary>
        /// <param name="address"> The address as string to convert. </param>
        /// <returns> The IP Address. </returns>
        public static IPAddress GenerateIPAddress(string address)
        {
            // Returns null for null or unparsable text, since TryParse leaves the out value null
            // when it fails.
            IPAddress addressIP = null;
            IPAddress.TryParse(address, out addressIP);

            return addressIP;
        }

        /// <summary>
        /// Sets the IP address using WMI.
        /// </summary>    
        /// <param name="adapterMac">The adapter mac address to change the settings of.</param>
        /// <param name="useDhcp">if set to <c>true</c> dhcp is used.</param>
        /// <param name="addresses">i.p addresses.</param>
        /// <param name="subnetMasks">subnet masks.</param>
        /// <param name="gateways">gateway for the address</param>   
        /// <param name="dnsAddresses">The DNS addresses.</param>
        /// <returns>True if successful, false if an issue occurred.</returns>
        private static bool SetIPAddress(
            byte[] adapterMac,
            bool useDhcp,
            List<IPAddress> addresses = null,
            List<IPAddress> subnetMasks = null,
            List<IPAddress> gateways = null,
            List<IPAddress> dnsAddresses = null)
        {
            // The argument summary is built inside a try because a null list element makes
            // ToString throw. The catch then logs the partial summary and the exception, and the
            // reconfiguration continues.
            var setIPArgs = "SetIPAddress called with";
            try
            {
                // log the arguments just in case there is a question of what they are.
                setIPArgs = setIPArgs + " useDhcp:" + useDhcp.ToString();
                setIPArgs = setIPArgs + " addresses: ";
                if (addresses != null)
                {
                    setIPArgs = addresses.Aggregate(
                        setIPArgs, (current, adr) => current + (adr.ToString() + ","));
                }

                setIPArgs = setIPArgs + " subnetMasks: ";
                if (subnetMasks != null)
                {
                    setIPArgs = subnetMasks.Aggregate(
                        setIPArgs, (current, sn) => current + (sn.ToString() + ","));
                }

                setIPArgs = setIPArgs + " gateways: ";
                if (gateways != null)
                {
                    setIPArgs = gateways.Aggregate(
                        setIPArgs, (current, gw) => current + (gw.ToString() + ","));
                }

                setIPArgs = setIPArgs + " dnsAddresses: ";
                if (dnsAddresses != null)
                {
                    setIPArgs = dnsAddresses.Aggregate(
                        setIPArgs, (current, dns) => current + (dns.ToString() + ","));
                }

                TraceQueue.TraceOld(setIPArgs, TracingLevel.DEBUG, null);
            }
            catch (Exception ex)
            {
                TraceQueue.TraceOld(setIPArgs, TracingLevel.DEBUG, null);
                TraceQueue.TraceOld(ex, TracingLevel.ERR, null);
            }

            // The WMI class and instance collection are disposed when the method leaves these
            // blocks, including on the early returns.
            using (var networkConfigMng = new ManagementClass("Win32_NetworkAdapterConfiguration"))
            {
                using (var networkConfigs = networkConfigMng.GetInstances())
                {
                    // Compares the MAC bytes, not the text, so WMI's "00:1A:2B:3C:4D:5E" matches
                    // whatever layout the caller's bytes were parsed from. A MACAddress that
                    // ParseMacAddress rejects throws out of this method, because this lookup sits
                    // outside any try.
                    ManagementObject managementObject =
                        networkConfigs.Cast<ManagementObject>()
                            .Where(mgmtObject => mgmtObject["MACAddress"] != null)
                            .Where(
                                mgmtObject =>
                                adapterMac.SequenceEqual(
                                    Utilities.ParseMacAddress((string)mgmtObject["MACAddress"])))
                            .FirstOrDefault();

                    if (managementObject == null)
                    {
                        TraceQueue.TraceOld(
                            "Failed to find a local adapter with the specified MAC address", 
                            TracingLevel.ERR, null);
                        return false;
                    }

                    TraceQueue.TraceOld(
                        "Changing IP settings with WMI object: " + managementObject, TracingLevel.DEBUG, null);

                    // DHCP mode calls only EnableDHCP and returns. Gateways and DNS are left as
                    // WMI leaves them.
                    if (useDhcp)
                    {
                        TraceQueue.TraceOld("Enabling DHCP with WMI method EnableDHCP", TracingLevel.DEBUG, null);

                        // Enable DHCP
                        var resultEnableDhcp = (uint)managementObject.InvokeMethod("EnableDHCP", null, null)["ReturnValue"];

                        // WMI methods report success as ReturnValue 0. Any other code is logged
                        // and treated as failure.
                        if (resultEnableDhcp != 0)
                        {
                            TraceQueue.TraceOld(
                                $"Received an unexpected response code when calling EnableDHCP on "
                                + $"the adapter: {resultEnableDhcp}",
                                TracingLevel.ERR,
                                null);
                            return false;
                        }

                        TraceQueue.TraceOld("SetIPAddress completed succesfully.", TracingLevel.DEBUG, null);

                        return true;
                    }

                    // From here on, a failure in the address, gateway or DNS step sets success to
                    // false but normally lets the later steps still run. A non-zero SetGateways
                    // code is the exception and returns at once.
                    bool success = true;

                    // Addresses are applied only when both lists are present. The gateway and DNS
                    // steps run either way.
                    if (addresses != null && subnetMasks != null)
                    {
                        try
                        {
                            // see if there is an ip V6 address in with the list of addresses.
                            IPAddress ipv6Address =
                                addresses.Where(a => a.AddressFamily == AddressFamily.InterNetworkV6).FirstOrDefault();
                            // IPv6 addresses are set through netsh rather than EnableStatic. The
                            // target is the IPv6 adapter whose MAC matches adapterMac, and the IPv6 entries
                            // are removed from the list that goes to WMI.
                            if (ipv6Address != null)
                            {
                                // The adapter is found in the cached IPv6 list by MAC. Its
                                // interface name is the netsh target, and its current address is
                                // what gets deleted later.
                                NetworkAdapterInfo localIPv6 = GetLocalAdapterList(AddressFamily.InterNetworkV6).FirstOrDefault(
                                    a => a.LocalMacAddress != null && adapterMac.SequenceEqual(a.LocalMacAddress));
                                // After this line only IPv4 addresses remain for EnableStatic.
                                // Only the first IPv6 address is sent to netsh; any others are
                                // dropped.
                                addresses = addresses.Where(a => a.AddressFamily == AddressFamily.InterNetwork).ToList();
                                // Quotes are removed from the interface name so it cannot end the
                                // quoted argument early. Example: interface ipv6 set address
                                // "Ethernet" fd00::10.
                                var netshArgs = $"interface ipv6 set address \"{localIPv6.InterfaceName.Replace("\"", string.Empty)}\" {ipv6Address}";

                                TraceQueue.TraceOld(
                                    "Using netsh to set IP Address. netsh arguments: " + netshArgs,
                                    TracingLevel.DEBUG, null);

                                Process proc = new Process()
                                {
                                    StartInfo =
                                        {
                                            FileName = "netsh.exe",
                                            Arguments = netshArgs,
                                            UseShellExecute = false,
                                            RedirectStandardOutput = true,
                                            CreateNoWindow = true,
                                            Verb = "runas"
                                        }
                                };

                                proc.Start();
                                // Reading all of stdout waits until netsh closes its output, which
                                // in practice means it has finished.
                                string output = proc.StandardOutput.ReadToEnd();
                                System.Threading.Thread.Sleep(1000);  

                                // Empty output, ignoring newlines, is taken as success. Only then
                                // is the old cached IPv6 address removed, so the new address is
                                // added before the previous one is deleted.
                                if (string.IsNullOrWhiteSpace(output.Replace(Environment.NewLine, "")))
                                {
                                    DeleteExistingIPv6(localIPv6);
                                }
                                else
                                {
                                    TraceQueue.TraceOld(
                                        $"Received an unexpected response when setting ipv6 address "
                                        + $"({ipv6Address}): {netshArgs} : \r\n {output}",
                                        TracingLevel.ERR,
                                        null);
                                    success = false;
                                }
                            }

                            // Set the IP address 
                            using (var setIp = managementObject.GetMethodParameters("EnableStatic"))
                            {
                                // Count is the LINQ extension on the list. When only IPv6
                                // addresses were given, the IPAddress parameter stays unset and
                                // only the subnet mask is passed.
                                if (addresses.Count() > 0)
                                {
                                    setIp["IPAddress"] = GetAddressArray(addresses);
                                }

                                setIp["SubnetMask"] = GetAddressArray(subnetMasks);

                                TraceQueue.TraceOld(
                                    "Calling WMI method EnableStatic to set static IP Address",
                                    TracingLevel.DEBUG, null);

                                var resultEnableStatic = (uint)managementObject.InvokeMethod("EnableStatic", setIp, null)["ReturnValue"];

                                // see https://msdn.microsoft.com/en-us/library/aa394217(v=vs.85).aspx look in return value for EnableStatic
                                if (resultEnableStatic != 0)
                                {
                                    TraceQueue.TraceOld(
                                        $"Received an unexpected response code when calling EnableStatic "
                                        + $"on the adapter: {resultEnableStatic}",
                                        TracingLevel.ERR,
                                        null);
                                    success = false;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            TraceQueue.TraceOld(
                                $"{e.GetType().Name} occurred while setting IP / Subnet: {e.Message}",
                                TracingLevel.ERR,
                                null);
                            success = false;
                        }
                    }

                    // Set the gateway      
                    try
                    {
                        // With no gateways given, SetGateways is still called with its parameters
                        // left unset.
                        using (var setGateway = managementObject.GetMethodParameters("SetGateways"))
                        {
                            if (gateways != null && gateways.Count > 0)
                            {
                                var gatewayArray = GetAddressArray(gateways);
                                // Every gateway gets cost metric 1, and the array is built from
                                // the filtered list so both WMI arrays have the same length. For
                                // example, two gateways give [1, 1].
                                var gatewayCost = gatewayArray.Select(gateway => 1).ToArray();

                                setGateway["DefaultIPGateway"] = gatewayArray;
                                setGateway["GatewayCostMetric"] = gatewayCost;
                            }

                            TraceQueue.TraceOld(
                                "Using WMI SetGateways to set static Gateway.", TracingLevel.DEBUG, null);

                            var resultGateway = (uint)managementObject.InvokeMethod("SetGateways", setGateway, null)["ReturnValue"];

                            if (resultGateway != 0)
                            {
                                TraceQueue.TraceOld(
                                    $"Received an unexpected response code when calling GetGateways on "
                                    + $"the adapter: {resultGateway}",
                                    TracingLevel.ERR,
                                    null);
                                // Unlike the other steps, a non-zero SetGateways code returns at
                                // once, so DNS is not set.
                                return false;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        TraceQueue.TraceOld(
                            $"{e.GetType().Name} occurred while setting Gateway: {e.Message}",
                            TracingLevel.ERR,
                            null);
                        success = false;
                    }

                    // Set the DNS
                    try
                    {
                        // With no DNS addresses, SetDNSServerSearchOrder is still called with
                        // DNSServerSearchOrder left unset.
                        using (var setDns = managementObject.GetMethodParameters("SetDNSServerSearchOrder"))
                        {
                            if (dnsAddresses != null & dnsAddresses.Count > 0)
                            {
                                setDns["DNSServerSearchOrder"] = GetAddressArray(dnsAddresses);
                            }

                            TraceQueue.TraceOld(
                                "Using WMI SetDNSServerSearchOrder to set DNS Servers.", TracingLevel.DEBUG, null);

                            var resultDNS = (uint)managementObject.InvokeMethod("SetDNSServerSearchOrder", setDns, null)["ReturnValue"];

                            if (resultDNS != 0)
                            {
                                TraceQueue.TraceOld(
                                    $"Received an unexpected response code when calling SetDNSServerSearchOrder "
                                    + $"on the adapter: {resultDNS}",
                                    TracingLevel.ERR,
                                    null);
                                success = false;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        TraceQueue.TraceOld(
                            $"{e.GetType().Name} occurred while setting DNS Server: {e.Message}",
                            TracingLevel.ERR,
                            null);
                        success = false;
                    }

                    TraceQueue.TraceOld("SetIPAddress completed succesfully.", TracingLevel.DEBUG, null);
                    return success;
                }
            }
        }

        /// <summary>
        /// Drops null entries and converts the rest to text, which is the string-array form the WMI
        /// method parameters take.
        /// </summary>
        private static string[] GetAddressArray(List<IPAddress> addresses)
        {
            return addresses.Where(addr => addr != null).Select(address => address.ToString()).ToArray();
        }

        /// <summary>
        /// Removes the address cached for the adapter by running netsh. It returns true only when
        /// netsh prints nothing but newlines, and logs the output otherwise.
        /// </summary>
        private static bool DeleteExistingIPv6(NetworkAdapterInfo localIPv6)
        {
            // Quotes are removed from the interface name for the same reason as in the set
            // command. The address is the scope-free form stored by GetLocalAdapterList.
            string argument = $"interface ipv6 delete address \"{localIPv6.InterfaceName.Replace("\"", string.Empty)}\" {localIPv6.LocalAddress}";
            Process deleteIPv6 = new Process()
            {
                StartInfo =
                    {
                        FileName = "netsh.exe",
                        Arguments = argument,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        CreateNoWindow = true,
                        Verb = "runas"
                    }
            };

            deleteIPv6.Start();
            string output = deleteIPv6.StandardOutput.ReadToEnd();

            if (!string.IsNullOrWhiteSpace(output.Replace(Environment.NewLine, "")))
            {
                TraceQueue.TraceOld(
                    $"There was an issue deleting the existing ipv6 address ({localIPv6}) : {output}",
                    TracingLevel.ERR,
                    null);
                return false;
            }

            return true;
        }
        
        /// <summary>
        /// Attempts to parse a MAC address from a string.
        /// </summary>
        /// <returns>MAC address in bytes.</returns>
        /// <exception cref="System.InvalidOperationException"></exception>
        public static byte[] ParseMacAddress(string data)
        {
            // Wraps TryParseMacAddress and turns its false result into an
            // InvalidOperationException, which is why the WMI MAC lookup in SetIPAddress can
            // throw.
            byte[] mac;

            if (!TryParseMacAddress(data, out mac))
            {
                throw new InvalidOperationException("MAC address specified was not in a valid format");
            }

            return mac;
        }

        /// <summary>
        /// Accepts twelve hex digits, with or without ":" or "-" separators anywhere. Null, empty,
        /// wrong-length or non-hex input returns false with mac left null.
        /// </summary>
        public static bool TryParseMacAddress(string data, out byte[] mac)
        {
            mac = null;

            if (string.IsNullOrEmpty(data))
            {
                return false;
            }

            // Separators are removed without checking where they were, so "00-1A-2B-3C-4D-5E",
            // "00:1A:2B:3C:4D:5E" and "001A2B3C4D5E" all become "001A2B3C4D5E".
            var plainStr = data.Replace(":", string.Empty).Replace("-", string.Empty);

            int validLength = MacAddressBytes * 2;

            // A dotted form such as "001A.2B3C.4D5E" keeps its dots, has 14 characters, and is
            // rejected here, although GetMacArray accepts it.
            if (plainStr.Length != validLength)
            {
                return false;
            }

            var bytes = new byte[MacAddressBytes];

            for (int i = 0; i < bytes.Length; i++)
            {
                int index = i * 2;

                byte constructed;

                // Each two-character slice becomes one byte. "001A2B3C4D5E" gives 0x00, 0x1A,
                // 0x2B, 0x3C, 0x4D, 0x5E. A non-hex pair stops parsing and leaves mac null.
                if (!byte.TryParse(plainStr.Substring(index, 2), NumberStyles.HexNumber, null, out constructed))
                {
                    return false;
                }

                bytes[i] = constructed;
            }

            // mac is assigned only after all six bytes have parsed, so callers never receive a
            // partly filled array.
            mac = bytes;
            return true;
        }
    }
}
