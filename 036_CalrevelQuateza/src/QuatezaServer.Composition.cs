using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using FENVAVEL.Inputs;
using Fix.Jalvera.Quateza.Common;
using Calrevel.IO.Packets.Ubi;
using Calrevel.IO.PCIe;
using Calrevel.Messaging.IxrinixExchange.Message;
using Calrevel.Quateza.Composition;
using Calrevel.Quateza.Encoding;
using Calrevel.Quateza.Outputs;

namespace Calrevel.Quateza
{
    /// <summary>
    /// The picture: the compositor shows the background in window 0 and the shown layers over it.
    /// Each vertical interval runs the layers' effects and checks whether their inputs went stale,
    /// and a layer that moved (or an input that came or went, or a new output size) hands the
    /// compositor a new layout. Its frames drive the board's outputs when the board drives them, and
    /// feed the meeting encoder while this unit presents.
    /// </summary>
    public partial class QuatezaServer
    {
        /// <summary>
        /// An input's thumbnail goes to the touch UI at most this often.
        /// </summary>
        private static readonly TimeSpan ThumbnailInterval = TimeSpan.FromSeconds(2);

        /// <summary>
        /// A window takes its picture defaults from a source, whose titling colours are WPF's; where
        /// WPF is not there (Mono) no layout is built and the compositor shows none.
        /// </summary>
        private static bool CanBuildLayout
        {
            get { return CanRenderSplashBackground; }
        }

        private const string ColorBackgroundFileName = "ColorBackground.png";

        private readonly CompositorDriver _compositor = new CompositorDriver();
        private readonly BackgroundInput _backgroundInput = new BackgroundInput();
        private bool _layoutChanged;

        #region Start / Stop

        /// <summary>
        /// Started after the outputs, at their size, with the background as its first source.
        /// </summary>
        private bool StartCompositor()
        {
            _compositor.VerticalInterval += CompositorOnVerticalInterval;
            _compositor.CompositedImageFrameAvailable += CompositorOnCompositedImageFrameAvailable;
            _compositor.BackgroundLoadFailure += CompositorOnBackgroundLoadFailure;
            _compositor.InputImageThumbnailAvailable += CompositorOnInputImageThumbnailAvailable;

            if (!_compositor.Startup(_outputManager.OutputAResolutionWidth, _outputManager.OutputAResolutionHeight, Math.Max(1, _outputManager.NumberOfOutputs),
                                     _outputManager.OutputARefreshRate, _uvioBoardController))
            {
                Log.Error("The compositor did not start.");
                return false;
            }

            _backgroundInput.Startup();
            _compositor.AddInput(_backgroundInput);
            LayoutChanged();

            _inputManager.InputAdded += InputManagerOnCompositorInputAdded;
            _inputManager.InputRemoved += InputManagerOnCompositorInputRemoved;
            _outputManager.OutputConfigurationChanged += OutputManagerOnCompositorOutputChanged;
            return true;
        }

        private void StopCompositor()
        {
            _inputManager.InputAdded -= InputManagerOnCompositorInputAdded;
            _inputManager.InputRemoved -= InputManagerOnCompositorInputRemoved;
            _outputManager.OutputConfigurationChanged -= OutputManagerOnCompositorOutputChanged;

            _compositor.Shutdown();
            _compositor.VerticalInterval -= CompositorOnVerticalInterval;
            _compositor.CompositedImageFrameAvailable -= CompositorOnCompositedImageFrameAvailable;
            _compositor.BackgroundLoadFailure -= CompositorOnBackgroundLoadFailure;
            _compositor.InputImageThumbnailAvailable -= CompositorOnInputImageThumbnailAvailable;
        }

        #endregion

        #region Inputs and outputs

        private void InputManagerOnCompositorInputAdded(object sender, IInput input)
        {
            _compositor.AddInput(input);
            LayoutChanged();
        }

