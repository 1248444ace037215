using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Calrevel.Quateza.Touch.Controls
{
    /// <summary>
    /// A modal question over the whiteboard with one or two answer buttons. The answer goes to the
    /// callback given with the question: true for the first button, false for the second.
    /// </summary>
    public partial class MessageDialog : UserControl
    {
        private Action<bool> _callback;

        private DispatcherTimer _timer;

        public MessageDialog()
        {
            InitializeComponent();

            // Collapsed until the first question.
            Visibility = Visibility.Collapsed;

            // This overload starts the timer, so it is stopped here; only timed dialogs start it.
            _timer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Normal, TimerElapsed, Dispatcher);
            _timer.Stop();
        }

        /// <summary>
        /// Shows the question, replacing any shown one. An empty noText leaves only the first
        /// button.
        /// </summary>
        public void ShowDialog(string title, string message, string yesText, string noText, Action<bool> callback = null)
        {
            _timer.Stop();
            _callback = callback;

            TitleText.Text = title;
            MessageText.Text = message;
            YesButton.Content = yesText;
            NoButton.Content = noText;
            NoButton.Visibility = string.IsNullOrEmpty(noText) ? Visibility.Collapsed : Visibility.Visible;

            Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Shows the question and closes it by itself after displayTime.
        /// </summary>
        public void ShowTimedDialog(TimeSpan displayTime, string title, string message, string yesText, string noText)
        {
            ShowDialog(title, message, yesText, noText);

            _timer.Interval = displayTime;
            _timer.Start();
        }

        private void Close(bool result)
        {
            _timer.Stop();
            Visibility = Visibility.Collapsed;

            // Taken off first, so a callback that asks a new question keeps its own callback.
            var callback = _callback;
            _callback = null;
            if (callback != null)
            {
                callback(result);
            }
        }

        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            Close(true);
        }

        private void NoButton_Click(object sender, RoutedEventArgs e)
        {
            Close(false);
        }

        private void TimerElapsed(object sender, EventArgs e)
        {
            Close(false);
        }
    }
}
