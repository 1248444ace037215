namespace Calrevel.Quateza.Wifi
{
    /// <summary>
    /// A hosted network client that is to be disconnected and kept off the access point.
    /// </summary>
    public class BlackStation
    {
        public BlackStation(DOT11_MAC_ADDRESS macAddress)
        {
            MacAddress = macAddress;
        }

        /// <summary>
        /// The physical address of the client.
        /// </summary>
        public DOT11_MAC_ADDRESS MacAddress { get; private set; }
    }
}
