/*
 * Plain record of one local network adapter: its name, addresses, DHCP flag and MAC bytes, with a
 * formatter for the MAC.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace FENVAVEL.Inputs.NetworkProjector.Ixrinix
{
    public class NetworkAdapterInfo
    {
        public string InterfaceName
        {
            get; set;
        }

        public AddressFamily AddressFamily
        {
            get; set;
        }

        public IPAddress LocalAddress
        {
            get; set;
        }

        public IPAddress Subnet
        {
            get;set;
        }

        public IPAddress DefaultGateway
        {
            get;set;
        }

        public IPAddress PrimaryDNS
        {
            get;set;
        }

        public bool IsDHCP
        {
            get;set;
        }
        
        public Byte[] LocalMacAddress
        {
            get; set;
        }

        /// <summary>
        /// Formats only a 6-byte MAC and otherwise returns the empty string. Bytes 00 1A 2B 3C 4D
        /// 5E give "00-1A-2B-3C-4D-5E".
        /// </summary>
        public string GetMacAddressAsString()
        {
            if (LocalMacAddress == null || LocalMacAddress.Length != 6)
                return String.Empty;
            return BitConverter.ToString(LocalMacAddress);
        }
    }
}
