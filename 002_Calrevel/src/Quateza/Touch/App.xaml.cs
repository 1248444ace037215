/*
 * Starts the touch client, waits for the server to report the touch setup as ready, then opens one
 * or two windows laid out from the server's node and output settings. OnStartup builds the shared
 * config and messaging objects, starts a 200 ms polling timer, and listens for a setup-change
 * message that shuts the app down. When CheckForServerReady gets a ready answer, it stops the
 * timer and calls InitializeWindows. That method fills the static display properties, falls back
 * to fixed defaults when a request fails, and places the windows side by side. OnExit stops the
 * listener and ends the process.
 */
using System.Windows;
using System.Windows.Threading;
using System.Linq;
using System.Diagnostics;
using System;
using System.Threading;
using ConejoCore;
using FENVAVEL.Logging;
using System.Windows.Media;
using Calrevel.Messaging.IxrinixExchange;
using Calrevel.Messaging.Fanout;
using Calrevel.Quateza.Touch.DataObjects;
using Calrevel.Quateza.Touch.Properties;
using Calrevel.Quateza.Touch.Utilities;
using Calrevel.Quateza.Touch.Views;
using Calrevel.Sys;
using Calrevel.Sys.ConfigManager;
using Calrevel.Sys.FileSerializer;
using Calrevel.Sys.FileIO;
using Calrevel.Messaging;
using Calrevel.Messaging.Rabbit.QueueingConsumerFactory;
using Calrevel.Messaging.Rabbit.ModelFactory;
using ConejoCore.ServerCommands;
using Calrevel.Messaging.Rabbit;
using Calrevel.Quateza.Touch.Controls;
using Fix.Jalvera.Quateza;
using Fix.Jalvera.Quateza.Common;
using Calrevel.Messaging.IxrinixExchange.Message;
using System.Globalization;

namespace Calrevel.Quateza.Touch
{
    public partial class App : Application
    {
        #region Constants

        /// <summary>
        /// Physical size in millimetres, used when the server reports a zero width or height, or
        /// when output info can't be fetched at all.
        /// </summary>
        private const double FALLBACK_SCREEN_WIDTH = 533;
        private const double FALLBACK_SCREEN_HEIGHT = 304;

        #endregion

        #region Field

        static readonly TraceQueue Log = new TraceQueue("Calrevel.Quateza.Touch.App");

        /// <summary>
        /// Listens for the setup-change message for the whole run of the app and is stopped in
        /// OnExit.
        /// </summary>
        private IxrinixExchangeClient _fanoutClient;
        private JALVERAClient _jalveraClient;
        private DispatcherTimer _pingTimer;
        private TouchResolutionFix _whiteboardFix;
        private TouchResolutionFix _secondDisplayFix;
        private IConfigManager<Config> _configManager;
        private ModelFactory _modelFactory;
        private QueueingConsumerFactory _queueingConsumerFactory;
        private ConnectionInfo _connectionInfo;
        #endregion

        #region Properties
        /// <summary>
        /// These are static so other code can read the display layout. InitializeWindows sets them
        /// after the server reports ready, and until then they hold default values.
        /// </summary>
        public static PrimaryDisplay Primary { get; set; }
        public static int OutputCount { get; set; }
        public static Size ScreenResolution { get; set; }
        public static Size ScreenAPhysicalSize { get; set; }
        public static Size ScreenBPhysicalSize { get; set; }
        #endregion
        
