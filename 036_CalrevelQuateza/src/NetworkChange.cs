/*
 * Tracks the machine's Ethernet and Wi-Fi network interfaces and reports which of them changed
 * whenever the operating system signals an address change. The constructor takes a snapshot keyed
 * by interface Id and subscribes to the framework's static NetworkAddressChanged event. Each
 * notification rescans the interfaces, compares the new scan with the snapshot, replaces the
 * snapshot, and raises NetworkAddressChanged with (previous, current) pairs. Cleanup must be
 * called to unsubscribe, because the static event keeps this instance referenced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using FENVAVEL.Logging;

namespace Calrevel.Quateza
{
    public class NetworkChange
    {
        private static readonly TraceQueue Log = new TraceQueue("NetworkChange");
        //interface id, network interface
        private Dictionary<string, NetworkInterface> networkInterfaces;

        /// <summary>
        /// Only interfaces of these types are tracked; loopback, tunnel and all other types are
        /// ignored, both in the initial snapshot and in every rescan.
        /// </summary>
        private readonly List<NetworkInterfaceType> supportedInterfaces; 

        /// <summary>
        /// Each tuple is (previous, current): both are set for a changed interface, previous is
        /// null for a new interface that is up, and current is null for one that disappeared.
        /// </summary>
        public event EventHandler<List<Tuple<NetworkInterface,NetworkInterface>>> NetworkAddressChanged;

        public NetworkChange()
        {
            networkInterfaces = new Dictionary<string, NetworkInterface>();
            supportedInterfaces = new List<NetworkInterfaceType>
            {
                NetworkInterfaceType.Ethernet,
                NetworkInterfaceType.FastEthernetFx,
                NetworkInterfaceType.FastEthernetT,
                NetworkInterfaceType.GigabitEthernet,
                NetworkInterfaceType.Wireless80211

            };
            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (supportedInterfaces.Contains(networkInterface.NetworkInterfaceType))
                    networkInterfaces.Add(networkInterface.Id, networkInterface);
            }


            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += this.NetworkChange_NetworkAddressChanged;
        }

        /// <summary>
        /// Both scans are matched by Id, so an interface that keeps its Id is treated as the same
        /// adapter from one scan to the next.
        /// </summary>
        void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            List<Tuple<NetworkInterface, NetworkInterface>> changes = new List<Tuple<NetworkInterface, NetworkInterface>>();

            Dictionary<string, NetworkInterface> newNetworkInterfaceList = new Dictionary<string, NetworkInterface>();

            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (supportedInterfaces.Contains(networkInterface.NetworkInterfaceType))
                    newNetworkInterfaceList.Add(networkInterface.Id, networkInterface);
            }
            
            foreach (KeyValuePair<string, NetworkInterface> newNetworkInterfaceKeyValuePair in newNetworkInterfaceList)
            {
                NetworkInterface previous;
                if (networkInterfaces.TryGetValue(newNetworkInterfaceKeyValuePair.Key, out previous))
                {
                    List<UnicastIPAddressInformation> previousUnicastAddresses = previous.GetIPProperties().UnicastAddresses.Where(ua => ua.Address.AddressFamily == AddressFamily.InterNetwork).ToList();
                    List<UnicastIPAddressInformation> currentUnicastAddresses =  newNetworkInterfaceKeyValuePair.Value.GetIPProperties().UnicastAddresses.Where(ua=> ua.Address.AddressFamily == AddressFamily.InterNetwork).ToList();
                    // An interface with no IPv4 address both before and after is skipped, even if
                    // its operational status changed.
                    if (previousUnicastAddresses.Count == 0 && currentUnicastAddresses.Count == 0)
                    {
                        continue;
                    }
                    // Indexing [0] is only reached when both counts are equal and non-zero,
                    // because the both-empty case continued above and a count difference
                    // short-circuits. Only the first IPv4 address is compared. Example: one IPv4
                    // address before and none now gives counts 1 and 0, so a pair is added and the
                    // address log line prints No Unicast for the current side.
                    if (previousUnicastAddresses.Count != currentUnicastAddresses.Count || 
                        !previousUnicastAddresses[0].Address.Equals(currentUnicastAddresses[0].Address) ||
                        newNetworkInterfaceKeyValuePair.Value.OperationalStatus != previous.OperationalStatus)
                    {
                        changes.Add(new Tuple<NetworkInterface, NetworkInterface>(previous, newNetworkInterfaceKeyValuePair.Value));
                        Log.Debug("Network Interface Change: {0}", newNetworkInterfaceKeyValuePair.Value.Description);
                        Log.Debug("   Count change from {0} to {1}", previousUnicastAddresses.Count, currentUnicastAddresses.Count);
                        Log.Debug("   Address change from {0}  to {1}",previousUnicastAddresses.Count > 0 ? previousUnicastAddresses[0].Address.ToString() : "No Unicast", currentUnicastAddresses.Count > 0 ? currentUnicastAddresses[0].Address.ToString() : "No Unicast" );
                        Log.Debug("   OpStatus from {0} to {1}", previous.OperationalStatus, newNetworkInterfaceKeyValuePair.Value.OperationalStatus);
                    }

                }
                else
                {
                    // A newly seen interface is reported only if it is already up; one that
                    // appears while down is still added to the snapshot and is compared on the
                    // next scan.
                    if (newNetworkInterfaceKeyValuePair.Value.OperationalStatus == OperationalStatus.Up)
                        changes.Add(new Tuple<NetworkInterface, NetworkInterface>(null, newNetworkInterfaceKeyValuePair.Value));
                }
            }
            foreach (KeyValuePair<string, NetworkInterface> networkInterfaceKeyValuePair in networkInterfaces)
            {
                if (!newNetworkInterfaceList.ContainsKey(networkInterfaceKeyValuePair.Key))
                    changes.Add(new Tuple<NetworkInterface, NetworkInterface>(networkInterfaceKeyValuePair.Value, null));
            }
            // The new scan becomes the baseline even when no change is reported.
            networkInterfaces = newNetworkInterfaceList;
            if (changes.Count() > 0 && this.NetworkAddressChanged != null)
                NetworkAddressChanged.Invoke(this, changes);
        }

        public void Cleanup()
        {
            
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= this.NetworkChange_NetworkAddressChanged;
        }
    }
}
