/*
 * Renders a setup or activation splash screen off-screen into a GDI+ bitmap. Callers set the
 * public properties and then call GetBitmap, which sizes the control, fills its text from
 * SplashResources and the properties, loads an optional user logo, hides empty or unused parts,
 * and then lays out and renders the visual tree. NeedsActivation picks one of two sections: an
 * activation prompt with the serial number and address, or the two-step connection guide with
 * network and device details. The constructor chooses font resources by UI language, and Dispose
 * drops the logo image and raises Unloaded.
 */
namespace Calrevel.Quateza
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;

    using FENVAVEL.Logging;

    using Resources;

    public partial class SplashScreen : UserControl, IDisposable
    {
        private static readonly TraceQueue Log = new TraceQueue(typeof(SplashScreen));

        public SplashScreen()
        {
            // For Russian, Japanese, Korean and Chinese UI cultures the two lightest font keys map
            // to Arial instead of Avenir Light and Avenir Book. The medium, heavy and black keys
            // use the same Avenir faces in both branches.
            switch (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)
            {
                case "ru":
                case "ja":
                case "ko":
                case "zh":
                    this.Resources.Add("VeryLightFont", new FontFamily("Arial"));
                    this.Resources.Add("LightFont", new FontFamily("Arial"));
                    this.Resources.Add("MediumFont", new FontFamily(new Uri("pack://application:,,,/"), "./Fonts/#Avenir Medium"));
                    this.Resources.Add("HeavyFont", new FontFamily(new Uri("pack://application:,,,/"), "./Fonts/#Avenir Heavy"));
                    this.Resources.Add("BlackFont", new FontFamily(new Uri("pack://application:,,,/"), "./Fonts/#Avenir Black"));
                    break;
                default:
                    this.Resources.Add("VeryLightFont", new FontFamily(new Uri("pack://application:,,,/"), "./Fonts/#Avenir Light"));
                    this.Resources.Add("LightFont", new FontFamily(new Uri("pack://application:,,,/"), "./Fonts/#Avenir Book"));
                    this.Resources.Add("MediumFont", new FontFamily(new Uri("pack://application:,,,/"), "./Fonts/#Avenir Medium"));
                    this.Resources.Add("HeavyFont", new FontFamily(new Uri("pack://application:,,,/"), "./Fonts/#Avenir Heavy"));
                    this.Resources.Add("BlackFont", new FontFamily(new Uri("pack://application:,,,/"), "./Fonts/#Avenir Black"));
                    break;
            }

            // The font keys are added before InitializeComponent so that the markup loaded there
            // can find them.
            InitializeComponent();
        }

        public Boolean NeedsActivation { get; set; }

        public Boolean IsWireless { get; set; }

        public Boolean ShowDnsName { get; set; }

        public String NetworkName { get; set; }

        public String NetworkPassword { get; set; }

        public String IxrinixName { get; set; }

        public String IxrinixPassword { get; set; }

        public String IxrinixIpAddress { get; set; }

        public String IxrinixDnsName { get; set; }

        public String SerialNumber { get; set; }

        public String MessageTitle { get; set; }

        public String MessageContent { get; set; }

        public String UserLogoName { get; set; }

        public String Version { get; set; }

        /// <summary>
        /// Size is set first because SetUserLogo scales the logo from Width and Height, and the
        /// render below uses them as pixel dimensions. Any failure during layout or rendering is
        /// logged and yields a blank bitmap instead of an exception.
        /// </summary>
        public System.Drawing.Bitmap GetBitmap(double width, double height)
        {
            SetMySize(width, height);

            SetText();
            SetUserLogo();
            HideUnusedFields();

            System.Drawing.Bitmap bitmap;
            try
            {
                _topContainer.Width = Width;
                _topContainer.Height = Height;
                var sz = new Size(Width, Height);
                var fullArea = new Rect(new Point(0, 0), sz);
                // The control is measured and arranged by hand so that it has a laid-out size even
                // though it is not shown in a window.
                _topContainer.Measure(sz);
                _topContainer.Arrange(fullArea);
                var drawingVisual = new DrawingVisual();
                using (DrawingContext drawingContext = drawingVisual.RenderOpen())
                {
                    // The brush views the whole arranged area in absolute units, so it paints the
                    // control one-to-one onto a rectangle of the same size.
                    var vb = new VisualBrush(_topContainer)
                                 {
                                     ViewboxUnits =
                                         BrushMappingMode.Absolute,
                                     Viewbox = fullArea,
                                     Stretch =
                                         Stretch.Uniform
                                 };

                    var rect = new Rect(sz);
                    drawingContext.DrawRectangle(vb, null, rect);
                    drawingContext.Close();
                }
                // At 96 DPI one device-independent unit is one pixel, so a 1920×1080 control gives
                // a 1920×1080 bitmap. Fractional sizes are truncated by the int cast.
                var renderTargetBitmap = new RenderTargetBitmap((int)sz.Width, (int)sz.Height, 96, 96, PixelFormats.Pbgra32);
                renderTargetBitmap.Render(drawingVisual);
                // The memory stream stays open because a GDI+ bitmap constructed from a stream
                // needs that stream for its whole lifetime.
                var stream = new MemoryStream();
                var encoder = new BmpBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(renderTargetBitmap));
                encoder.Save(stream);
                bitmap = new System.Drawing.Bitmap(stream);
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Failed to generate Bitmap.");
                // The blank fallback has the same truncated size the render would have had.
                bitmap = new System.Drawing.Bitmap((int)Width, (int)Height);
            }

            return bitmap;
        }

        private void SetText()
        {
            if (NeedsActivation)
            {
                var activateIxrinixSerialNum = String.Format(SplashResources.ActivateIxrinixSerialNum, SerialNumber);
                // The go-to instruction and the formatted serial-number line are separated by two
                // newlines, which leaves one empty line between them.
                _activateIxrinix.Text = String.Format("{0}{1}{1}{2}", SplashResources.ActivateIxrinixGoTo, Environment.NewLine, activateIxrinixSerialNum);
                _activateIxrinixIpAddrLbl.Text = SplashResources.IxrinixAddressLbl;
                _activateIxrinixIpAddr.Text = IxrinixIpAddress;
            }
            else
            {
                _header1.Text = SplashResources.Header1;
                _header2.Text = SplashResources.Header2;
                _stepOneNumber.Text = SplashResources.StepOneNumber;
                _stepOneNetworkLabel.Text = SplashResources.NetworkLbl;
                _stepOnePswLabel.Text = SplashResources.NetworkPswLbl;
                // Wireless setup shows the network name and password next to the network label in
                // column 2. Wired setup hides the label and spreads the fixed instruction over
                // columns 0 to 2.
                if (IsWireless)
                {
                    _stepOneHeader.Text = SplashResources.StepOneHeaderWifi;
                    _stepOneNetwork.Text = NetworkName;
                    _stepOnePsw.Text = NetworkPassword;
                    _stepOneNetworkLabel.Visibility = Visibility.Visible;
                    Grid.SetColumn(_stepOneNetwork, 2);
                    Grid.SetColumnSpan(_stepOneNetwork, 1);
                }
                else
                {
                    _stepOneHeader.Text = SplashResources.StepOneHeaderWired;
                    _stepOneNetwork.Text = SplashResources.WiredNetworkInstruction;
                    _stepOneNetworkLabel.Visibility = Visibility.Hidden;
                    Grid.SetColumn(_stepOneNetwork, 0);
                    Grid.SetColumnSpan(_stepOneNetwork, 3);
                }

                _stepTwoNumber.Text = SplashResources.StepTwoNumber;
                _stepTwoHeader.Text = SplashResources.StepTwoHeader;
                _stepTwoSubHeader1.Text = SplashResources.StepTwoSubheader1;
                _stepTwoSubHeader2.Text = SplashResources.StepTwoSubheader2;
                _stepTwoDetails1.Text = SplashResources.StepTwoDetails1;
                // Both the URL and the address field use GetAddress, so they show the DNS name,
                // the IP address or the placeholder in the same way.
                _stepTwoDetails2.Text = $"http://{GetAddress()}";
                _ixrinixNameLabel.Text = SplashResources.IxrinixNameLbl;
                _ixrinixName.Text = IxrinixName;
                _ixrinixAddressOrDnsName.Text = GetAddress();
                // With ShowDnsName the label reads as the DNS name label while the second field
                // holds the raw IP address. Otherwise that field is left unchanged.
                if (ShowDnsName)
                {
                    _ixrinixAddressLabel.Text = SplashResources.IxrinixDnsNameLbl;
                    _ixrinixAddress.Text = IxrinixIpAddress;
                }
                else
                {
                    _ixrinixAddressLabel.Text = SplashResources.IxrinixAddressLbl;
                }

                _ixrinixPswLbl.Text = SplashResources.IxrinixPswLbl;
                _ixrinixPsw.Text = IxrinixPassword;
                _messageTitle.Text = MessageTitle;
                _messageContent.Text = MessageContent;
                // Example: Version "2.1" shows as "v2.1", and a null Version shows just "v".
                _version.Text = $"v{Version}";
            }
        }

        /// <summary>
        /// Only hides elements. Nothing here makes them visible again, so a field hidden by one
        /// call stays hidden if the same instance is rendered again.
        /// </summary>
        private void HideUnusedFields()
        {
            if (NeedsActivation)
                _normalSection.Visibility = Visibility.Hidden;
            else
                _activateIxrinixSection.Visibility = Visibility.Hidden;

            // With neither a title nor content the message area is hidden and _ourLogo aligns
            // right. With either one present it aligns left.
            if (String.IsNullOrWhiteSpace(MessageTitle) && String.IsNullOrWhiteSpace(MessageContent))
            {
                _message.Visibility = Visibility.Hidden;
                _ourLogo.HorizontalAlignment = HorizontalAlignment.Right;
            }
            else
                _ourLogo.HorizontalAlignment = HorizontalAlignment.Left;

            if (String.IsNullOrWhiteSpace(IxrinixPassword))
            {
                _ixrinixPswLbl.Visibility = Visibility.Hidden;
                _ixrinixPsw.Visibility = Visibility.Hidden;
            }

            // The step-one password row needs both a network name and a password, and a blank in
            // either hides it.
            if (String.IsNullOrWhiteSpace(NetworkName) || String.IsNullOrWhiteSpace(NetworkPassword))
            {
                _stepOnePswLabel.Visibility = Visibility.Hidden;
                _stepOnePsw.Visibility = Visibility.Hidden;
            }

            if (String.IsNullOrWhiteSpace(IxrinixName))
            {
                _ixrinixNameLabel.Visibility = Visibility.Hidden;
                _ixrinixName.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Precedence is the DNS name when ShowDnsName is set and the name is not blank, then the
        /// IP address, then "---". With ShowDnsName set and a blank DNS name the IP address is
        /// returned, and with both blank the result is "---".
        /// </summary>
        private String GetAddress()
        {
            if (ShowDnsName && !String.IsNullOrWhiteSpace(IxrinixDnsName))
                return IxrinixDnsName;

            if (String.IsNullOrWhiteSpace(IxrinixIpAddress))
                return "---";

            return IxrinixIpAddress;
        }

        /// <summary>
        /// Any value below 1 falls back to 1920 by 1080. For example, a width of 0.5 becomes 1920
        /// while a height of 720 is kept.
        /// </summary>
        private void SetMySize(double width, double height)
        {
            Width = width;
            Height = height;

            if (Width < 1)
                Width = 1920;

            if (Height < 1)
                Height = 1080;
        }

        private void SetUserLogo()
        {
            // The logo is skipped in activation mode, and also whenever the path is blank or no
            // file exists at it.
            if (String.IsNullOrWhiteSpace(UserLogoName) || !File.Exists(UserLogoName) || NeedsActivation)
            {
                _userLogo.Visibility = Visibility.Hidden;
            }
            else
            {
                // Example: a 1920×1080 control gives a logo 288 pixels wide and a margin of 48
                // (48.6 truncated), which is applied below as the top margin.
                var userLogoWidth = (int)(Width * 0.15);
                var userLogoBottomMargin = (int)(Height * 0.045);

                try
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    // DecodePixelWidth decodes the image straight to the displayed width. OnLoad
                    // reads the whole file during EndInit, so no file handle stays open, and
                    // Freeze makes the image immutable.
                    bitmap.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                    bitmap.DecodePixelWidth = userLogoWidth;
                    bitmap.UriSource = new Uri(UserLogoName, UriKind.RelativeOrAbsolute);
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.EndInit();
                    bitmap.Freeze();

                    _userLogo.Margin = new Thickness(0, userLogoBottomMargin, 0, 0);
                    _userLogoImage.BeginInit();
                    _userLogoImage.Width = userLogoWidth;
                    _userLogoImage.Source = bitmap;
                    _userLogoImage.EndInit();
                }
                catch (Exception ex)
                {
                    // A load failure is only logged, and the logo element is left without a new
                    // source.
                    Log.Warn(ex, "Failed to load customer logo on SplashScreen. filename: {0}", UserLogoName);
                }
            }

        }

        private void SplashScreen_OnUnloaded(object sender, RoutedEventArgs e)
        {
            Log.Trace("Unloaded");

        }

        /// <summary>
        /// Clearing the image source drops the reference to the decoded logo. Raising Unloaded on
        /// this control runs any handlers attached to that event.
        /// </summary>
        public void Dispose()
        {
            _userLogoImage.Source = null;

            RaiseEvent(new RoutedEventArgs(UnloadedEvent, this));
        }
    }
}
