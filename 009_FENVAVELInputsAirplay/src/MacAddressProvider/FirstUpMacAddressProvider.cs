/*
 * Chooses a MAC address for the server from the first network interface reported Up, formatted as
 * hex digits without separators. When no interface is up it logs an error and returns a MacAddress
 * built from an empty string instead of throwing.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.NetworkInformation;
using FENVAVEL.Logging;

namespace FENVAVEL.Inputs.Airplay.MacAddressProvider
{
    public class FirstUpMacAddressProvider : IMacAddressProvider
    {
        private static readonly TraceQueue Log = new TraceQueue(typeof(FirstUpMacAddressProvider));

        [ExcludeFromCodeCoverage]
        public MacAddress GetMacAddress()
        {
            // Interfaces are taken in the order the system lists them, whatever their type.
            NetworkInterface networkInterface = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(ni =>
                ni.OperationalStatus == OperationalStatus.Up);
            if (networkInterface == null)
            {
                Log.Error("No operational network interfaces found.");
                return new MacAddress("");
            }

            // Formats the bytes as upper-case hex pairs without colons, as MacAddress requires,
            // e.g. 0x0A,0x1B gives "0A1B".
            var macAddress = new MacAddress(string.Join("",
                networkInterface.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2"))));
            Log.Debug("Providing MAC Address: {0}", macAddress);
            return macAddress;
        }
    }
}
