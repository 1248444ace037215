using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using FENVAVEL.Logging;

namespace Calrevel.Quateza.Touch.Controls
{
    /// <summary>
    /// Interaction logic for AnnotationToggle.xaml
    /// </summary>
    public partial class AnnotationToggle : UserControl
    {
        private static readonly TraceQueue Log = new TraceQueue("Calrevel.Quateza.Touch.Views.WhiteboardView");

        /// <summary>
        /// Drags shorter than this many units count as a tap in ResetAndCheck. HandleMove moves the
        /// slider only beyond it, so a drag of exactly 5 is neither a tap nor a visible move.
        /// </summary>
        private double _initiateToggleDistance = 5;
        /// <summary>
        /// Between the two distances the slider follows the pointer. Past this one the toggle is
        /// armed, and the slider stops tracking and stays where it was last drawn.
        /// </summary>
        private double _dragToggleDistance = 100;
        private Point _origin;
        /// <summary>
        /// Vertical offset of the current press from _origin. ResetAndCheck leaves it below
        /// _initiateToggleDistance by clearing anything larger, so a press released with no
        /// movement counts as a tap.
        /// </summary>
        private double _moveDelta;

        private Storyboard _resetStoryboard;
        private Storyboard _bounceStoryboardDown;
        private Storyboard _bounceStoryboardUp;

        //bool to store initial state of toggle IsAnnotating.
        private bool _moveStartValue;

        //bool to determine if the toggle has been moved and completed.
        private bool _toggleOccurred;

        //bool to determine if the toggle has even started to move to prevent the event from firing the ToggleCommand.
        private bool _toggleStarted;

        //Tip Notification Dispatch Timer.
        private DispatcherTimer _tipTimer;

        //The counter for the number of tips to show.
        private int _tipCount;

        //Message Notification Elapsed Timer.
        private DispatcherTimer _notificationTimer;

        public bool IsHintEnabled
        {
            get { return (bool)GetValue(IsHintEnabledProperty); }
            set { SetValue(IsHintEnabledProperty, value); }
        }

        // Using a DependencyProperty as the backing store for IsHintEnabled.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty IsHintEnabledProperty =
            DependencyProperty.Register("IsHintEnabled", typeof(bool),
                typeof(AnnotationToggle), new FrameworkPropertyMetadata(false,
                        FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                        new PropertyChangedCallback(IsHintEnabled_PropertyChanged)));

        public bool IsNotificationPresent
        {
            get { return (bool)GetValue(IsNotificationPresentProperty); }
            set { SetValue(IsNotificationPresentProperty, value); }
        }

        // Using a DependencyProperty as the backing store for IsNotificationPresent.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty IsNotificationPresentProperty =
            DependencyProperty.Register("IsNotificationPresent", typeof(bool),
                typeof(AnnotationToggle), new FrameworkPropertyMetadata(false,
                        new PropertyChangedCallback(IsNotificationPresent_PropertyChanged)));

        public bool IsAnnotationAvailable
        {
            get { return (bool)GetValue(IsAnnotationAvailableProperty); }
            set { SetValue(IsAnnotationAvailableProperty, value); }
        }

        // Using a DependencyProperty as the backing store for IsAnnotationAvailable.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty IsAnnotationAvailableProperty =
            DependencyProperty.Register("IsAnnotationAvailable", typeof(bool),
            typeof(AnnotationToggle), new PropertyMetadata(false));

        public bool IsAnnotating
        {
            get { return (bool)GetValue(IsAnnotatingProperty); }
            set { SetValue(IsAnnotatingProperty, value); }
        }

        // Using a DependencyProperty as the backing store for IsAnnotating.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty IsAnnotatingProperty =
            DependencyProperty.Register("IsAnnotating", typeof(bool),
                typeof(AnnotationToggle), new PropertyMetadata(false));

        public bool IsWhiteboarding
        {
            get { return (bool)GetValue(IsWhiteboardingProperty); }
            set { SetValue(IsWhiteboardingProperty, value); }
        }

