using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Calrevel.Quateza.Wifi;
using Calrevel.Quateza.Wifi.WlanInterface;
using Fix.Jalvera.Quateza.Wifi;
using Xunit;

namespace Tests.QuatezaWifi
{
    public class WifiTests
    {
        /// <summary>An adapter whose notifications the test raises (the stand-in has no adapter to send any).</summary>
        private class NotifyingWlanInterface : IWlanInterface
        {
            public event Action<WLAN_NOTIFICATION_DATA> WlanNotificationReceived;
            public IntPtr WlanHandle => IntPtr.Zero;
            public WLAN_INTERFACE_INFO WlanInterfaceInfo { get; set; }
            public WLAN_INTERFACE_STATE WlanInterfaceStatus { get; set; }
            public bool Intialize() => true;
            public void Shutdown() { }
            public void Dispose() { }

            public void Raise(WLAN_NOTIFICATION_SOURCE source, int code, byte[] data)
            {
                IntPtr buffer = Marshal.AllocHGlobal(data.Length);
                try
                {
                    Marshal.Copy(data, 0, buffer, data.Length);
                    WlanNotificationReceived(new WLAN_NOTIFICATION_DATA
                    {
                        notificationSource = source, notificationCode = code, dataSize = data.Length, dataPtr = buffer
                    });
                }
                finally { Marshal.FreeHGlobal(buffer); }
            }
        }

        private static void PutInt(byte[] buffer, int offset, long value) => BitConverter.GetBytes((int)value).CopyTo(buffer, offset);

        private static void PutUnicode(byte[] buffer, int offset, string text) => Encoding.Unicode.GetBytes(text).CopyTo(buffer, offset);

        private static T Parse<T>(byte[] buffer, Func<IntPtr, T> parse)
        {
            IntPtr p = Marshal.AllocHGlobal(buffer.Length);
            try { Marshal.Copy(buffer, 0, p, buffer.Length); return parse(p); }
            finally { Marshal.FreeHGlobal(p); }
        }

        [Fact]
        public void ListParsersReadEveryEntryAtTheNativeStride()
        {
            // WLAN_INTERFACE_INFO_LIST: count, index, then 532-byte entries (GUID, 256 UTF-16 chars, state)
            var guid = Guid.NewGuid();
            var interfaces = new byte[8 + 2 * 532];
            PutInt(interfaces, 0, 2);
            PutInt(interfaces, 4, 1);
            guid.ToByteArray().CopyTo(interfaces, 8 + 532);
            PutUnicode(interfaces, 8 + 532 + 16, "Intel(R) Dual Band Wireless-AC");
            PutInt(interfaces, 8 + 532 + 528, (int)WLAN_INTERFACE_STATE.wlan_interface_state_connected);
            var interfaceList = Parse(interfaces, p => new WLAN_INTERFACE_INFO_LIST(p));
            Assert.Equal(2, interfaceList.InterfaceInfo.Length);
            Assert.Equal(guid, interfaceList.InterfaceInfo[1].InterfaceGuid);
            Assert.Equal("Intel(R) Dual Band Wireless-AC", interfaceList.InterfaceInfo[1].strInterfaceDescription);
            Assert.Equal(WLAN_INTERFACE_STATE.wlan_interface_state_connected, interfaceList.InterfaceInfo[1].isState);

            // WLAN_PROFILE_INFO_LIST: 516-byte entries (256 UTF-16 chars, flags)
            var profiles = new byte[8 + 2 * 516];
            PutInt(profiles, 0, 2);
            PutUnicode(profiles, 8 + 516, "Office");
            PutInt(profiles, 8 + 516 + 512, 2);
            var profileList = Parse(profiles, p => new WLAN_PROFILE_INFO_LIST(p));
            Assert.Equal("Office", profileList.ProfileInfo[1].strProfileName);
            Assert.Equal(2u, profileList.ProfileInfo[1].dwFlags);

            // WLAN_BSS_LIST: total size, count, then 360-byte entries
            var bss = new byte[8 + 2 * 360];
            PutInt(bss, 4, 2);
            int e = 8 + 360;
            PutInt(bss, e, 6);
            Encoding.ASCII.GetBytes("Office").CopyTo(bss, e + 4);
            new byte[] { 2, 0x1A, 0x2B, 0x3C, 0x4D, 0x5E }.CopyTo(bss, e + 40);
            PutInt(bss, e + 56, -61);            // lRssi
            PutInt(bss, e + 60, 78);             // uLinkQuality
            PutInt(bss, e + 92, 5180000);        // ulChCenterFrequency, after the 8-aligned timestamps
            PutInt(bss, e + 356, 42);            // ulIeSize, the last field
            var bssList = Parse(bss, p => new WLAN_BSS_LIST(p));
            var entry = bssList.wlanBssEntries[1];
            Assert.Equal("Office", entry.dot11Ssid.ucSSID);
            Assert.Equal(new byte[] { 2, 0x1A, 0x2B, 0x3C, 0x4D, 0x5E }, entry.dot11Bssid.mac);
            Assert.Equal(-61, entry.lRssi);
            Assert.Equal(78u, entry.uLinkQuality);
            Assert.Equal(5180000u, entry.ulChCenterFrequency);
            Assert.Equal(42u, entry.ulIeSize);
        }

