/*
 * Code-behind for the source window on the display that is not primary, where the user can move a
 * source to input one or open a per-source menu. The constructor sets a SecondDisplayViewModel as
 * the DataContext and starts it, and closing shuts it down. The SetPrimaryWithDoubleTap setting,
 * read once into _useDoubleTap, swaps the gestures. When it is set, a double tap moves the source
 * and a right click opens the menu. Otherwise a double tap opens the menu and a flick moves the
 * source: left when display A is primary, right when it is not.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Fix.Jalvera.Quateza;
using Calrevel.Quateza.Touch.Properties;
using Calrevel.Quateza.Touch.Utilities;
using Calrevel.Quateza.Touch.ViewModels;

namespace Calrevel.Quateza.Touch.Views
{
    public partial class SecondDisplayView
    {
        private SecondDisplayViewModel _viewModel;
        private GestureHelper _gestureHelper;
        /// <summary>
        /// Read once in the constructor; it decides which gesture moves a source and which one
        /// opens the menu.
        /// </summary>
        private bool _useDoubleTap;
        /// <summary>
        /// Menu size used to keep the source menu inside the window; read once from App.
        /// </summary>
        private Size _sourceMenuSize;

        /// <summary>
        /// 2 pixels when ShowSourceRectangles is set, 0 otherwise.
        /// </summary>
        public int SourceRectangleBorderThickness { get; private set; }

        public SecondDisplayView(Size size, ConejoCore.JALVERAClient jalveraClient, Calrevel.Messaging.IxrinixExchange.IxrinixExchangeClient ixrinixExchangeClient)
        {
            InitializeComponent();

            _useDoubleTap = Settings.Default.SetPrimaryWithDoubleTap;

            _viewModel = new SecondDisplayViewModel(size, jalveraClient, ixrinixExchangeClient);

            DataContext = _viewModel;

            // Startup runs after the DataContext is set, so bindings already point at the view
            // model when it starts.
            _viewModel.Startup();

            // The helper gets the physical size of the screen that is not primary. WhiteboardView
            // passes the primary screen's size instead.
            if (App.Primary == PrimaryDisplay.A)
            {
                _gestureHelper = new GestureHelper(App.ScreenBPhysicalSize);
            }
            else
            {
                _gestureHelper = new GestureHelper(App.ScreenAPhysicalSize);
            }

            SourceRectangleBorderThickness = Settings.Default.ShowSourceRectangles ? 2 : 0;

            _sourceMenuSize = App.GetSourceMenuSize();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (_viewModel != null)
            {
                _viewModel.Shutdown();
            }

            base.OnClosing(e);
        }

        private void Rectangle_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A right click opens the menu only in double-tap mode. In flick mode the menu is
            // opened by a double tap in Rectangle_TouchUp.
            if (_useDoubleTap)
            {
                ShowSourceMenu(sender as FrameworkElement, e.GetPosition(this));
            }
        }

        private void ShowSourceMenu(FrameworkElement element, Point position)
        {
            // Elements whose DataContext is not a SourceStatusVM get no menu.
            var sourceData = element.DataContext as SourceStatusVM;

            if (sourceData != null)
            {
                // The chosen source is recorded before the menu becomes visible.
                _viewModel.CurrentSourceID = sourceData.Guid;

                // Shifts the menu left or up so it ends at the window's edge. With a window width
                // of 1920, a menu width of 400 and a tap at X 1700, the gap is 220, which is less
                // than 400, so X becomes 1520. Points far enough from the edge are kept as they
                // are.
                if (ActualWidth - position.X < _sourceMenuSize.Width)
                {
                    position.X = ActualWidth - _sourceMenuSize.Width;
                }

                if (ActualHeight - position.Y < _sourceMenuSize.Height)
                {
                    position.Y = ActualHeight - _sourceMenuSize.Height;
                }

                // The menu is placed by its top-left margin, so the position is its top-left
                // corner.
                sourceMenu.Margin = new Thickness(position.X, position.Y, 0, 0);

                _viewModel.IsSourceMenuVisible = true;
            }
        }

        private void SourceMenu_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Only a release raised for sourceMenuGrid itself closes the menu.
            if (sender == sourceMenuGrid)
            {
                _viewModel.IsSourceMenuVisible = false;
            }
        }

        private void Rectangle_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            // The three manipulation handlers share _gestureHelper. A gesture starts here, each
            // delta is passed on, and the flick is tested on completion.
            _gestureHelper.StartFlick();
        }

        private void Rectangle_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            _gestureHelper.FlickDelta(e);
        }

        private void Rectangle_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            // A flick moves a source only when double tap is not used for that. The Index of the
            // touched element's SourceStatusVM picks the source.
            if (!_useDoubleTap)
            {
                if (App.Primary == PrimaryDisplay.A)
                {
                    if (_gestureHelper.CheckForLeftFlick(sender))
                    {
                        var sourceData = (sender as FrameworkElement).DataContext as SourceStatusVM;

                        if (sourceData != null)
                        {
                            _viewModel.MoveToInputOne(sourceData.Index);
                        }   
                    }
                }
                else
                {
                    if (_gestureHelper.CheckForRightFlick(sender))
                    {
                        var sourceData = (sender as FrameworkElement).DataContext as SourceStatusVM;

                        if (sourceData != null)
                        {
                            _viewModel.MoveToInputOne(sourceData.Index);
                        }
                    }
                }
            }
        }

        private void Rectangle_TouchUp(object sender, TouchEventArgs e)
        {
            // In flick mode a double tap opens the menu at the touch point. In double-tap mode it
            // moves the source to input one.
            if (_gestureHelper.CheckForDoubleTap(sender as UIElement, e))
            {
                if (!_useDoubleTap)
                {
                    ShowSourceMenu(sender as FrameworkElement, e.GetTouchPoint(this).Position);
                }
                else
                {
                    var sourceData = (sender as FrameworkElement).DataContext as SourceStatusVM;
                    if (sourceData != null)
                    {
                        _viewModel.MoveToInputOne(sourceData.Index);
                    }
                }
            }
        }
    }
}
