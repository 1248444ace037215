using Calrevel.Sys.Registry;

namespace Calrevel.Registry
{
    /// <summary>
    /// The persistent settings of the unit: the serial number, the restart and reset flags, and
    /// the address settings of both network adapters.
    /// </summary>
    public interface IZallaVexRegistry
    {
        IRegistryKey<string> SerialNumber { get; }

        IRegistryKey<bool> ResetOnNextStartUp { get; }

        IRegistryKey<int> RestartCount { get; }

        IRegistryKey<bool> DisableWriteFilterAttempted { get; }

        IRegistryKey<bool> IsDhcp { get; }

        IRegistryKey<byte[]> NodeMac { get; }

        IRegistryKey<bool> IsUp { get; }

        IRegistryKey<string> IPv4AddressString { get; }

        IRegistryKey<string> DefaultGatewayString { get; }

        IRegistryKey<string> DnsServerString { get; }

        IRegistryKey<string> SubnetMaskString { get; }

        IRegistryKey<bool> IsDhcpNetwork2 { get; }

        IRegistryKey<byte[]> NodeMacNetwork2 { get; }

        IRegistryKey<bool> IsUpNetwork2 { get; }

        IRegistryKey<string> IPv4AddressStringNetwork2 { get; }

        IRegistryKey<string> DefaultGatewayStringNetwork2 { get; }

        IRegistryKey<string> DnsServerStringNetwork2 { get; }

        IRegistryKey<string> SubnetMaskStringNetwork2 { get; }
    }
}
