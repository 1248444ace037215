// STAND-IN: the Windows SDK's DOT11_CIPHER_ALGORITHM (windot11.h), the values 021 reads.
namespace Calrevel.Quateza.Wifi
{
    /// <summary>
    /// The cipher algorithm of an 802.11 network.
    /// </summary>
    public enum DOT11_CIPHER_ALGORITHM : uint
    {
        DOT11_CIPHER_ALGO_NONE = 0x00,
        DOT11_CIPHER_ALGO_WEP40 = 0x01,
        DOT11_CIPHER_ALGO_TKIP = 0x02,
        DOT11_CIPHER_ALGO_CCMP = 0x04,
        DOT11_CIPHER_ALGO_WEP104 = 0x05,
        DOT11_CIPHER_ALGO_WPA_USE_GROUP = 0x100,
        DOT11_CIPHER_ALGO_WEP = 0x101
    }
}
