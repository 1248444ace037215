using System;

namespace Calrevel.Quateza.Wifi
{
    /// <summary>
    /// A client on the hosted network, with the data it sent in its most recent minutes. The counts come
    /// from CalrevelWap.UpdateStationReceivedBytes, which the WAP policy calls once a minute.
    /// </summary>
    public class WlanStation
    {
        /// <summary>
        /// How many minutes of use are kept and judged by ShallBeDropped.
        /// </summary>
        public const int RecentMinutes = 3;

        /// <summary>
        /// A station that received less than this in each of the recent minutes counts as a low data user.
        /// </summary>
        public const long LowDataUsePerMin = 1024;

        private readonly long[] _recentRcvdBytesPerMin = new long[RecentMinutes];
        private uint? _lastReceivedTotal;
        private int _minutesMeasured;

        public WlanStation(WLAN_HOSTED_NETWORK_PEER_STATE state)
        {
            State = state;
            MacAddress = ToMacAddressString(state.PeerMacAddress);
        }

        /// <summary>
        /// The peer state the hosted network reported when the station joined.
        /// </summary>
        public WLAN_HOSTED_NETWORK_PEER_STATE State { get; private set; }

        /// <summary>
        /// The station's physical address as "XX:XX:XX:XX:XX:XX"; CalrevelWap.StationLeave names the station
        /// the same way.
        /// </summary>
        public string MacAddress { get; private set; }

        /// <summary>
        /// What the station received in each recent minute, the newest first ([0] is the last minute).
        /// </summary>
        public long[] RecentRcvdBytesPerMin
        {
            get { return _recentRcvdBytesPerMin; }
        }

        /// <summary>
        /// True once the station has been measured for RecentMinutes minutes and used less than
        /// LowDataUsePerMin in every one of them. A station without measurements is never dropped.
        /// </summary>
        public bool ShallBeDropped()
        {
            if (_minutesMeasured < RecentMinutes)
            {
                return false;
            }

            foreach (long received in _recentRcvdBytesPerMin)
            {
                if (received >= LowDataUsePerMin)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Takes the driver's running total for the station: the growth since the previous total becomes the
        /// newest minute. The first total only sets the starting point.
        /// </summary>
        internal void AddReceivedTotal(uint receivedTotal)
        {
            if (_lastReceivedTotal.HasValue)
            {
                Array.Copy(_recentRcvdBytesPerMin, 0, _recentRcvdBytesPerMin, 1, RecentMinutes - 1);
                _recentRcvdBytesPerMin[0] = unchecked(receivedTotal - _lastReceivedTotal.Value);
                _minutesMeasured++;
            }
            _lastReceivedTotal = receivedTotal;
        }

        internal static string ToMacAddressString(DOT11_MAC_ADDRESS macAddress)
        {
            byte[] mac = macAddress.mac ?? new byte[6];
            return string.Format("{0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2}", mac[0], mac[1], mac[2], mac[3], mac[4], mac[5]);
        }
    }
}
