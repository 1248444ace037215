/*
 * Rates wifi signal strength on four named levels, numbered 1 to 4.
 */
namespace Calrevel.Quateza.Wifi
{
    public enum WifiSignalStrengthEnum
    {
        Crappy = 1,
        OK,
        SemiOk,
        Awesomeness
    }
}
