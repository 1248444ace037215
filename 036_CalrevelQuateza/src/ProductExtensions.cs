using Fix.Jalvera.Quateza.Common;
using Calrevel.Sys.Config;

namespace Calrevel.Quateza
{
    /// <summary>
    /// What each product adds to the licence: the team and enterprise products offer Wi-Fi and
    /// multi-site for purchase (a licence enables them); the classic products offer neither. The
    /// test product also turns on the features its test settings ask for.
    /// </summary>
    public static class ProductExtensions
    {
        public static void SetLicensedFeatures(this Product product, LicensedFeatures licensedFeatures, bool testMeeting, bool testWireless)
        {
            switch (product)
            {
                case Product.IxrinixTeam:
                case Product.IxrinixTeamPlus:
                case Product.IxrinixEnterprise:
                    licensedFeatures.SetWifiAvailableForPurchase();
                    licensedFeatures.SetMultiSiteAvailableForPurchase();
                    break;
                case Product.IxrinixTest:
                    licensedFeatures.SetWifiAvailableForPurchase();
                    licensedFeatures.SetMultiSiteAvailableForPurchase();
                    if (testMeeting)
                        licensedFeatures.EnableMultiSite();
                    if (testWireless)
                        licensedFeatures.EnableWifi();
                    break;
            }
        }
    }
}