        private void InputManagerOnCompositorInputRemoved(object sender, IInput input)
        {
            _compositor.RemoveInput(input);
            LayoutChanged();
        }

        private void OutputManagerOnCompositorOutputChanged(object sender, EventArgs e)
        {
            _compositor.Resize(_outputManager.OutputAResolutionWidth, _outputManager.OutputAResolutionHeight, Math.Max(1, _outputManager.NumberOfOutputs),
                               _outputManager.OutputARefreshRate);
            LayoutChanged();
        }

        /// <summary>
        /// The layout is handed over again on the next vertical interval.
        /// </summary>
        private void LayoutChanged()
        {
            lock (_layersLock)
            {
                _layoutChanged = true;
            }
        }

        #endregion

        #region Layout

        /// <summary>
        /// Runs on the compositor's thread; the compositor and the inputs' staleness checks (whose
        /// status changes are broadcast) are called outside the layers' lock.
        /// </summary>
        private void CompositorOnVerticalInterval(object sender, EventArgs e)
        {
            LayoutData? layout = null;
            var inputs = new List<IInput>();
            lock (_layersLock)
            {
                bool touched = _layoutChanged;
                _layoutChanged = false;
                foreach (var layer in _layers)
                {
                    layer.VerticalIntervalHandler();
                    touched |= layer.Touched;
                    layer.Touched = false;
                    inputs.Add(layer.Input);
                }

                if (touched && CanBuildLayout)
                    layout = BuildLayout();
            }

            if (layout.HasValue)
                _compositor.SetLayout(layout.Value);

            foreach (var input in inputs)
                input.CheckAndReportIfStale();
        }

        /// <summary>
        /// Window 0 is the background over the composited outputs side by side; then the shown
        /// layers whose input the compositor has, in layer order. Called under _layersLock.
        /// </summary>
        private LayoutData BuildLayout()
        {
            var windows = new List<WindowData>
            {
                new WindowData
                {
                    WindowWidth = _outputManager.OutputAResolutionWidth * Math.Max(1, _outputManager.NumberOfOutputs),
                    WindowHeight = _outputManager.OutputAResolutionHeight,
                    WindowTransparency = byte.MaxValue,
                    SourceType = _backgroundInput.CompositorSourceType,
                    SourceIndex = _backgroundInput.CompositorID
                }
            };

            foreach (var layer in GetShownLayers())
            {
                if (layer.Input.CompositorID >= 0)
                    windows.Add(MakeWindow(layer));
            }

            return new LayoutData { WindowCount = windows.Count, Windows = windows.ToArray(), CutOutRects = new Rectangle[0] };
        }

        /// <summary>
        /// The layer's rectangle on the composited outputs, its key frame's crop, border and
        /// transparency, and its input's source, rotation and buffering.
        /// </summary>
        private static WindowData MakeWindow(QuatezaLayer layer)
        {
            var input = layer.Input;
            var keyFrame = layer.KeyFrame;
            var rectangle = layer.GetAbsoluteRectangle();
            var resolution = input.InputResolution;
            return new WindowData
            {
                WindowX = rectangle.X,
                WindowY = rectangle.Y,
                WindowWidth = rectangle.Width,
                WindowHeight = rectangle.Height,
                WindowTransparency = (byte)keyFrame.Transparency,
                SourceType = input.CompositorSourceType,
                SourceIndex = input.CompositorID,
                SourceWidth = resolution.Width,
                SourceHeight = resolution.Height,
                SourceClipLeft = (float)keyFrame.CropLeft,
                SourceClipRight = (float)keyFrame.CropRight,
                SourceClipTop = (float)keyFrame.CropTop,
                SourceClipBottom = (float)keyFrame.CropBottom,
                BorderThickness = (byte)keyFrame.BorderThickness,
                BorderRed = keyFrame.BorderColor.R,
                BorderGreen = keyFrame.BorderColor.G,
                BorderBlue = keyFrame.BorderColor.B,
                Rotation = input.Rotation,
                BufferingIndicator = layer.bufferingAmount
            };
        }

