/*
 * Shows a transient message box that starts collapsed, becomes visible with a show animation and a
 * background chosen by toast type, and hides again when a display timer elapses or the close
 * button is clicked. The public ShowNotification restarts the single timer with the requested
 * interval. A call while a toast is already showing replaces its text and background and times it
 * from that call. Both hide paths stop the timer first and then run the hide animation, whose
 * completion collapses the control so it takes no layout space.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Calrevel.Quateza.Touch.Controls
{
    /// <summary>
    /// Interaction logic for ToastNotification.xaml
    /// </summary>
    public partial class ToastNotification : UserControl
    {
        private Storyboard _showStoryboard;
        private Storyboard _hideStoryboard;

        private DispatcherTimer _timer;

        /// <summary>
        /// Toast Constructor.
        /// </summary>
        public ToastNotification()
        {
            InitializeComponent();

            // Starts collapsed so nothing shows until ShowNotification is called; the hide
            // animation's completion returns it to this state.
            Visibility = Visibility.Collapsed;

            _showStoryboard = (Storyboard)Box.Resources["ShowToastStoryboard"];

            _hideStoryboard = (Storyboard)Box.Resources["HideToastStoryboard"];
            _hideStoryboard.Completed += HideStoryboard_Completed;

            // The one-second interval is replaced by displayTime before each start, and stopping
            // right after construction keeps the timer idle until then.
            _timer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Normal, TimerElapsed, Dispatcher);
            _timer.Stop();
        }

        /// <summary>
        /// Event Handler.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void HideStoryboard_Completed(object sender, EventArgs e)
        {
            Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Show Notification.
        /// </summary>
        /// <param name="displayTime"></param>
        /// <param name="toastType"></param>
        /// <param name="message"></param>
        public void ShowNotification(TimeSpan displayTime, ToastType toastType, string message)
        {
            Visibility = Visibility.Visible;

            // A ToastType outside these three cases leaves the background from the previous toast
            // unchanged.
            switch (toastType)
            {
                case ToastType.Error:
                    BackgroundGrid.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#CCBD362F"));
                    break;
                case ToastType.Warning:
                    BackgroundGrid.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#CCF89406"));
                    break;
                case ToastType.Success:
                    BackgroundGrid.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#CC51A351"));
                    break;
            }

            // Stopping before setting the interval restarts the countdown. For example, a 5-second
            // toast shown 3 seconds after an earlier one hides 5 seconds after this call.
            if (_timer.IsEnabled) _timer.Stop();
            _timer.Interval = displayTime;
            _timer.Start();

            ShowNotification(message);
        }

        /// <summary>
        /// Show notification.
        /// </summary>
        /// <param name="message"></param>
        private void ShowNotification(string message)
        {
            MessageText.Text = message;

            _showStoryboard.Begin(this);
        }

        /// <summary>
        /// Close Button Event Handler.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Stopping the timer keeps it from starting the hide animation a second time after the
            // user has closed the toast.
            _timer.Stop();
            _hideStoryboard.Begin(this);
        }

        /// <summary>
        /// Display Time Event Handler.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TimerElapsed(object sender, EventArgs e)
        {
            // A DispatcherTimer repeats every interval, so it is stopped to fire only once per
            // shown toast.
            _timer.Stop();
            _hideStoryboard.Begin();
        }

        /// <summary>
        /// Enum for Toast Types.
        /// </summary>
        public enum ToastType
        {
            Error,
            Warning,
            Success
        }
    }
}
