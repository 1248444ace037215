using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Calrevel.Sys.Information
{
    /// <summary>
    /// Reads the system details from System.Net.NetworkInformation and System.Diagnostics.
    /// </summary>
    public class DefaultSystemInformation : ISystemInformation
    {
        /// <summary>
        /// The first adapter whose name contains subString, or null.
        /// </summary>
        public NetworkAdapterInfo GetNetworkAdapterInfoByNameSubstring(string subString)
        {
            return GetNetworkAdapters().FirstOrDefault(a => a.InterfaceName.Contains(subString));
        }

        /// <summary>
        /// Every adapter except loopback, with its first IPv4 address (null when it has none).
        /// </summary>
        public IEnumerable<NetworkAdapterInfo> GetNetworkAdapters()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(MakeInfo)
                .ToList();
        }

        public DateTime GetCurrentTime()
        {
            return DateTime.Now;
        }

        public TimeSpan GetUptime()
        {
            return TimeSpan.FromMilliseconds(Environment.TickCount & int.MaxValue);
        }

        /// <summary>
        /// Working set of the running processes, summed by process name.
        /// </summary>
        public IEnumerable<KeyValuePair<string, int>> GetAllMemoryUsageByNameAndSizeInMb()
        {
            return Process.GetProcesses()
                .GroupBy(p => p.ProcessName)
                .Select(g => new KeyValuePair<string, int>(g.Key, (int) (g.Sum(p => p.WorkingSet64) / (1024 * 1024))))
                .ToList();
        }

        private static NetworkAdapterInfo MakeInfo(NetworkInterface nic)
        {
            var props = nic.GetIPProperties();
            var address = props.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
            var gateway = props.GatewayAddresses.FirstOrDefault();
            var dns = props.DnsAddresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            IPv4InterfaceProperties ipv4 = null;
            try { ipv4 = props.GetIPv4Properties(); } catch (NetworkInformationException) { }

            return new NetworkAdapterInfo
            {
                InterfaceName = nic.Name,
                Description = nic.Description,
                LocalAddress = address == null ? null : address.Address,
                Subnet = address == null ? null : address.IPv4Mask,
                DefaultGateway = gateway == null ? null : gateway.Address,
                PrimaryDNS = dns,
                IsDHCP = ipv4 != null && ipv4.IsDhcpEnabled,
                LocalMacAddress = nic.GetPhysicalAddress().GetAddressBytes(),
                ID = nic.Id,
                IsUp = nic.OperationalStatus == OperationalStatus.Up,
                IsWireless = nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211
            };
        }
    }
}