        /// <summary>
        /// Builds the shared objects in one place. The JALVERA client and the exchange client use
        /// the same connection info and factories, and InitializeWindows later reuses them for the
        /// second display's client, so this must run before any of these fields are used.
        /// </summary>
        private void CreateDependencies()
        {
            var fileSerializer = new XmlFileSerializer(new SystemFileIO());

            _configManager = new FileSerializingConfigManager<Config>(fileSerializer, Quateza.Touch.Properties.Settings.Default.ConfigFilename, new Config());
            _modelFactory = new ModelFactory(Calrevel.Messaging.Config.MessageUser, Calrevel.Messaging.Config.MessagePassword);
            _queueingConsumerFactory = new QueueingConsumerFactory();
            _connectionInfo = new ConnectionInfo(Quateza.Touch.Properties.Settings.Default.ServerAddress, Calrevel.Messaging.Config.MessagePort, false);
            _jalveraClient = new JALVERAClient(_connectionInfo, _modelFactory, _queueingConsumerFactory);
            _fanoutClient = new IxrinixExchangeClient(_connectionInfo, _modelFactory, _queueingConsumerFactory, true);
            
            // Created stopped and started in OnStartup. Each tick makes a synchronous JALVERA on the
            // UI thread, so a slow server blocks the UI for that long.
            _pingTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(200), DispatcherPriority.Normal, CheckForServerReady, Dispatcher);
        }

        /// <summary>
        /// When the application starts we open up all our different windows based on the display settings.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            if(!CheckIfSingleInstance())
                Shutdown();
            
            Log.Info("Application Starting Up");

            #region Set up Dependencies

            // Must come before the lines below, which all use fields that are set here.
            CreateDependencies();

            #endregion

            Log.Info(_configManager.Config.ToString());

            // The first tick comes after 200 ms, and windows appear only once the server reports
            // the touch setup.
            _pingTimer.Start();

            // BeginInvoke queues ExitApp on the UI dispatcher instead of calling it directly, so
            // Shutdown runs on the UI thread whichever thread raises the callback. The listener is
            // registered before Start.
            _fanoutClient.Listen(new TouchScreensSetupIxrinixExchangeMessage(() => this.Dispatcher.BeginInvoke((Action)ExitApp)));

            _fanoutClient.Start();

