using System.Linq;
using System.Net.NetworkInformation;
using Fix.Jalvera.Quateza.Common;

namespace Calrevel.Quateza
{
    /// <summary>
    /// The wired adapters' address settings. The updater applies them from the registry before it
    /// starts the server (NicIpAddressEnvironmentConfigurator), so a change is written there and
    /// the server restarts.
    /// </summary>
    public partial class QuatezaServer
    {
        /// <summary>
        /// When either adapter's settings changed, writes both (network 1 is applied first, and its
        /// DHCP flag, written last, tells the updater that there are settings). The MAC address and
        /// the up state are the live adapter's. Returns whether it wrote.
        /// </summary>
        private bool WriteNetworkSettings(NodeSettings current, NodeSettings settings)
        {
            if (!current.HasNetwork1Changes(settings) && !current.HasNetwork2Changes(settings))
                return false;

            Log.Info("Network settings changed; the updater applies them on the restart.");

            var network2 = FindAdapter(HardwareConfig.NicName2);
            _registry.NodeMacNetwork2.Write(MacOf(network2));
            _registry.IsUpNetwork2.Write(IsUp(network2));
            _registry.IPv4AddressStringNetwork2.Write(settings.IPv4AddressStringNetwork2);
            _registry.SubnetMaskStringNetwork2.Write(settings.SubnetMaskStringNetwork2);
            _registry.DefaultGatewayStringNetwork2.Write(settings.DefaultGatewayStringNetwork2);
            _registry.DnsServerStringNetwork2.Write(settings.DnsServerStringNetwork2);
            _registry.IsDhcpNetwork2.Write(settings.IsDHCPNetwork2);

            var network1 = FindAdapter(HardwareConfig.NicName1);
            _registry.NodeMac.Write(MacOf(network1));
            _registry.IsUp.Write(IsUp(network1));
            _registry.IPv4AddressString.Write(settings.IPv4AddressString);
            _registry.SubnetMaskString.Write(settings.SubnetMaskString);
            _registry.DefaultGatewayString.Write(settings.DefaultGatewayString);
            _registry.DnsServerString.Write(settings.DnsServerString);
            _registry.IsDhcp.Write(settings.IsDHCP);
            return true;
        }

        /// <summary>
        /// Network 1 without an IPv4 address (not connected, or its new address not applied yet)
        /// shows the settings last written for the updater.
        /// </summary>
        private void ReadNetwork1Settings(NodeSettings settings)
        {
            if (!_registry.IsDhcp.Exists())
                return;

            settings.IPv4AddressString = _registry.IPv4AddressString.Read();
            settings.SubnetMaskString = _registry.SubnetMaskString.Read();
            settings.DefaultGatewayString = _registry.DefaultGatewayString.Read();
            settings.DnsServerString = _registry.DnsServerString.Read();
            settings.NodeMac = _registry.NodeMac.Read();
            settings.MacAddressString1 = ToMacString(settings.NodeMac);
            settings.IsDHCP = _registry.IsDhcp.Read();
            settings.IsUp = _registry.IsUp.Read();
        }

        /// <summary>
        /// The same for network 2.
        /// </summary>
        private void ReadNetwork2Settings(NodeSettings settings)
        {
            if (!_registry.IsDhcpNetwork2.Exists())
                return;

            settings.IPv4AddressStringNetwork2 = _registry.IPv4AddressStringNetwork2.Read();
            settings.SubnetMaskStringNetwork2 = _registry.SubnetMaskStringNetwork2.Read();
            settings.DefaultGatewayStringNetwork2 = _registry.DefaultGatewayStringNetwork2.Read();
            settings.DnsServerStringNetwork2 = _registry.DnsServerStringNetwork2.Read();
            settings.NodeMacNetwork2 = _registry.NodeMacNetwork2.Read();
            settings.MacAddressString2 = ToMacString(settings.NodeMacNetwork2);
            settings.IsDHCPNetwork2 = _registry.IsDhcpNetwork2.Read();
            settings.IsUpNetwork2 = _registry.IsUpNetwork2.Read();
        }

        /// <summary>
        /// The adapter the NIC name stands for, matched as GetNodeSettings matches it, with or
        /// without an address; null when there is none.
        /// </summary>
        private static NetworkInterface FindAdapter(string nicName)
        {
            return NetworkInterface.GetAllNetworkInterfaces().LastOrDefault(a => a.Description.ToUpper().Contains(nicName.ToUpper()));
        }

        private static byte[] MacOf(NetworkInterface adapter)
        {
            return adapter == null ? new byte[0] : adapter.GetPhysicalAddress().GetAddressBytes();
        }

        private static bool IsUp(NetworkInterface adapter)
        {
            return adapter != null && adapter.OperationalStatus == OperationalStatus.Up;
        }
    }
}