        [Fact]
        public void NotificationParsersReadTheirFieldsAtTheNativeOffsets()
        {
            // WLAN_CONNECTION_NOTIFICATION_DATA: mode 0, profile 4, SSID 516, BSS type 552, security 556, reason 560
            var connection = new byte[568 + 512];
            PutInt(connection, 0, (int)WLAN_CONNECTION_MODE.wlan_connection_mode_profile);
            PutUnicode(connection, 4, "Office");
            PutInt(connection, 516, 6);
            Encoding.ASCII.GetBytes("Office").CopyTo(connection, 520);
            PutInt(connection, 552, (int)DOT11_BSS_TYPE.dot11_BSS_type_infrastructure);
            PutInt(connection, 556, 1);
            PutInt(connection, 560, 0x48014);
            var data = Parse(connection, p => new WLAN_CONNECTION_NOTIFICATION_DATA(p, connection.Length));
            Assert.Equal("Office", data.strProfileName.TrimEnd('\0'));
            Assert.Equal("Office", data.dot11Ssid.ucSSID);
            Assert.Equal(DOT11_BSS_TYPE.dot11_BSS_type_infrastructure, data.dot11BssType);
            Assert.True(data.bSecurityEnabled);
            Assert.Equal(0x48014u, data.wlanReasonCode);

            // WLAN_MSM_NOTIFICATION_DATA: the MAC at 556 is followed by BOOLs from 564 and the reason at 576
            var msm = new byte[580];
            new byte[] { 2, 0x1A, 0x2B, 0x3C, 0x4D, 0x5E }.CopyTo(msm, 556);
            PutInt(msm, 568, 1);
            PutInt(msm, 576, 7);
            var msmData = Parse(msm, p => new WLAN_MSM_NOTIFICATION_DATA(p, msm.Length));
            Assert.Equal(new byte[] { 2, 0x1A, 0x2B, 0x3C, 0x4D, 0x5E }, msmData.dot11MacAddr.mac);
            Assert.False(msmData.bSecurityEnabled);
            Assert.True(msmData.bFirstPeer);
            Assert.Equal(7u, msmData.wlanReasonCode);

            // the notification code maps to the source's enum
            var notification = new WLAN_NOTIFICATION_DATA { notificationSource = WLAN_NOTIFICATION_SOURCE.ACM, notificationCode = 10 };
            Assert.Equal(WLAN_NOTIFICATION_CODE_ACM.wlan_notification_acm_connection_complete, notification.NotificationCode);
        }

        public static IEnumerable<object[]> AdapterlessInterfaces()
        {
            yield return new object[] { new NullWlanInterface() };
            yield return new object[] { new WlanInterface() };
        }