            base.OnStartup(e);
        }
        
        private void CheckForServerReady(object sender, EventArgs e)
        {
            // A failed call and a not-ready answer are treated the same way: nothing happens until
            // the next tick.
            var response = _jalveraClient.CheckIfTouchIsSetup();
            if (!response.Success || !response.Response)
                return;

            // Stopping before InitializeWindows means the windows are built once; if the timer
            // kept running, a later tick would build another set.
            _pingTimer.Stop();

            InitializeWindows();
        }
        
        /// <summary>
        /// Public and parameterless so it can be queued as an Action from the fanout message
        /// callback.
        /// </summary>
        public void ExitApp()
        {
            Log.Debug("Exiting app because Touch Screen setup changed.");
            Shutdown();
        }
        
        private void InitializeWindows()
        {
            Log.Trace("Before GetNodeSettings");
            ServerResponse<NodeSettings> nodeSettingsResponse = _jalveraClient.GetNodeSettings();
            Log.Trace("after GetNodeSettings");
            // On success the thread's formatting and UI culture follow the node's background
            // language, which must be a name CultureInfo accepts or its constructor throws.
            if (nodeSettingsResponse.Success)
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo(nodeSettingsResponse.Response.BackgroundLanguage);
                System.Threading.Thread.CurrentThread.CurrentUICulture = new CultureInfo(nodeSettingsResponse.Response.BackgroundLanguage);
                Primary = nodeSettingsResponse.Response.PrimaryDisplayOutput;
            }
            else
            {
                if(!string.IsNullOrEmpty(nodeSettingsResponse.ErrorMessage))
                    Log.Debug("NodeSettings response unsuccessful. Error: {0}", nodeSettingsResponse.ErrorMessage);

                Log.Debug("NodeSettings response unsuccessful. Using language {0}", System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName);
                // On failure the culture is left unchanged and display A is treated as primary.
                Primary = PrimaryDisplay.A;
            }

            ServerResponse<QuatezaOutputInfo> outputInfoResponse = _jalveraClient.GetOutputInfo();
            if (outputInfoResponse.Success)
            {
                OutputCount = outputInfoResponse.Response.OutputCount;
                ScreenResolution = new Size(outputInfoResponse.Response.HActive, outputInfoResponse.Response.VActive);

                // An explicit size in settings overrides the server's value, but only when the
                // setting is not Size.Empty.
                if (Settings.Default.ExplicitScreenASize.IsEmpty)
                {
                    // A zero in either dimension makes both fall back together: for example, 600 x
                    // 0 mm becomes 533 x 304 mm.
                    if (outputInfoResponse.Response.APhysicalWidthMm == 0 || outputInfoResponse.Response.APhysicalHeightMm == 0)
                        ScreenAPhysicalSize = new Size(FALLBACK_SCREEN_WIDTH, FALLBACK_SCREEN_HEIGHT);
                    else
                        ScreenAPhysicalSize = new Size(outputInfoResponse.Response.APhysicalWidthMm, outputInfoResponse.Response.APhysicalHeightMm);
                }
                else
                {
                    ScreenAPhysicalSize = Settings.Default.ExplicitScreenASize;
                }

                if (Settings.Default.ExplicitScreenBSize.IsEmpty)
                {
                    if (outputInfoResponse.Response.BPhysicalWidthMm == 0 || outputInfoResponse.Response.BPhysicalHeightMm == 0)
                        ScreenBPhysicalSize = new Size(FALLBACK_SCREEN_WIDTH, FALLBACK_SCREEN_HEIGHT);
                    else
                        ScreenBPhysicalSize = new Size(outputInfoResponse.Response.BPhysicalWidthMm, outputInfoResponse.Response.BPhysicalHeightMm);
                }
                else
                {
                    ScreenBPhysicalSize = Settings.Default.ExplicitScreenBSize;
                }
            }
            else
            {
                // Without output info the app assumes a single 1920x1080 output, so only the
                // primary window is created.
                OutputCount = 1;
                ScreenResolution = new Size(1920, 1080);
                ScreenAPhysicalSize = new Size(FALLBACK_SCREEN_WIDTH, FALLBACK_SCREEN_HEIGHT);
                ScreenBPhysicalSize = new Size(FALLBACK_SCREEN_WIDTH, FALLBACK_SCREEN_HEIGHT);
                if(!string.IsNullOrEmpty(outputInfoResponse.ErrorMessage))
                    Log.Debug("Output Info response unsuccessful. Error: {0}", outputInfoResponse.ErrorMessage);
                Log.Debug("Output Info response unsuccessful. Defaulting to 1 Output, Resolution :1920x1080, and Screen Size: {0}mm x {1}mm", FALLBACK_SCREEN_WIDTH, FALLBACK_SCREEN_HEIGHT);
            }

            Rect primaryScreenBounds = Rect.Empty;
            Rect secondaryScreenBounds = Rect.Empty;

            // Both outputs share one resolution and sit side by side: display A at x=0 and display
            // B at x equal to the resolution width. For example, 1920x1080 with Primary B and two
            // outputs puts the whiteboard at (1920,0) and the second display at (0,0). An
            // OutputCount below 1 leaves both bounds empty, so no window opens.
            if (OutputCount >= 1)
            {
                if (Primary == PrimaryDisplay.A)
                    primaryScreenBounds = new Rect(new Point(0, 0), ScreenResolution);
                else
                    primaryScreenBounds = new Rect(new Point(ScreenResolution.Width, 0), ScreenResolution);
            }

            if (OutputCount >= 2)
            {
                if (Primary == PrimaryDisplay.A)
                    secondaryScreenBounds = new Rect(new Point(ScreenResolution.Width, 0), ScreenResolution);
                else
                    secondaryScreenBounds = new Rect(new Point(0, 0), ScreenResolution);
            }

            // The whiteboard fills the primary bounds, gets the config manager, and becomes
            // MainWindow.
            if (primaryScreenBounds != Rect.Empty)
            {
                var whiteboardView = new WhiteboardView(new Size(primaryScreenBounds.Width, primaryScreenBounds.Height), _configManager, _jalveraClient);
                _whiteboardFix = new TouchResolutionFix(whiteboardView);

                whiteboardView.Width = primaryScreenBounds.Width;
                whiteboardView.Height = primaryScreenBounds.Height;
                whiteboardView.Left = primaryScreenBounds.X;
                whiteboardView.Top = primaryScreenBounds.Y;

                // ShowWindowBounds draws a thin blue border that shows where each window lands.
                if (Quateza.Touch.Properties.Settings.Default.ShowWindowBounds)
                {
                    whiteboardView.BorderThickness = new Thickness(1);
                    whiteboardView.BorderBrush = new SolidColorBrush(Colors.Blue);
                }
                
                ShowWindow(whiteboardView);

                MainWindow = whiteboardView;
            }

            if (secondaryScreenBounds != Rect.Empty)
            {
                // The second display gets its own exchange client on the same connection info and
                // factories. It is handed to the view and not started here.
                var secondaryIxrinixExchange = new IxrinixExchangeClient(_connectionInfo, _modelFactory, _queueingConsumerFactory, true);
                var secondDisplayView = new SecondDisplayView(new Size(secondaryScreenBounds.Width, secondaryScreenBounds.Height), _jalveraClient, secondaryIxrinixExchange);
                _secondDisplayFix = new TouchResolutionFix(secondDisplayView);

                secondDisplayView.Width = secondaryScreenBounds.Width;
                secondDisplayView.Height = secondaryScreenBounds.Height;
                secondDisplayView.Left = secondaryScreenBounds.X;
                secondDisplayView.Top = secondaryScreenBounds.Y;

                if (Quateza.Touch.Properties.Settings.Default.ShowWindowBounds)
                {
                    secondDisplayView.BorderThickness = new Thickness(1);
                    secondDisplayView.BorderBrush = new SolidColorBrush(Colors.Blue);
                }

                ShowWindow(secondDisplayView);
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            Log.Info("Application Shutting Down");

            // Stops the listener that was started in OnStartup.
            _fanoutClient.Stop();

            base.OnExit(e);
            
            // Ends the process with exit code 0 after the base OnExit has run, including any
            // foreground threads that are still running.
            Environment.Exit(0);
        }

        private void HandleDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // Logs the exception as fatal, then asks the application to shut down.
            Log.Fatal(e.Exception, "UnhandledException, Shutting down...");
            Shutdown();
        }

        private void ShowWindow(Window window)
        {
            // Topmost is set before Show. WindowState is set after Show, once Left and Top have
            // placed the window, so it maximizes on that output.
            window.Topmost = Quateza.Touch.Properties.Settings.Default.TopMost;
            window.Show();

            if (Quateza.Touch.Properties.Settings.Default.MaximizeWindow)
                window.WindowState = WindowState.Maximized;

            Log.Info("Showing window {0}: L{1},T{2},W{3},H{4}, TopMost:{5}, {6}",
                window.Title,
                window.Left,
                window.Top,
                window.Width,
                window.Height,
                window.Topmost,
                window.WindowState);
        }

        #region Check if Single Instance

        /// <summary>
        /// Returns false when any other process has the same process name; the current process is
        /// excluded by its Id.
        /// </summary>
        static bool CheckIfSingleInstance()
        {
            var current = Process.GetCurrentProcess();
            var processes = Process.GetProcessesByName(current.ProcessName);

            bool isOtherProcessRunning = processes.Any(
                x => x.Id != current.Id);

            return !isOtherProcessRunning;
        }

        #endregion

        #region Static Methods

        /// <summary>
        /// Measures a SourceMenu that is never shown. Measure with infinite space gives its natural
        /// size, and Arrange at that size fills in ActualWidth and ActualHeight, which stay zero
        /// until a layout pass runs.
        /// </summary>
        public static Size GetSourceMenuSize()
        {
            var menu = new SourceMenu();
            menu.Style = null;
            menu.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
            menu.Arrange(new Rect(menu.DesiredSize));

            var size = new Size(menu.ActualWidth, menu.ActualHeight);

            Log.Info("Returning size {0}", size);

            return size;
        }

        #endregion
    }
}
