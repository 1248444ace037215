using System.Net;

namespace Calrevel.Sys.Information
{
    /// <summary>
    /// Holds adapter data only; no values are checked, and any property may be null.
    /// </summary>
    public class NetworkAdapterInfo
    {
        public string InterfaceName { get; set; }
        public string Description { get; set; }
        public IPAddress LocalAddress { get; set; }
        public IPAddress Subnet { get; set; }
        public IPAddress DefaultGateway { get; set; }
        public IPAddress PrimaryDNS { get; set; }
        public bool IsDHCP { get; set; }
        /// <summary>
        /// Raw MAC bytes.
        /// </summary>
        public byte[] LocalMacAddress { get; set; }
        public string ID { get; set; }
        public bool IsUp { get; set; }
        public bool IsWireless { get; set; }
    }
}
