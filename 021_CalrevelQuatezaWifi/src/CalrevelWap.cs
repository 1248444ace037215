using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

using Calrevel.Wifi.Driver;
using FENVAVEL.Logging;

namespace Calrevel.Quateza.Wifi
{
    /// <summary>
    /// The unit's Wi-Fi access point: the Windows hosted network on the IWlanInterface's handle, with the
    /// VSF filter driver (Calrevel.Wifi.Driver) that sets the channel, counts what each client sends, and
    /// disconnects and locks out clients. Clients joining and leaving, and the access point starting and
    /// stopping, are reported from the hosted network's notifications.
    /// </summary>
    public class CalrevelWap
    {
        private static readonly TraceQueue Log = new TraceQueue("Calrevel.Quateza.Wifi.CalrevelWap");

        /// <summary>
        /// IEEE 802.11 reason code 4, "disassociated due to inactivity", sent to dropped clients.
        /// </summary>
        private const ushort DisassociateReasonInactivity = 4;

        private readonly IWlanInterface _wlanInterface;
        private readonly int _maxNumberOfClients;
        private readonly VSFDriver _vsfDriver = new VSFDriver();
        private volatile bool _isHostedNetworkStarted;
        private volatile bool _isDriverStarted;

        /// <summary>
        /// A client authenticated on the access point.
        /// </summary>
        public event Action<CalrevelWap, WlanStation> StationJoined;

        /// <summary>
        /// A client left the access point; the argument is its MAC address as WlanStation.MacAddress gives it.
        /// </summary>
        public event EventHandler<string> StationLeave;

        public event EventHandler HostedNetworkStarted;
        public event EventHandler HostedNetworkStopped;

        public CalrevelWap(IWlanInterface wlanInterface, int maxNumberOfClients)
        {
            _wlanInterface = wlanInterface;
            _maxNumberOfClients = maxNumberOfClients;
            _wlanInterface.WlanNotificationReceived += OnWlanNotification;
        }

        /// <summary>
        /// The most clients the access point takes.
        /// </summary>
        public int MaxNumberOfClients
        {
            get { return _maxNumberOfClients; }
        }

        /// <summary>
        /// True while the hosted network is active.
        /// </summary>
        public bool IsHostedNetworkStarted
        {
            get { return _isHostedNetworkStarted; }
        }

        /// <summary>
        /// Configures the hosted network (SSID, WPA2 passphrase, at most MaxNumberOfClients clients), loads the
        /// VSF driver on the channel and starts the hosted network. HostedNetworkStarted follows once the
        /// network is active. False when there is no WLAN handle or the hosted network refuses.
        /// </summary>
        public bool StartHostedNetwork(string ssid, string password, int channel)
        {
            IntPtr handle = _wlanInterface.WlanHandle;
            if (handle == IntPtr.Zero)
            {
                Log.Warn("No WLAN handle; the access point {0} is not started.", ssid);
                return false;
            }

            WLAN_HOSTED_NETWORK_REASON reason = WLAN_HOSTED_NETWORK_REASON.wlan_hosted_network_reason_success;
            IntPtr settingsPtr = IntPtr.Zero;
            IntPtr enablePtr = IntPtr.Zero;
            try
            {
                var settings = new WLAN_HOSTED_NETWORK_CONNECTION_SETTINGS
                {
                    hostedNetworkSSID = new DOT11_SSID { uSSIDLength = (uint)Encoding.Default.GetByteCount(ssid), ucSSID = ssid },
                    dwMaxNumberOfPeers = (uint)_maxNumberOfClients
                };
                int settingsSize = Marshal.SizeOf(settings);
                settingsPtr = Marshal.AllocHGlobal(settingsSize);
                Marshal.StructureToPtr(settings, settingsPtr, false);
                WlanUtils.Throw_On_Win32_Error(Wlanapi.WlanHostedNetworkSetProperty(handle,
                    WLAN_HOSTED_NETWORK_OPCODE.wlan_hosted_network_opcode_connection_settings, (uint)settingsSize, settingsPtr, out reason, IntPtr.Zero));

                // A passphrase is passed with its terminating NUL, counted in the length.
                byte[] key = Encoding.ASCII.GetBytes(password + "\0");
                WlanUtils.Throw_On_Win32_Error(Wlanapi.WlanHostedNetworkSetSecondaryKey(handle, (uint)key.Length, key, true, true, out reason, IntPtr.Zero));

                enablePtr = Marshal.AllocHGlobal(4);
                Marshal.WriteInt32(enablePtr, 1);
                WlanUtils.Throw_On_Win32_Error(Wlanapi.WlanHostedNetworkSetProperty(handle,
                    WLAN_HOSTED_NETWORK_OPCODE.wlan_hosted_network_opcode_enable, 4, enablePtr, out reason, IntPtr.Zero));

                StartDriver(channel);

                WlanUtils.Throw_On_Win32_Error(Wlanapi.WlanHostedNetworkStartUsing(handle, out reason, IntPtr.Zero));
                Log.Info("Access point {0} started on channel {1} for at most {2} clients.", ssid, channel, _maxNumberOfClients);
                return true;
            }
            catch (Exception e)
            {
                Log.Error(e, "Failed to start the access point {0} (reason: {1}).", ssid, reason);
                StopDriver();
                return false;
            }
            finally
            {
                if (settingsPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(settingsPtr);
                }
                if (enablePtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(enablePtr);
                }
            }
        }

