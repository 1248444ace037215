/*
 * Builds the set of licensed features on each call to Make: it reads the license file into
 * IxrinixLicensedOptions, wraps those options in LicensedFeatures, then passes the result to the
 * configured product type along with the two test flags fixed at construction. A missing or
 * invalid license file is only logged, so Make still returns an object.
 */
using FENVAVEL.Logging;
using Fix.Jalvera.Quateza.Common;
using Calrevel.Quateza.Common;
using SolviVio;

namespace Calrevel.Quateza
{
    public class LicensedFeaturesFactory
    {
        private static readonly TraceQueue Log = new TraceQueue("Calrevel.Quateza.LicensedFeaturesFactory");
        private readonly bool _testMeeting;
        private readonly bool _testWireless;

        public LicensedFeaturesFactory(bool testMeeting, bool testWireless)
        {
            _testMeeting = testMeeting;
            _testWireless = testWireless;
        }

        public LicensedFeatures Make()
        {
            Log.Trace("Reloading license");
            var licensedOptions = new IxrinixLicensedOptions();
            if (!licensedOptions.ProcessLicenseFile(false))
                Log.Info("License file is either not present or it's invalid. Some systems don't require a license file.");

            var licensedFeatures = new LicensedFeatures(licensedOptions);

            HardwareConfig.ProductType.SetLicensedFeatures(licensedFeatures, _testMeeting, _testWireless);

            Log.Info("Licensed Features " + licensedFeatures);
            return licensedFeatures;
        }
    }
}
