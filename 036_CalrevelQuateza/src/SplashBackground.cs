/*
 * Produces the splash background bitmap and rebuilds it only when needed. GetDefaultBackground
 * compares the requested size and the relevant node settings with the copies kept from the
 * previous call, storing the new values as it goes. If nothing changed and a bitmap exists, the
 * cached one is returned. Otherwise CreateNewBackgroundImage renders a SplashScreen from the
 * stored fields on a separate STA thread and waits up to two seconds, and the old bitmap is
 * disposed in favour of the new one.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using FENVAVEL.Logging;
using Fix.Jalvera.Quateza.Common;
using Calrevel.Quateza.Resources;

namespace Calrevel.Quateza
{
    class SplashBackground
    {
        private static readonly TraceQueue Log = new TraceQueue("Calrevel.Quateza.SplashBackground");

        private readonly string _logoFolder;
        /// <summary>
        /// This class owns the bitmap and disposes it when a new image replaces it, so callers must
        /// not keep using a returned bitmap after a later call rebuilds it.
        /// </summary>
        private Bitmap _backgroundImage;

        /// <summary>
        /// Both start at zero, so the first call with a real size is already dirty.
        /// </summary>
        private int _width;
        private int _height;

        /// <summary>
        /// Copies of the settings from the last call; they are both the input to rendering and the
        /// baseline for change detection.
        /// </summary>
        private bool _isSoftwareUpdateRequired;
        private string _applicationVersion;
        private string _serialNumber;
        private string _ixrinixName;
        private string _ixrinixPassword;
        private string _messageHeader;
        private string _message;
        private NetworkDisplay _displayNetwork;
        private NetworkDisplay _actualDisplayNetwork;
        private string _displayNetworkAddress;
        private string _displayNetworkIpAddress;
        private bool _displayWireless;
        private string _displayWirelessSsid;
        private string _displayWirelessPassword;
        private string _wifiSsid;
        private string _wifiPassword;
        private string _wifiInfoSsid;
        private string _wifiInfoPassword;
        private string _language;
        private bool _useDomainName1;
        private string _domainName1;
        private bool _useDomainName2;
        private string _domainName2;
        private string _userLogoName;

        public SplashBackground(string logoFolder)
        {
            _logoFolder = logoFolder;
        }

        public Bitmap GetDefaultBackground(NodeSettings nodeSettings, string ixrinixPassword, int width, int height, bool isSoftwareUpdateRequired)
        {
            // Both checks always run, because |= on bool evaluates its right side; the stored size
            // and settings are therefore refreshed even when the size alone already makes the
            // image dirty.
            bool isDirty = CheckForChangesInSize(width, height);
            isDirty |= CheckForChangesInSettings(nodeSettings, ixrinixPassword, isSoftwareUpdateRequired);

            if (!isDirty && _backgroundImage != null)
            {
                Log.Debug("Don't need a new image, returning the one we have.");
                return _backgroundImage;
            }

            // If rendering fails or times out, this is null; the old image is still disposed and
            // null is cached, so the next call rebuilds because _backgroundImage is null.
            Bitmap newImage = CreateNewBackgroundImage();

            if (_backgroundImage != null)
                _backgroundImage.Dispose();

            _backgroundImage = newImage;
            return _backgroundImage;
        }

        private Bitmap CreateNewBackgroundImage()
        {
            Bitmap bmp = null;
            Log.Info("");
            // The worker thread writes the bitmap to the captured local, and it is read back after
            // Join.
            var t = new Thread(() =>
            {
                Log.Info("");
                using (var splashScreen = new SplashScreen())
                {
                    try
                    {
                        splashScreen.NeedsActivation = _isSoftwareUpdateRequired;
                        splashScreen.Version = _applicationVersion;
                        splashScreen.SerialNumber = _serialNumber;
                        splashScreen.IxrinixName = _ixrinixName;
                        splashScreen.IxrinixPassword = _ixrinixPassword;
                        splashScreen.MessageTitle = _messageHeader;
                        splashScreen.MessageContent = _message;

                        // The DNS name is shown when either domain name option is on.
                        splashScreen.ShowDnsName = _useDomainName1 || _useDomainName2;
                        splashScreen.IxrinixDnsName = _displayNetworkAddress;
                        splashScreen.IxrinixIpAddress = _displayNetworkIpAddress;

                        splashScreen.UserLogoName = Path.Combine(_logoFolder, _userLogoName);

                        splashScreen.NetworkName = _displayWirelessSsid;
                        splashScreen.NetworkPassword = _displayWirelessPassword;
                        splashScreen.IsWireless = _displayWireless;

                        // When the network actually in use differs from the configured one, the
                        // custom message is replaced by the network-changed title and text.
                        if (_actualDisplayNetwork != _displayNetwork)
                        {
                            splashScreen.MessageTitle = SplashResources.NetworkChangedMsgTitle;
                            splashScreen.MessageContent = SplashResources.NetworkChangedMsgContent;
                        }

                        Log.Debug("Creating DefaultBackground {0}x{1}",_width,_height);
                        bmp = splashScreen.GetBitmap(_width, _height);

                        if(bmp != null)
                            Log.Trace("Created DefaultBackground {0}x{1}", bmp.Width, bmp.Height);
                        else
                            Log.Warn("Failed to get bitmap for default background.");
                    }
                    catch (Exception ex)
                    {
                        Log.Warn(ex, "Failed to create bitmap");
                    }
                }
            });
            // The thread's UI culture follows the background language, so culture-dependent
            // lookups made on that thread, such as SplashResources, use that language. An empty or
            // whitespace value keeps the inherited culture.
            if(!string.IsNullOrWhiteSpace(_language))
                t.CurrentUICulture = CultureInfo.CreateSpecificCulture(_language);
            try
            {
                // SplashScreen is created in a single-threaded apartment, which UI components
                // generally require, on a thread separate from the caller.
                t.SetApartmentState(ApartmentState.STA);
                t.Priority = ThreadPriority.AboveNormal;
                t.Start();
                // The caller waits at most two seconds. On a timeout the thread keeps running, but
                // the method returns whatever bmp holds at that moment.
                bool joined = t.Join(2000);
                if (!joined)
                    Log.Info("Creating default background image timedout after 2 second.");
            }
            catch(Exception ex)
            {
                Log.Warn(ex, "Failed to create default background.");
            }
            return bmp;
        }


        /// <summary>
        /// Stores the new size and reports whether it differs from the previous one.
        /// </summary>
        private bool CheckForChangesInSize(int width, int height)
        {
            bool isDirty = _width != width;
            isDirty |= _height != height;
            _width = width;
            _height = height;
            return isDirty;
        }

        /// <summary>
        /// Example: if only BackgroundLanguage changes from en to fr, isDirty becomes true and the
        /// next render uses the French culture. nodeSettings and nodeSettings.WifiInfo are both
        /// dereferenced, so neither may be null.
        /// </summary>
        private bool CheckForChangesInSettings(NodeSettings nodeSettings, string ixrinixPassword, bool isSoftwareUpdateRequired)
        {
            // does background image need to be regenerated
            bool isDirty = _ixrinixPassword != ixrinixPassword;
            isDirty |= _isSoftwareUpdateRequired != isSoftwareUpdateRequired;
            isDirty |= _applicationVersion != nodeSettings.ApplicationVersion;
            isDirty |= _serialNumber != nodeSettings.Serial;
            isDirty |= _ixrinixName != nodeSettings.Name;
            isDirty |= _messageHeader != nodeSettings.CustomMessageTitle;
            isDirty |= _message != nodeSettings.CustomMessageBody;
            isDirty |= _displayNetwork != nodeSettings.DisplayNetwork;
            isDirty |= _actualDisplayNetwork != nodeSettings.ActualDisplayNetwork;
            isDirty |= _displayNetworkAddress != nodeSettings.DisplayNetworkAddress;
            isDirty |= _displayNetworkIpAddress != nodeSettings.DisplayNetworkAddressAsIp;
            isDirty |= _displayWireless != nodeSettings.DisplayWireless;
            isDirty |= _displayWirelessSsid != nodeSettings.DisplayWirelessSSID;
            isDirty |= _displayWirelessPassword != nodeSettings.DisplayWirelessPassword;
            isDirty |= _wifiSsid != nodeSettings.WifiSSID;
            isDirty |= _wifiPassword != nodeSettings.WifiPassword;
            isDirty |= _wifiInfoSsid != nodeSettings.WifiInfo.SSID;
            isDirty |= _wifiInfoPassword != nodeSettings.WifiInfo.Password;
            isDirty |= _language != nodeSettings.BackgroundLanguage;
            isDirty |= _domainName1 != nodeSettings.DomainName;
            isDirty |= _domainName2 != nodeSettings.DomainName2;
            isDirty |= _useDomainName1 != nodeSettings.UseDomainName;
            isDirty |= _useDomainName2 != nodeSettings.UseDomainName2;
            isDirty |= _userLogoName != nodeSettings.UserLogoName;
            
            // The new values are stored only after every comparison, so each one is compared
            // against the value from the previous call.
            _ixrinixPassword = ixrinixPassword;
            _isSoftwareUpdateRequired = isSoftwareUpdateRequired;
            _applicationVersion = nodeSettings.ApplicationVersion;
            _serialNumber = nodeSettings.Serial;
            _ixrinixName = nodeSettings.Name;
            _messageHeader = nodeSettings.CustomMessageTitle;
            _message = nodeSettings.CustomMessageBody;
            _displayNetwork = nodeSettings.DisplayNetwork;
            _actualDisplayNetwork = nodeSettings.ActualDisplayNetwork;
            _displayNetworkAddress = nodeSettings.DisplayNetworkAddress;
            _displayNetworkIpAddress = nodeSettings.DisplayNetworkAddressAsIp;
            _displayWirelessSsid = nodeSettings.DisplayWirelessSSID;
            _displayWirelessPassword = nodeSettings.DisplayWirelessPassword;
            _displayWireless = nodeSettings.DisplayWireless;
            _wifiSsid = nodeSettings.WifiSSID;
            _wifiPassword = nodeSettings.WifiPassword;
            _wifiInfoSsid = nodeSettings.WifiInfo.SSID;
            _wifiInfoPassword = nodeSettings.WifiInfo.Password;
            _language = nodeSettings.BackgroundLanguage;
            _domainName1 = nodeSettings.DomainName;
            _domainName2 = nodeSettings.DomainName2;
            _useDomainName1 = nodeSettings.UseDomainName;
            _useDomainName2 = nodeSettings.UseDomainName2;
            _userLogoName = nodeSettings.UserLogoName;
            return isDirty;
        }
    }
}
