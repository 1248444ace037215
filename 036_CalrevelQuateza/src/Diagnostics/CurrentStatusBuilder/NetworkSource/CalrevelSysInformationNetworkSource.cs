using System;
using System.Collections.Generic;
using System.Linq;
using Calrevel.Sys;
using Calrevel.Sys.Information;

namespace Calrevel.Quateza.Diagnostics.CurrentStatusBuilder.NetworkSource
{
    /// <summary>
    /// Each network adapter as its name and a line with its address, MAC, DHCP and up state.
    /// </summary>
    public class CalrevelSysInformationNetworkSource : INetworkSource
    {
        private readonly ISystemInformation _systemInformation;

        public CalrevelSysInformationNetworkSource(ISystemInformation systemInformation)
        {
            _systemInformation = systemInformation;
        }

        public IEnumerable<Tuple<string, string>> GetNetworkAdapters()
        {
            return _systemInformation.GetNetworkAdapters()
                .Select(a => Tuple.Create(a.InterfaceName, Describe(a)))
                .ToList();
        }

        private static string Describe(NetworkAdapterInfo adapter)
        {
            return string.Format("IP: {0}, Mask: {1}, Gateway: {2}, MAC: {3}, DHCP: {4}, Up: {5}",
                adapter.LocalAddress, adapter.Subnet, adapter.DefaultGateway,
                adapter.LocalMacAddress == null ? string.Empty : BitConverter.ToString(adapter.LocalMacAddress),
                adapter.IsDHCP, adapter.IsUp);
        }
    }
}