        // Using a DependencyProperty as the backing store for IsWhiteboarding.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty IsWhiteboardingProperty =
            DependencyProperty.Register("IsWhiteboarding", typeof(bool),
                typeof(AnnotationToggle), new PropertyMetadata(false));

        public ICommand ToggledCommand
        {
            get { return (ICommand)GetValue(ToggledCommandProperty); }
            set { SetValue(ToggledCommandProperty, value); }
        }

        // Using a DependencyProperty as the backing store for ToggledCommand.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty ToggledCommandProperty =
            DependencyProperty.Register("ToggledCommand", typeof(ICommand),
                typeof(AnnotationToggle), new PropertyMetadata(null));

        public ICommand ClickCommand
        {
            get { return (ICommand)GetValue(ClickCommandProperty); }
            set { SetValue(ClickCommandProperty, value); }
        }

        // Using a DependencyProperty as the backing store for ClickCommand.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty ClickCommandProperty =
            DependencyProperty.Register("ClickCommand", typeof(ICommand),
                typeof(AnnotationToggle), new PropertyMetadata(null));

        #region Constructor and Storyboards

        /// <summary>
        /// Constructor for the toggle
        /// </summary>
        public AnnotationToggle()
        {
            InitializeComponent();

            // This constructor overload starts the timer, hence the Stop below. The timer should
            // run only once IsHintEnabled turns it on, and then it repeats every
            // AnnotationTipVisibilitySeconds until ShowTip or a press stops it.
            _tipTimer = new DispatcherTimer(TimeSpan.FromSeconds(Properties.Settings.Default.AnnotationTipVisibilitySeconds),
                DispatcherPriority.Normal, TipTimerFinished, Dispatcher.CurrentDispatcher);
            _tipTimer.Stop();

            // Stopped at once for the same reason. IsNotificationPresent starts and stops it.
            _notificationTimer = new DispatcherTimer(TimeSpan.FromSeconds(Properties.Settings.Default.NotificationVisibilitySeconds),
                DispatcherPriority.Normal, NotificationTimerFinished, Dispatcher.CurrentDispatcher);
            _notificationTimer.Stop();
            
            _bounceStoryboardDown = (Storyboard)Resources["BounceStoryboardDown"];
            _bounceStoryboardUp = (Storyboard)Resources["BounceStoryboardUp"];

            _resetStoryboard = (Storyboard)Resources["ResetStoryboard"];
            // ToggledCommand runs from here, so it fires only after the slider has animated back
            // to rest.
            _resetStoryboard.Completed += ResetStoryboard_Completed;
        }

        /// <summary>
        /// Handler for reset of slider
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void ResetStoryboard_Completed(object sender, EventArgs e)
        {
            //if the toggle was moved far enough invoke the toggle.
            if (_toggleOccurred)
            {
                if (ToggledCommand != null) ToggledCommand.Execute(null);

                // Cleared only here, so an armed toggle stays armed until a reset animation
                // completes.
                _toggleOccurred = false;
                Log.Trace("Storyboard Reset Completed");
            }
        }

        #endregion

        #region Border Touch and Mouse events

        /// <summary>
        /// Touch Down handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_TouchDown(object sender, TouchEventArgs e)
        {
            Log.Trace("Touch Down handler starting.");

            _origin = e.GetTouchPoint(this).Position;

            _moveStartValue = IsAnnotating;

            _toggleStarted = true;

            // Capture keeps TouchMove and TouchUp coming to the border when the finger leaves it.
            borderSlide.CaptureTouch(e.TouchDevice);

            // A press ends the hint bounces. _tipCount is reset only when the hint limit is
            // reached, so a hint enabled again later carries on its count.
            if (_tipTimer.IsEnabled) _tipTimer.Stop();

            // Handling the touch stops WPF promoting it to the mouse events below, which would
            // otherwise start the same press again.
            e.Handled = true;

            Log.Trace("Touch Down handler completed.");
        }

