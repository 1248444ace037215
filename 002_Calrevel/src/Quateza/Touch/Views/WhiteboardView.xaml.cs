/*
 * Code-behind for the whiteboard window on the primary display. It builds a WhiteboardViewModel
 * around its ink canvas, message dialog and toast elements, starts it when loaded and shuts it
 * down on closing. The window passes itself to the view model as the ISnapShotProvider, and its
 * GetSnapShot captures either the screen area or only the canvas. Touch and mouse handlers open a
 * per-source menu kept inside the window, close overlays, rotate inputs on a flick and keep the
 * menu open while it is in use. Dock-location changes in the view model reverse the order of the
 * two menu stacks.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using FENVAVEL.Logging;
using Fix.Jalvera.Quateza;
using Calrevel.Quateza.Touch.DataObjects;
using Calrevel.Quateza.Touch.Utilities;
using Calrevel.Quateza.Touch.ViewModels;
using Calrevel.Quateza.Utilities;
using Calrevel.Sys;
namespace Calrevel.Quateza.Touch.Views
{
    public partial class WhiteboardView : ISnapShotProvider
    {
        private static readonly TraceQueue Log = new TraceQueue(String.Format("{0}", typeof(WhiteboardView)));

        /// <summary>
        /// Built with the physical size of the primary screen.
        /// </summary>
        private GestureHelper _gestureHelper;
        private WhiteboardViewModel _viewModel;
        private Size _sourceMenuSize;


        public int SourceRectangleBorderThickness { get; set; }

        public WhiteboardView(Size size, IConfigManager<Config> configManager, ConejoCore.JALVERAClient jalveraClient)
        {
            InitializeComponent();
            Log.Trace("Constructor Enter.");

            if (App.Primary == PrimaryDisplay.A)
            {
                _gestureHelper = new GestureHelper(App.ScreenAPhysicalSize);
            }
            else
            {
                _gestureHelper = new GestureHelper(App.ScreenBPhysicalSize);
            }

            // The view model receives the canvas, dialog and toast elements directly, and this
            // view as its snapshot provider.
            _viewModel = new WhiteboardViewModel(size, inkCanvas, MessageDialog, ToastNotification, this, configManager, jalveraClient);

            DataContext = _viewModel;

            // Applies the initial dock location before subscribing, since only later changes reach
            // ViewModel_PropertyChanged.
            SetDockPanels();
            _viewModel.PropertyChanged += ViewModel_PropertyChanged;

            // 3 pixels when ShowSourceRectangles is set, otherwise 0; SecondDisplayView uses 2.
            SourceRectangleBorderThickness = Properties.Settings.Default.ShowSourceRectangles ? 3 : 0;

            _sourceMenuSize = App.GetSourceMenuSize();

            Log.Trace("Constructor Exit.");
         }

        private void ViewModel_PropertyChanged(Object sender, PropertyChangedEventArgs e)
        {
            switch(e.PropertyName)
            {
                // Any change of InServiceMode clears Topmost without checking the new value.
                case "InServiceMode":
                    Topmost = false;
                    break;
                case "DockLocation":
                    SetDockPanels();
                    break;                
            }
        }

        /// <summary>
        /// True while the menu stacks keep their original child order. ReorderPanel reverses the
        /// order, and reversing twice restores it, so this flag keeps each dock change to at most
        /// one reversal.
        /// </summary>
        private bool _dockPanelsOnTop = true;

        private void SetDockPanels()
        {
            // Bottom docks need the reversed order and every other location the original one. The
            // panels are reversed only when that state changes.
            if (_viewModel.DockLocation == DockLocations.BottomRight || _viewModel.DockLocation == DockLocations.BottomLeft)
            {
                if (_dockPanelsOnTop)
                {
                    ReorderPanel(RightMenuStack);
                    ReorderPanel(LeftMenuStack);
                    _dockPanelsOnTop = false;
                }
            }
            else
            {
                if (!_dockPanelsOnTop)
                {
                    ReorderPanel(RightMenuStack);
                    ReorderPanel(LeftMenuStack);
                    _dockPanelsOnTop = true;
                }
            }
        }

        /// <summary>
        /// Reverses the panel's children in place: each pass takes the last child and inserts it
        /// after the ones already moved. For [A,B,C], C goes to index 0 giving [C,A,B], then B goes
        /// to index 1 giving [C,B,A], then A stays at the end. Null or empty panels are left
        /// unchanged.
        /// </summary>
        private static void ReorderPanel(Panel panel)
        {
            if (panel != null)
            {
                for (var i = panel.Children.Count - 1; i >= 0; i--)
                {
                    var child = panel.Children[panel.Children.Count - 1];
                    panel.Children.RemoveAt(panel.Children.Count - 1);
                    panel.Children.Insert(panel.Children.Count - i, child);
                }
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            Log.Trace("Closing windows.");
            _viewModel.Shutdown();

            base.OnClosing(e);
        }

        private void WhiteboardView_OnLoaded(object sender, RoutedEventArgs e)
        {
            // The IsStarted check stops Startup from running again if Loaded is raised more than
            // once. The menu toggle runs on every load.
            if (!_viewModel.IsStarted)
            {
                _viewModel.Startup();
            }
            if (_viewModel != null)
            {
                _viewModel.ToggleMenuCommand.Execute(null);
            }
        }

        public System.Drawing.Bitmap GetSnapShot(bool includeBackground)
        {   
           BitmapSource bmp;
            // With the background, the window's own area of the screen is captured, at X 0 when A
            // is primary and otherwise offset by App.ScreenResolution.Width. Without it, only
            // canvasContainer is captured.
            if( includeBackground )
            {
                if (App.Primary == PrimaryDisplay.A)
                {
                    bmp = ImageCapture.CaptureScreen(0, 0, (int)ActualWidth, (int)ActualHeight, ControlsContainerGrid, FlashEffectPanel);
                }
                else
                {
                    bmp = ImageCapture.CaptureScreen((int)App.ScreenResolution.Width, 0, (int)ActualWidth, (int)ActualHeight, ControlsContainerGrid, FlashEffectPanel);
                }

            }
            else
            {
                bmp = ImageCapture.CaptureCanvas(canvasContainer, FlashEffectPanel);
            }

            if (bmp != null)
            {
                // The capture becomes the background of ImageSaveAnimationBorder. Setting
                // Collapsed and then Visible makes sure its Visibility changes even if it was
                // already visible.
                ImageSaveAnimationBorder.Background = new ImageBrush(bmp);
                ImageSaveAnimationBorder.Visibility = Visibility.Collapsed;
                ImageSaveAnimationBorder.Visibility = Visibility.Visible;

                // Converted to a System.Drawing.Bitmap for the caller; null is returned when no
                // capture was made.
                return ImageCapture.GetBitmapFromSource(bmp);
            }

            return null;
        }

        private void Rectangle_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            Log.Trace("Handling MouseRightButtonUp.");
            // Unlike in SecondDisplayView, a right click here always opens the source menu.
            ShowSourceMenu(sender as FrameworkElement, e.GetPosition(this));
        }

        private void ShowSourceMenu(FrameworkElement element, Point position)
        {
            var sourceData = element.DataContext as SourceStatusVM;
  
            if (sourceData != null)
            {
                _viewModel.CurrentSourceID = sourceData.Guid;

                // Same clamping as in SecondDisplayView: the menu is shifted left or up so its far
                // edge meets the window's right or bottom edge.
                if (ActualWidth - position.X < _sourceMenuSize.Width)
                {
                    position.X = ActualWidth - _sourceMenuSize.Width;
                }

                if (ActualHeight - position.Y < _sourceMenuSize.Height)
                {
                    position.Y = ActualHeight - _sourceMenuSize.Height;
                }

                sourceMenu.Margin = new Thickness(position.X, position.Y, 0, 0);
                Log.Trace("Showing source menu at {0},{1}", position.X, position.Y);
                _viewModel.IsSourceMenuVisible = true;
            }
            else
            {
                Log.Warn("sourceData is null, didn't show source menu.");
            }
        }

        private void ModalGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
             // A release on modalGrid closes the source menu, the meeting manager and the image
             // selector together.
             if (sender == modalGrid)
            {
                Log.Trace("Handling");
                _viewModel.IsSourceMenuVisible = false;
                _viewModel.IsMeetingManagerVisible = false;
                _viewModel.IsImageSelectorVisible = false;
            }
             else
             {
                 Log.Warn("Handler did nothing. Unknown sender.");
             }
        }

        private void Rectangle_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            Log.Trace("Handling.");
            _gestureHelper.StartFlick();
        }

        private void Rectangle_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            Log.Trace("Handling.");
            _gestureHelper.FlickDelta(e);
        }

        private void Rectangle_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            // The flick direction mirrors SecondDisplayView: right when A is primary, left
            // otherwise. The element must carry a SourceStatusVM, but its data is not passed on,
            // since RotateInputs takes no source.
            if (App.Primary == PrimaryDisplay.A)
            {
                Log.Trace("Handling. PrimaryDisplay=A");
                if (_gestureHelper.CheckForRightFlick(sender) && (sender as FrameworkElement).DataContext is SourceStatusVM )
                {
                    _viewModel.RotateInputs();
                }
            }
            else
            {
                Log.Trace("Handling. PrimaryDisplay!=A");
                if (_gestureHelper.CheckForLeftFlick(sender) && (sender as FrameworkElement).DataContext is SourceStatusVM)
                {
                    _viewModel.RotateInputs();
                }
            }
        }

        private void Rectangle_TouchUp(object sender, TouchEventArgs e)
        {
            Log.Trace("Handling.");
            // Here a double tap only ever opens the source menu.
            if (_gestureHelper.CheckForDoubleTap(sender as UIElement, e))
            {
                ShowSourceMenu(sender as FrameworkElement, e.GetTouchPoint(this).Position);
            }
        }

        private void SourceOverlay_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The mouse and touch handlers on sourceOverlay both hide the menu; events from any
            // other sender are only logged.
            if (sender == sourceOverlay)
            {
                Log.Trace("Handling.");

                _viewModel.IsMenuVisible = false;
            }
            else
            {
                Log.Warn("Not Handling. Unkown sender.");
            }
        }

        private void SourceOverlay_TouchUp(object sender, TouchEventArgs e)
        {
            if (sender == sourceOverlay)
            {
                Log.Trace("Handling.");

                _viewModel.IsMenuVisible = false;
            }
            else
            {
                Log.Warn("Not Handling. Unkown sender.");
            }
        }

        /// <summary>
        /// A touch or click inside the open menu restarts its slide-out timer, so the menu stays
        /// while in use. Preview events, since the menu's buttons handle the ones that follow.
        /// </summary>
        private void MenuStack_PreviewInput(object sender, InputEventArgs e)
        {
            _viewModel.ResetSliderTimerCommand.Execute(null);
        }
    }
}