        [Theory]
        [MemberData(nameof(AdapterlessInterfaces))]
        public void WithoutAnAdapterThereAreNoNetworksAndNoConnectionOrAccessPoint(IWlanInterface wlanInterface)
        {
            Assert.True(wlanInterface.Intialize());
            try
            {
                var wifi = new CalrevelWifi("IxrinixWifi.xml", 5, wlanInterface);
                var statuses = new List<CalrevelWifiStatus>();
                wifi.StatusChanged += statuses.Add;

                Assert.Empty(wifi.GetWirelessNetworks());
                Assert.False(wifi.ConnectToWirelessNetwork(new CalrevelWifiInfo { SSID = "Office", Password = "secret12", SecurityType = WifiSecurityType.WPAPersonal }));
                Assert.Equal(CalrevelWifiStatus.Unknown, wifi.Status);
                Assert.Empty(statuses);

                var wap = new CalrevelWap(wlanInterface, 10);
                Assert.False(wap.StartHostedNetwork("Ixrinix", "secret12", 6));
                Assert.False(wap.IsHostedNetworkStarted);
            }
            finally { wlanInterface.Shutdown(); }
        }

        [Fact]
        public void StationConnectionStatusAndSignalComeFromTheAdaptersNotifications()
        {
            var adapter = new NotifyingWlanInterface();
            var wifi = new CalrevelWifi("IxrinixWifi.xml", 5, adapter);
            var statuses = new List<CalrevelWifiStatus>();
            var signals = new List<CalrevelWifiSignalStrength>();
            wifi.StatusChanged += statuses.Add;
            wifi.SignalStrengthChanged += signals.Add;

            var connection = new byte[568 + 512];
            adapter.Raise(WLAN_NOTIFICATION_SOURCE.ACM, (int)WLAN_NOTIFICATION_CODE_ACM.wlan_notification_acm_connection_start, connection);
            adapter.Raise(WLAN_NOTIFICATION_SOURCE.ACM, (int)WLAN_NOTIFICATION_CODE_ACM.wlan_notification_acm_connection_complete, connection);
            Assert.Equal(CalrevelWifiStatus.Connected, wifi.Status);
            adapter.Raise(WLAN_NOTIFICATION_SOURCE.ACM, (int)WLAN_NOTIFICATION_CODE_ACM.wlan_notification_acm_disconnected, connection);

            PutInt(connection, 560, 0x48014); // WLAN_REASON_CODE_MSMSEC_PSK_MISMATCH_SUSPECTED
            adapter.Raise(WLAN_NOTIFICATION_SOURCE.ACM, (int)WLAN_NOTIFICATION_CODE_ACM.wlan_notification_acm_connection_complete, connection);
            Assert.Equal(new[] { CalrevelWifiStatus.Connecting, CalrevelWifiStatus.Connected, CalrevelWifiStatus.Disconnected, CalrevelWifiStatus.WrongPassword }, statuses.ToArray());

            adapter.Raise(WLAN_NOTIFICATION_SOURCE.MSM, (int)WLAN_NOTIFICATION_CODE_MSM.wlan_notification_msm_signal_quality_change, BitConverter.GetBytes(80));
            adapter.Raise(WLAN_NOTIFICATION_SOURCE.MSM, (int)WLAN_NOTIFICATION_CODE_MSM.wlan_notification_msm_signal_quality_change, BitConverter.GetBytes(10));
            Assert.Equal(new[] { 80, 10 }, signals.ConvertAll(s => s.SignalStrength).ToArray());
            Assert.Equal(new[] { WifiSignalStrengthEnum.Awesomeness, WifiSignalStrengthEnum.Crappy }, signals.ConvertAll(s => s.WifiSignalStrength).ToArray());
        }

        private static byte[] PeerChange(byte[] mac, WLAN_HOSTED_NETWORK_PEER_AUTH_STATE oldState, WLAN_HOSTED_NETWORK_PEER_AUTH_STATE newState)
        {
            // WLAN_HOSTED_NETWORK_DATA_PEER_STATE_CHANGE: two peer states (MAC, 2 pad bytes, auth state), then the reason
            var data = new byte[28];
            mac.CopyTo(data, 0);
            PutInt(data, 8, (int)oldState);
            mac.CopyTo(data, 12);
            PutInt(data, 20, (int)newState);
            return data;
        }