        /// <summary>
        /// Touch Up Handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_TouchUp(object sender, TouchEventArgs e)
        {
            // Releasing capture raises LostTouchCapture, which calls ResetAndCheck. The else
            // branch covers a release without capture, so each release resets once.
            if (borderSlide.AreAnyTouchesCaptured)
            {
                Log.Trace("Touch Up with Catpure");
                borderSlide.ReleaseAllTouchCaptures();
            }
            else
            {
                Log.Trace("Touch Up without Capture");
                ResetAndCheck();
            }
        }

        /// <summary>
        /// Touch Move handler 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_TouchMove(object sender, TouchEventArgs e)
        {
            Log.Trace("Touch Move");

            HandleMove(e.GetTouchPoint(this).Position);

            e.Handled = true;
        }

        /// <summary>
        /// Handle loss of touch capture
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_LostTouchCapture(object sender, TouchEventArgs e)
        {
            Log.Trace("Touch Lost Capture");
            ResetAndCheck();
        }

        /// <summary>
        /// This is now a fallback for touch devices.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_MouseMove(object sender, MouseEventArgs e)
        {
            // Moves without the left button held belong to no press and are ignored.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                Log.Trace("Handling");
                HandleMove(e.GetPosition(this));
                e.Handled = true;
            }
            else
            {
                Log.Trace("Ignoring");
            }
        }

        /// <summary>
        /// This is now a fallback for touch devices.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Log.Trace("Handling");

            _origin = e.GetPosition(this);

            _moveStartValue = IsAnnotating;

            _toggleStarted = true;

            borderSlide.CaptureMouse();

            if (_tipTimer.IsEnabled) _tipTimer.Stop();