        /// <summary>
        /// Stops the hosted network and unloads the VSF driver. HostedNetworkStopped follows once the network
        /// is idle.
        /// </summary>
        public bool StopHostedNetwork()
        {
            IntPtr handle = _wlanInterface.WlanHandle;
            if (handle == IntPtr.Zero)
            {
                return false;
            }

            WLAN_HOSTED_NETWORK_REASON reason = WLAN_HOSTED_NETWORK_REASON.wlan_hosted_network_reason_success;
            try
            {
                WlanUtils.Throw_On_Win32_Error(Wlanapi.WlanHostedNetworkStopUsing(handle, out reason, IntPtr.Zero));
                Log.Info("Access point stopped.");
                return true;
            }
            catch (Exception e)
            {
                Log.Error(e, "Failed to stop the access point (reason: {0}).", reason);
                return false;
            }
            finally
            {
                StopDriver();
            }
        }

        /// <summary>
        /// Reads the client's running receive count from the VSF driver into the station, whose newest minute
        /// then holds what it received since the previous call. Without the driver nothing is measured.
        /// </summary>
        public void UpdateStationReceivedBytes(WlanStation station)
        {
            if (!_isDriverStarted)
            {
                return;
            }

            try
            {
                uint received = 0;
                if (WithMacAddress(station.State.PeerMacAddress, mac => _vsfDriver.WAPStationRecvdFrameNum(mac, out received)))
                {
                    station.AddReceivedTotal(received);
                }
            }
            catch (Exception e)
            {
                Log.Warn(e, "Failed to read the data use of client {0}.", station.MacAddress);
            }
        }

        /// <summary>
        /// Locks the clients out of the access point (the driver's excluded MAC list) and disconnects them.
        /// </summary>
        public void SetClientBlackList(Dictionary<string, BlackStation> blackList)
        {
            if (!_isDriverStarted)
            {
                Log.Warn("The VSF driver is not running; {0} client(s) are not dropped.", blackList.Count);
                return;
            }

            var blackStations = new List<BlackStation>(blackList.Values);
            IntPtr macList = Marshal.AllocHGlobal(6 * Math.Max(1, blackStations.Count));
            try
            {
                for (int i = 0; i < blackStations.Count; i++)
                {
                    Marshal.Copy(blackStations[i].MacAddress.mac, 0, macList + 6 * i, 6);
                }
                _vsfDriver.WAPSetExlcudedMacAddressList(macList, blackStations.Count);
                for (int i = 0; i < blackStations.Count; i++)
                {
                    _vsfDriver.WAPDisassociatePeer(macList + 6 * i, DisassociateReasonInactivity);
                }
            }
            catch (Exception e)
            {
                Log.Warn(e, "Failed to drop {0} client(s).", blackStations.Count);
            }
            finally
            {
                Marshal.FreeHGlobal(macList);
            }
        }

        /// <summary>
        /// Lets the locked-out clients join again.
        /// </summary>
        public void ClearClientBlackList()
        {
            if (!_isDriverStarted)
            {
                return;
            }

            try
            {
                _vsfDriver.WAPClearExlcudedMacAddressList();
            }
            catch (Exception e)
            {
                Log.Warn(e, "Failed to clear the client black list.");
            }
        }

