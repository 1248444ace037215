/*
 * Finds the machine's usable local network adapters and derives addresses from them.
 * GetLocalAdapterList enumerates interfaces that are up, of an Ethernet or wireless type, and have
 * a unicast address of the requested family, and it caches the result per address family. The IP
 * list, the first-address lookups and the MAC lookup all build on that list.
 * CleanupCachedLocalAdapters drops one family's entry so the next call enumerates again. A base64
 * text decoder sits alongside.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Xml.XPath;

// ReSharper disable once CheckNamespace
namespace FENVAVEL.Inputs.NetworkProjector.Ixrinix
{
    public class Helper
    {
        private static readonly SortedList<string, byte[]> cachedRemoteMacAddresses = new SortedList<string, byte[]>();
        /// <summary>
        /// Per-family MAC cache, filled on first request and separate from the adapter cache, so
        /// clearing adapters leaves it unchanged.
        /// </summary>
        private static readonly SortedList<AddressFamily, byte[]> cachedLocalMacAddresses = new SortedList<AddressFamily, byte[]>();
        /// <summary>
        /// Per-family adapter lists; the same List instance is returned to every caller until its
        /// entry is removed.
        /// </summary>
        private static readonly SortedList<AddressFamily, List<NetworkAdapterInfo>> cachedLocalAdapters = new SortedList<AddressFamily, List<NetworkAdapterInfo>>();

        /// <summary>
        /// Returns null when no adapter of the family qualifies.
        /// </summary>
        public static IPAddress GetFirstLocalIPAddress(AddressFamily addressFamily = AddressFamily.InterNetwork)
        {
            return GetLocalIPAddressList(addressFamily).FirstOrDefault();
        }
        public static IPAddress GetFirstLocalIPAddress(IPAddress remoteIP, AddressFamily addressFamily = AddressFamily.InterNetwork)
        {
            byte[] remoteAddressBytes = remoteIP.GetAddressBytes();
            IPAddress bestMatchIpAddress = null;
            IEnumerable<IPAddress> ips = GetLocalIPAddressList(addressFamily);
            // Starting at zero means a local address must share at least its first byte to be
            // chosen; otherwise the result stays null.
            int prevCommonBytes = 0;
            foreach (IPAddress localIP in ips)
            {
                byte[] localAddrBytes = localIP.GetAddressBytes();
                int localCommonBytes = 0;
                for (int i = 0; i < localAddrBytes.Length; i++)
                {
                    if (localAddrBytes[i] != remoteAddressBytes[i])
                        break;
                    localCommonBytes++;
                }
                // A strict comparison keeps the earlier address when two addresses tie.
                if (localCommonBytes <= prevCommonBytes) continue;
                prevCommonBytes = localCommonBytes;
                bestMatchIpAddress = localIP;
            }
            return bestMatchIpAddress;
        }

        public static IEnumerable<IPAddress> GetLocalIPAddressList(AddressFamily addressFamily = AddressFamily.InterNetwork)
        {
            return GetLocalAdapterList(addressFamily).Select(s => s.LocalAddress);
        }

        public static List<NetworkAdapterInfo> GetLocalAdapterList(AddressFamily addressFamily = AddressFamily.InterNetwork)
        {
            // Only the lookup is locked; enumeration runs outside the lock, so two concurrent
            // misses can both enumerate, and the later store wins.
            lock (cachedLocalAdapters)
            {
                if (cachedLocalAdapters.ContainsKey(addressFamily))
                {
                    return cachedLocalAdapters[addressFamily];
                }
            }

            var supportedNetworkInterfaceTypes = new List<NetworkInterfaceType>
            {
                NetworkInterfaceType.Ethernet,
                NetworkInterfaceType.FastEthernetFx,
                NetworkInterfaceType.FastEthernetT,
                NetworkInterfaceType.GigabitEthernet,
                NetworkInterfaceType.Wireless80211
            };
            try
            {
                var results = new List<NetworkAdapterInfo>();
                foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Skips adapters that are down, not of a listed type, or described as the
                    // Windows Mobile remote adapter.
                    if (networkInterface.OperationalStatus != OperationalStatus.Up ||
                        !supportedNetworkInterfaceTypes.Contains(networkInterface.NetworkInterfaceType) ||
                        networkInterface.Description.Contains("Microsoft Windows Mobile Remote Adapter")) continue;
                    IPInterfaceProperties adapterProperties = networkInterface.GetIPProperties();
                    if (adapterProperties == null) continue;

                    // ReSharper disable PossibleNullReferenceException
                    UnicastIPAddressInformation uniCastIp = adapterProperties.UnicastAddresses?.FirstOrDefault(ip => ip.Address.AddressFamily == addressFamily);
                    // Adapters without an address of the requested family are skipped; only the
                    // first such address of each adapter is recorded.
                    if (uniCastIp != null)
                    {
                        GatewayIPAddressInformation gateway = adapterProperties.GatewayAddresses?.FirstOrDefault();
                        IPAddress dnsAddress = adapterProperties.DnsAddresses?.FirstOrDefault();

                        IPv4InterfaceProperties ipv4Properties = adapterProperties.GetIPv4Properties();
                        IPAddress adapterAddress = uniCastIp.Address;
                        // An IPv6 address with a scope prints as, e.g., fe80::1%12; reparsing the
                        // text before '%' gives fe80::1 without the scope.
                        if (uniCastIp.Address.AddressFamily == AddressFamily.InterNetworkV6)
                        {
                            var pos = adapterAddress.ToString().IndexOf('%');
                            if (pos > -1)
                                adapterAddress = IPAddress.Parse(adapterAddress.ToString().Substring(0, pos));
                        }
                        
                        // Gateway and DNS come from the first entries the adapter reports; the DNS
                        // address is passed through MapToIPv4.
                        results.Add(new NetworkAdapterInfo
                                    {
                                        InterfaceName = networkInterface.Name,
                                        LocalAddress = adapterAddress,
                                        LocalMacAddress = networkInterface.GetPhysicalAddress().GetAddressBytes(),
                                        DefaultGateway = gateway?.Address,
                                        Subnet = uniCastIp?.IPv4Mask,
                                        IsDHCP = ipv4Properties != null && ipv4Properties.IsDhcpEnabled,
                                        PrimaryDNS = dnsAddress?.MapToIPv4()
                                    });
                        // ReSharper restore PossibleNullReferenceException
                    }
                }
                // Replaces any entry another caller stored since the first check.
                lock (cachedLocalAdapters)
                {
                    if (cachedLocalAdapters.ContainsKey(addressFamily))
                    {
                        cachedLocalAdapters.Remove(addressFamily);
                    }
                    cachedLocalAdapters.Add(addressFamily, results);
                }
                
                return results;
            }
            catch (Exception)
            {
                // On any failure an empty list is returned and nothing is cached, so the next call
                // tries again.
                return new List<NetworkAdapterInfo>();
            }
        }

        /// <summary>
        /// The MAC address of the first listed adapter of the family (empty when there is none),
        /// cached per family like the adapter list.
        /// </summary>
        public static byte[] GetLocalMacAddress(AddressFamily addressFamily = AddressFamily.InterNetwork)
        {
            lock (cachedLocalMacAddresses)
            {
                if (cachedLocalMacAddresses.ContainsKey(addressFamily))
                {
                    return cachedLocalMacAddresses[addressFamily];
                }
                // When no adapter exists, an empty array is cached too; no code here removes MAC
                // entries, so later calls keep returning it.
                NetworkAdapterInfo adapter = GetLocalAdapterList(addressFamily).FirstOrDefault();
                byte[] mac = adapter?.LocalMacAddress ?? new byte[0];
                cachedLocalMacAddresses.Add(addressFamily, mac);
                return mac;
            }
        }

        /// <summary>
        /// Removes only this family's adapter list; other families and the MAC cache are untouched.
        /// </summary>
        public static void CleanupCachedLocalAdapters(AddressFamily addressFamily = AddressFamily.InterNetwork)
        {
            lock (cachedLocalAdapters)
            {
                if (cachedLocalAdapters.Count > 0)
                {
                    foreach (var adapter in cachedLocalAdapters)
                    {
                        if (adapter.Key != addressFamily) continue;
                        // Breaking right after Remove stops the enumerator before it moves on over
                        // the changed list.
                        cachedLocalAdapters.Remove(adapter.Key);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Decodes base64 as UTF-16 little-endian text, e.g. "QQBCAA==" gives "AB"; invalid base64
        /// throws FormatException.
        /// </summary>
        public static string DecodeFrom64(string encodedData)
        {
            byte[] encodedDataAsBytes = Convert.FromBase64String(encodedData);
            string returnValue = Encoding.Unicode.GetString(encodedDataAsBytes);
            return returnValue;
        }
    }
}