            e.Handled = true;
        }

        /// <summary>
        /// This is now a fallback for touch devices.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Log.Trace("Handling");

            // As with touch, releasing capture reaches ResetAndCheck through
            // Button_LostMouseCapture.
            if (borderSlide.IsMouseCaptured)
            {
                borderSlide.ReleaseMouseCapture();

            }
            else
            {
                ResetAndCheck();
            }
        }

        /// <summary>
        /// Handle loss of mouse capture
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_LostMouseCapture(object sender, MouseEventArgs e)
        {
            Log.Trace("Handling");
            ResetAndCheck();
        }

        /// <summary>
        /// Handle mouse released outside border
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_LostFocus(object sender, RoutedEventArgs e)
        {
            Log.Trace("Handling");
            // This takes the full release path, so a press with little movement that ends by focus
            // loss also runs ClickCommand.
            ResetAndCheck();
        }

        /// <summary>
        /// Property Change for Is Hint Enabled.
        /// </summary>
        /// <param name="dp"></param>
        /// <param name="e"></param>
        private static void IsHintEnabled_PropertyChanged(DependencyObject dp, DependencyPropertyChangedEventArgs e)
        {
            AnnotationToggle target = (AnnotationToggle)dp;

            // Only starting is handled here. The first bounce comes one interval after the hint is
            // enabled, and setting it false leaves a running timer to ShowTip's count or a press.
            if ((bool)e.NewValue && !target._tipTimer.IsEnabled)
            {
                target._tipTimer.Start();
            }
        }

        /// <summary>
        /// Property Change for Is Notification Present.
        /// </summary>
        /// <param name="dp"></param>
        /// <param name="e"></param>
        private static void IsNotificationPresent_PropertyChanged(DependencyObject dp, DependencyPropertyChangedEventArgs e)
        {
            AnnotationToggle target = (AnnotationToggle)dp;

            // Unlike the hint, the notification bounce repeats every interval for as long as the
            // property stays true.
            if ((bool)e.NewValue)
            {
                if (!target._notificationTimer.IsEnabled)
                {
                    target._notificationTimer.Start();
                }
            }
            else
            {
                if (target._notificationTimer.IsEnabled)
                {
                    target._notificationTimer.Stop();
                }
            }
        }

        /// <summary>
        /// Reset slider and check for toggle
        /// </summary>
        private void ResetAndCheck()
        {
            //reset toggle
            _resetStoryboard.Begin(borderSlide);

            // Ends the press, so further moves are ignored until the next down event. The reset
            // animation just begun runs 0.2 s, after which ResetStoryboard_Completed decides on
            // ToggledCommand.
            _toggleStarted = false;

            //if movement is less than the Threshold...
            if (Math.Abs(_moveDelta) < _initiateToggleDistance)
            {
                Log.Trace("Click Toggle Occurred");
                if (ClickCommand != null) ClickCommand.Execute(null);
            }
            else
            {
                Log.Trace("No Click Toggle Occurred");
                _moveDelta = 0;
            }
        }

        /// <summary>
        /// Handle slider movement
        /// </summary>
        /// <param name="point"></param>
        private void HandleMove(Point point)
        {
            // When annotation is unavailable the slider never moves, no toggle is armed and
            // _moveDelta is not updated, so every release is treated as a tap.
            if (!IsAnnotationAvailable)
            {
                Log.Trace("Ignoring");
                return;
            }

            // Ignores moves that did not start with a press on the border, including those after
            // ResetAndCheck.
            if (!_toggleStarted)
            {
                Log.Trace("Ignoring");
                return;
            }

            // Downward is positive. Example: origin Y 40 and pointer Y 160 give 120, which is past
            // 100, so the toggle is armed.
            _moveDelta = point.Y - _origin.Y;

            if (Math.Abs(_moveDelta) > _initiateToggleDistance)
            {
                TransformGroup transformGroup;

                if (Math.Abs(_moveDelta) > 0 && Math.Abs(_moveDelta) <= _dragToggleDistance)
                {
                    // The slider only pulls away from the edge it is aligned to: down when Top, up
                    // when Bottom. Other alignments never move visually.
                    if (_moveDelta > 0 && VerticalAlignment == VerticalAlignment.Top ||
                        _moveDelta < 0 && VerticalAlignment == VerticalAlignment.Bottom)
                    {
                        // A new group is built on each move, with the TranslateTransform as its
                        // first child, because the XAML storyboards animate Children[0].Y by path.
                        // A finished storyboard also holds its end value on the transform it last
                        // animated, which would mask a Y set there.
                        transformGroup = new TransformGroup();
                        transformGroup.Children.Add(new TranslateTransform(0, _moveDelta));

                        borderSlide.RenderTransform = transformGroup;
                    }
                }
                else if (Math.Abs(_moveDelta) > _dragToggleDistance)
                {
                    // Direction is not checked here, so any drag beyond 100 arms the toggle.
                    _toggleOccurred = true;
                }
            }
        }

        /// <summary>
        /// Tip Timer Finished.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TipTimerFinished(object sender, EventArgs e)
        {
            ShowTip();
        }

        /// <summary>
        /// Notification Timer Finished.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void NotificationTimerFinished(object sender, EventArgs e)
        {
            ShowNotification();
        }

        /// <summary>
        /// Show The Tip.
        /// </summary>
        private void ShowTip()
        {
            // The bounce points away from the aligned edge, the same way the slider drags.
            if (VerticalAlignment == VerticalAlignment.Top)
            {
                _bounceStoryboardDown.Begin(borderSlide);
            }
            else
            {
                _bounceStoryboardUp.Begin(borderSlide);
            }

            // Example: with AnnotationHintCount 3 the slider bounces three times, one interval
            // apart, then the hint switches itself off.
            _tipCount++;
            if (_tipCount >= Properties.Settings.Default.AnnotationHintCount)
            {
                if (_tipTimer.IsEnabled) _tipTimer.Stop();

                _tipCount = 0;
                // IsHintEnabled binds two-way by default, so this also clears the bound source.
                IsHintEnabled = false;
            }
        }

        /// <summary>
        /// Show The Notification.
        /// </summary>
        private void ShowNotification()
        {
            if (VerticalAlignment == VerticalAlignment.Top)
            {
                _bounceStoryboardDown.Begin(borderSlide);
            }
            else
            {
                _bounceStoryboardUp.Begin(borderSlide);
            }
        }

        #endregion
    }
}