        #endregion

        #region Composited frames

        /// <summary>
        /// The frames go to the board's outputs when the compositor asks for it and the board drives
        /// them, and to the meeting encoder (one stream per output) while this unit presents.
        /// </summary>
        private void CompositorOnCompositedImageFrameAvailable(object sender, DMAMemory outputPtr, int output0Offset, int output1Offset,
                                                                UbiPixelFormat imageDataFormat, int outputHActive, int outputVActive, int doDMA)
        {
            if (doDMA != 0 && _uvioBoardController != null && _outputManager is OutputManagerUbiBoard)
            {
                var length = (uint)imageDataFormat.GetByteCount(outputHActive, outputVActive);
                _uvioBoardController.SetVideoFrames(outputPtr, output0Offset, length, outputPtr, output1Offset, length);
            }

            var encoder = _encoder;
            if (encoder == null || !_isPresenting)
                return;

            var config = _configManager.Config;
            bool adaptiveRateControl = config.NetworkUsageType == NetworkUsage.Adaptive;
            encoder.BeginSetVideoFrame(QuatezaEncoderInput.CompositorOutput1ID, 0, outputPtr, output0Offset, imageDataFormat, outputHActive, outputVActive,
                                       config.MeetingEncodingBitRate, adaptiveRateControl);
            if (_outputManager.NumberOfOutputs > 1)
                encoder.BeginSetVideoFrame(QuatezaEncoderInput.CompositorOutput2ID, 1, outputPtr, output1Offset, imageDataFormat, outputHActive, outputVActive,
                                           config.MeetingEncodingBitRate, adaptiveRateControl);
        }

        #endregion

        #region Background and thumbnails

        /// <summary>
        /// An image is the file in the data folder; a colour is drawn at the composited size into a
        /// file there. What cannot be shown falls back to the default background.
        /// </summary>
        private void ShowBackground(BackgroundOption type, string backgroundFileName)
        {
            try
            {
                var fileName = type == BackgroundOption.Color ? WriteColorBackground() : backgroundFileName;
                Log.Debug("Background {0} {1}", type, fileName);
                _compositor.SetBackground(Path.Combine(_dataRootFolder, fileName));
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Background {0} {1} cannot be shown.", type, backgroundFileName);
                if (type != BackgroundOption.Default)
                    UpdateBackground(BackgroundOption.Default);
            }
        }

        private string WriteColorBackground()
        {
            var color = ColorTranslator.FromHtml(_configManager.Config.BackgroundColor);
            using (var bitmap = new Bitmap(_outputManager.OutputAResolutionWidth * Math.Max(1, _outputManager.NumberOfOutputs), _outputManager.OutputAResolutionHeight))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                    graphics.Clear(color);
                bitmap.Save(Path.Combine(_dataRootFolder, ColorBackgroundFileName), ImageFormat.Png);
            }
            return ColorBackgroundFileName;
        }

        /// <summary>
        /// Off the compositor's thread, a background it could not load gives way to the default one.
        /// </summary>
        private void CompositorOnBackgroundLoadFailure(object sender, string backgroundFileName)
        {
            Log.Warn("The compositor could not load the background {0}.", backgroundFileName);
            if (Path.GetFileName(backgroundFileName) != DefaultBackgroundFileName)
                Task.Run(() => UpdateBackground(BackgroundOption.Default));
        }

        private void CompositorOnInputImageThumbnailAvailable(object sender, Guid inputID, byte[] jpgImageData)
        {
            var input = FindInput(inputID);
            if (input == null || DateTime.Now - input.LastThumbnailUpdate < ThumbnailInterval)
                return;

            input.LastThumbnailUpdate = DateTime.Now;
            _ixrinixFanoutSender.SendMessage(new InputImageThumbnailAvailableIxrinixExchangeMessage(inputID, jpgImageData));
        }

        #endregion
    }
}
