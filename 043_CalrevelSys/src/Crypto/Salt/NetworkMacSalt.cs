using System.Linq;
using System.Net.NetworkInformation;

namespace Calrevel.Sys.Crypto.Salt
{
    /// <summary>
    /// The salt is the machine's network adapter MAC addresses, sorted and joined, so it differs
    /// from machine to machine.
    /// </summary>
    public class NetworkMacSalt : ISalt
    {
        public string GetSalt()
        {
            var macs = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetPhysicalAddress().ToString())
                .Where(m => m.Length > 0 && m.Trim('0').Length > 0)
                .Distinct()
                .OrderBy(m => m);

            return string.Join("-", macs);
        }
    }
}
