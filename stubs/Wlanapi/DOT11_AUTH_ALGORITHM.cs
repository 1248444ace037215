// STAND-IN: the Windows SDK's DOT11_AUTH_ALGORITHM (windot11.h), the values 021 reads.
namespace Calrevel.Quateza.Wifi
{
    /// <summary>
    /// The authentication algorithm of an 802.11 network.
    /// </summary>
    public enum DOT11_AUTH_ALGORITHM : uint
    {
        DOT11_AUTH_ALGO_80211_OPEN = 1,
        DOT11_AUTH_ALGO_80211_SHARED_KEY = 2,
        DOT11_AUTH_ALGO_WPA = 3,
        DOT11_AUTH_ALGO_WPA_PSK = 4,
        DOT11_AUTH_ALGO_WPA_NONE = 5,
        DOT11_AUTH_ALGO_RSNA = 6,
        DOT11_AUTH_ALGO_RSNA_PSK = 7
    }
}