        private static byte[] StateChange(WLAN_HOSTED_NETWORK_STATE oldState, WLAN_HOSTED_NETWORK_STATE newState)
        {
            var data = new byte[12];
            PutInt(data, 0, (int)oldState);
            PutInt(data, 4, (int)newState);
            return data;
        }

        [Fact]
        public void AccessPointReportsItsStartStopAndStationsAsTheWapPolicyKeysThem()
        {
            var adapter = new NotifyingWlanInterface();
            var wap = new CalrevelWap(adapter, 10);
            var events = new List<string>();
            var joined = new List<WlanStation>();
            var left = new List<string>();
            wap.HostedNetworkStarted += (s, e) => events.Add("started");
            wap.HostedNetworkStopped += (s, e) => events.Add("stopped");
            wap.StationJoined += (sender, station) => { Assert.Same(wap, sender); joined.Add(station); };
            wap.StationLeave += (sender, mac) => left.Add(mac);
            const int stateChange = (int)WLAN_HOSTED_NETWORK_NOTIFICATION_CODE.wlan_hosted_network_state_change;
            const int peerChange = (int)WLAN_HOSTED_NETWORK_NOTIFICATION_CODE.wlan_hosted_network_peer_state_change;
            var mac = new byte[] { 2, 0x1A, 0x2B, 0x3C, 0x4D, 0x5E };

            adapter.Raise(WLAN_NOTIFICATION_SOURCE.HNWK, stateChange, StateChange(WLAN_HOSTED_NETWORK_STATE.wlan_hosted_network_idle, WLAN_HOSTED_NETWORK_STATE.wlan_hosted_network_active));
            Assert.True(wap.IsHostedNetworkStarted);
            adapter.Raise(WLAN_NOTIFICATION_SOURCE.HNWK, peerChange, PeerChange(mac, WLAN_HOSTED_NETWORK_PEER_AUTH_STATE.wlan_hosted_network_peer_state_invalid, WLAN_HOSTED_NETWORK_PEER_AUTH_STATE.wlan_hosted_network_peer_state_authenticated));
            // another source with the same code is not the hosted network's
            adapter.Raise(WLAN_NOTIFICATION_SOURCE.ACM, peerChange, PeerChange(mac, WLAN_HOSTED_NETWORK_PEER_AUTH_STATE.wlan_hosted_network_peer_state_invalid, WLAN_HOSTED_NETWORK_PEER_AUTH_STATE.wlan_hosted_network_peer_state_authenticated));

            var station = Assert.Single(joined);
            Assert.Equal("02:1A:2B:3C:4D:5E", station.MacAddress);
            Assert.Equal(mac, new BlackStation(station.State.PeerMacAddress).MacAddress.mac);
            // without the VSF driver nothing is measured, so no station qualifies for dropping
            wap.UpdateStationReceivedBytes(station);
            Assert.False(station.ShallBeDropped());

            adapter.Raise(WLAN_NOTIFICATION_SOURCE.HNWK, peerChange, PeerChange(mac, WLAN_HOSTED_NETWORK_PEER_AUTH_STATE.wlan_hosted_network_peer_state_authenticated, WLAN_HOSTED_NETWORK_PEER_AUTH_STATE.wlan_hosted_network_peer_state_invalid));
            Assert.Equal(new[] { station.MacAddress }, left.ToArray());

            adapter.Raise(WLAN_NOTIFICATION_SOURCE.HNWK, stateChange, StateChange(WLAN_HOSTED_NETWORK_STATE.wlan_hosted_network_active, WLAN_HOSTED_NETWORK_STATE.wlan_hosted_network_idle));
            Assert.False(wap.IsHostedNetworkStarted);
            Assert.Equal(new[] { "started", "stopped" }, events.ToArray());
        }
    }
}
