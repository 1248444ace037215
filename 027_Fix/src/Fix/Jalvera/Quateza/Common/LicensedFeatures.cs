/*
 * Reports whether the wifi and multisite features are enabled or offered for purchase by combining
 * a license object with local flags. A feature counts as enabled when the license is unexpired and
 * grants it, or when its Enable method has been called, so the Enable methods can turn a feature
 * on despite the license. Purchase availability comes only from the Set methods. Every flag can
 * only be switched on; no member turns one back off, and each property reads the license afresh.
 */
using SolviVio;

namespace Fix.Jalvera.Quateza.Common
{
    public class LicensedFeatures
    {
        /// <summary>
        /// Chains to the main constructor with a freshly created license object, so License is
        /// never null after either constructor.
        /// </summary>
        public LicensedFeatures() : this(new IxrinixLicensedOptions())
        { }

        public LicensedFeatures(IxrinixLicensedOptions licensedOptions)
        {
            License = licensedOptions;

            // The two enabled flags are not assigned here but start false as default bool fields.
            _wifiAvailableForPurchase = false;
            _multiSiteAvailableForPurchase = false;
        }

        public IxrinixLicensedOptions License { get; private set; }

        bool _wifiAvailableForPurchase;
        bool _wifiEnabled;
        bool _multiSiteAvailableForPurchase;
        bool _multiSiteEnabled;

        public void SetWifiAvailableForPurchase()
        {
            _wifiAvailableForPurchase = true;
        }

        public void EnableWifi()
        {
            _wifiEnabled = true;
        }

        public void SetMultiSiteAvailableForPurchase()
        {
            _multiSiteAvailableForPurchase = true;
        }

        public void EnableMultiSite()
        {
            _multiSiteEnabled = true;
        }

        public bool IsWifiAvailableForPurchase 
        { 
            get { return _wifiAvailableForPurchase; } 
        }

        public bool IsMultiSiteAvailableForPurchase
        {
            get { return _multiSiteAvailableForPurchase; }
        }

        public bool IsWifiEnabled
        {
            // Example: an expired license that grants wifi gives false unless EnableWifi was
            // called, which gives true whatever the license says.
            get { return (!License.LicenseIsExpired && License.Wifi) || _wifiEnabled; }
        }

        public bool IsMultiSiteEnabled
        {
            // Same rule as IsWifiEnabled, using the license's MultiSite flag and the local
            // multisite override.
            get { return (!License.LicenseIsExpired && License.MultiSite) || _multiSiteEnabled; }
        }

        public override string ToString()
        {
            // Uses the public properties, so the text shows the combined license-and-override
            // result rather than the raw fields.
            return string.Format("WifiAvailable:{0} WifiEnabled:{1} MultiSiteAvailable:{2} MultiSiteEnabled{3}.",
                IsWifiAvailableForPurchase, IsWifiEnabled,
                IsMultiSiteAvailableForPurchase, IsMultiSiteEnabled);
        }


    }
}