        private void OnWlanNotification(WLAN_NOTIFICATION_DATA notification)
        {
            if (notification.notificationSource != WLAN_NOTIFICATION_SOURCE.HNWK)
            {
                return;
            }

            try
            {
                switch ((WLAN_HOSTED_NETWORK_NOTIFICATION_CODE)notification.notificationCode)
                {
                    case WLAN_HOSTED_NETWORK_NOTIFICATION_CODE.wlan_hosted_network_state_change:
                        OnStateChange((WLAN_HOSTED_NETWORK_STATE_CHANGE)Marshal.PtrToStructure(notification.dataPtr, typeof(WLAN_HOSTED_NETWORK_STATE_CHANGE)));
                        break;
                    case WLAN_HOSTED_NETWORK_NOTIFICATION_CODE.wlan_hosted_network_peer_state_change:
                        OnPeerStateChange((WLAN_HOSTED_NETWORK_DATA_PEER_STATE_CHANGE)Marshal.PtrToStructure(notification.dataPtr, typeof(WLAN_HOSTED_NETWORK_DATA_PEER_STATE_CHANGE)));
                        break;
                }
            }
            catch (Exception e)
            {
                Log.Warn(e, "Failed to handle a hosted network notification.");
            }
        }

        private void OnStateChange(WLAN_HOSTED_NETWORK_STATE_CHANGE change)
        {
            bool isStarted = change.NewState == WLAN_HOSTED_NETWORK_STATE.wlan_hosted_network_active;
            if (isStarted == _isHostedNetworkStarted)
            {
                return;
            }

            _isHostedNetworkStarted = isStarted;
            Log.Info("Access point is now {0} ({1}).", change.NewState, change.StateChangeReason);
            EventHandler handler = isStarted ? HostedNetworkStarted : HostedNetworkStopped;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void OnPeerStateChange(WLAN_HOSTED_NETWORK_DATA_PEER_STATE_CHANGE change)
        {
            WLAN_HOSTED_NETWORK_PEER_STATE peer = change.NewState;
            if (peer.PeerAuthState == WLAN_HOSTED_NETWORK_PEER_AUTH_STATE.wlan_hosted_network_peer_state_authenticated)
            {
                var station = new WlanStation(peer);
                Log.Info("Client {0} joined the access point.", station.MacAddress);
                DriverStationCall(peer.PeerMacAddress, _vsfDriver.WAPStationJoin);
                Action<CalrevelWap, WlanStation> joined = StationJoined;
                if (joined != null)
                {
                    joined(this, station);
                }
            }
            else
            {
                string macAddress = WlanStation.ToMacAddressString(peer.PeerMacAddress);
                Log.Info("Client {0} left the access point ({1}).", macAddress, change.PeerStateChangeReason);
                DriverStationCall(peer.PeerMacAddress, _vsfDriver.WAPStationLeave);
                EventHandler<string> left = StationLeave;
                if (left != null)
                {
                    left(this, macAddress);
                }
            }
        }

        private void DriverStationCall(DOT11_MAC_ADDRESS macAddress, Func<IntPtr, bool> call)
        {
            if (!_isDriverStarted)
            {
                return;
            }

            try
            {
                WithMacAddress(macAddress, call);
            }
            catch (Exception e)
            {
                Log.Warn(e, "VSF driver call for client {0} failed.", WlanStation.ToMacAddressString(macAddress));
            }
        }

        private void StartDriver(int channel)
        {
            try
            {
                _isDriverStarted = _vsfDriver.Startup();
                if (_isDriverStarted)
                {
                    _vsfDriver.SetWAPChannel(channel);
                }
                else
                {
                    Log.Warn("The VSF driver did not start; clients are neither measured nor dropped.");
                }
            }
            catch (Exception e)
            {
                _isDriverStarted = false;
                Log.Warn(e, "The VSF driver could not be loaded; clients are neither measured nor dropped.");
            }
        }

        private void StopDriver()
        {
            if (!_isDriverStarted)
            {
                return;
            }

            _isDriverStarted = false;
            try
            {
                _vsfDriver.Shutdown();
            }
            catch (Exception e)
            {
                Log.Warn(e, "Failed to stop the VSF driver.");
            }
        }

        /// <summary>
        /// Hands the call the MAC address in native memory (six bytes), as the driver takes it.
        /// </summary>
        private static bool WithMacAddress(DOT11_MAC_ADDRESS macAddress, Func<IntPtr, bool> call)
        {
            IntPtr mac = Marshal.AllocHGlobal(6);
            try
            {
                Marshal.Copy(macAddress.mac, 0, mac, 6);
                return call(mac);
            }
            finally
            {
                Marshal.FreeHGlobal(mac);
            }
        }
    }
}
