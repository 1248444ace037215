/*
 * Shows the updater's status window and follows the state monitor. Loading, updating and
 * restarting show a message with the normal image, an error shows the error image with no text,
 * and running hides the window. State events may arrive on any thread, so each update runs on the
 * dispatcher captured when the window was created. Topmost is switched on while the window is
 * shown and off when it is hidden, but only when the SetStateWindowToTopmost setting is enabled.
 */
using System;
using System.Diagnostics;
using System.Windows;

namespace Calrevel.Updater.UI
{
    public partial class WpfWindowUI : Window
    {
        private readonly System.Windows.Threading.Dispatcher _dispatcher;

        public WpfWindowUI(ISystemStateMonitor systemStateMonitor)
        {
            InitializeComponent();

            // This captures the dispatcher of the thread that constructs the window, so the window
            // must be created on the UI thread for RunUI to marshal correctly.
            _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            systemStateMonitor.StateChanged += systemStateMonitor_StateChanged;

            // Calling the handler directly shows "Initializing" before the monitor reports
            // anything.
            systemStateMonitor_StateChanged(SystemState.Loading);
        }

        private void systemStateMonitor_StateChanged(SystemState systemState)
        {
            AppStart.DefaultAppStart.Log(EventLogEntryType.Information, "StateChanged: {0}", systemState);
            try
            {
                // Only exceptions thrown while the work runs inline reach the catch below. Work
                // queued with BeginInvoke runs later, outside this try.
                RunUI(() => 
                {
                    switch (systemState)
                    {
                        case SystemState.Loading:                                  UpdateMessage("Initializing", false); break;
                        // default shares this branch, so any state not listed shows the error view
                        // with an empty message.
                        case SystemState.Error:      default:                      UpdateMessage("", true); break;
                        case SystemState.Updating:                                 UpdateMessage("Updating Software", false); break;
                        case SystemState.Restarting:                               UpdateMessage("Restarting", false); break;
                        case SystemState.Running:                                  Clear(); break;
                    }

                });
            }
            catch (Exception exception)
            {
                AppStart.DefaultAppStart.Log(exception, "Error in system state monitor - state changed");
            }
        }

        private void RunUI(System.Action uiCommands)
        {
            // On the UI thread the commands run inline and synchronously. From any other thread
            // they are queued, and this method returns at once.
            if (_dispatcher.CheckAccess())
            {
                uiCommands();
            }
            else
            {
                //it is not on the UI thread, use the dispatcher to invoke it on UI thread
                _dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, uiCommands);
            }
        }

        private void Clear()
        {
            AppStart.DefaultAppStart.Log(EventLogEntryType.Information, "Clearing Updater Window");
            _normalImageHighlight.Visibility = Visibility.Hidden;
            UpdateUiElements(string.Empty, false);

            // Running hides the whole window, not just its content.
            Visibility = Visibility.Hidden;
            SetTopmost(false);
        }

        private void UpdateMessage(string message, bool error)
        {
            AppStart.DefaultAppStart.Log(EventLogEntryType.Information, "Setting Updater Window Message to '{0}' (error: {1})", message, error);

            UpdateUiElements(message, error);

            Visibility = Visibility.Visible;
            SetTopmost(true);
        }

        private void SetTopmost(bool topmost)
        {
            // When this setting is off, Topmost keeps whatever value the window already has.
            if (Properties.Settings.Default.SetStateWindowToTopmost)
            {
                Topmost = topmost;
            }
        }

        private void UpdateUiElements(string message, bool error)
        {
            _messageTextB.Text = message;
            // The two image methods set opposite visibilities, so after each update exactly one of
            // the normal image and the error image is visible.
            if (error)
            {
                ShowErrorImage();
            }
            else
            {
                ShowNormalImage();
            }
        }

        private void ShowNormalImage()
        {
            _normalImage.Visibility = Visibility.Visible;
            _normalImageHighlight.Visibility = Visibility.Visible;
            _errorImage.Visibility = Visibility.Hidden;
        }

        private void ShowErrorImage()
        {
            _errorImage.Visibility = Visibility.Visible;
            _normalImage.Visibility = Visibility.Hidden;
            _normalImageHighlight.Visibility = Visibility.Hidden;
        }
    }
}
