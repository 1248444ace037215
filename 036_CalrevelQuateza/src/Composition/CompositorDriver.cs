using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Calrevel.IO.Packets.Ubi;
using Calrevel.IO.PCIe;
using FENVAVEL.Inputs;
using FENVAVEL.Logging;

namespace Calrevel.Quateza.Composition
{
    /// <summary>
    /// Driver of the native compositor (ValreTroCompositor.dll), loaded through NativeMethods with
    /// its exports bound once at Startup. Each input it takes gets a CompositorID and hands on its
    /// H.264 media (MediaEvent, an IH264Input) and its uncompressed frames (VideoFrameAvailable, an
    /// IRgbInput), whatever its CompositorSourceType; each H.264 video frame's timestamp and packet
    /// loss go to its input's network metrics. It also takes the layout, the background file and the
    /// output size.
    /// The compositor writes the composited outputs into a buffer of this driver (output k at k times
    /// the buffer's size over the output count) and calls back on its own thread, once per vertical
    /// interval (VerticalInterval, then CompositedImageFrameAvailable), and with source resolutions,
    /// play reports, thumbnails and background failures. The callback delegates are held in fields
    /// for as long as the compositor may call them.
    /// </summary>
    public class CompositorDriver
    {
        private static readonly TraceQueue Log = new TraceQueue(typeof(CompositorDriver));

        private const string CompositorDll = "ValreTroCompositor.dll";

        /// <summary>
        /// The composited outputs are RGBA, as the board's outputs take them.
        /// </summary>
        private const UbiPixelFormat OutputFormat = UbiPixelFormat.RGBA;

        #region Native exports and callbacks

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr CompositorCreate();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void CompositorDestroy(IntPtr compositor);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int CompositorSetCallbacks(IntPtr compositor, VerticalIntervalCallback tick, CompositedFrameCallback frame,
            ReportSourceResolutionPointer sourceResolution, VideoPlayReportHandler playReport, ThumbnailCallback thumbnail, BackgroundFailureCallback backgroundFailure);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int CompositorSetOutput(IntPtr compositor, int width, int height, int outputCount, float refreshRate, int pixelFormat, IntPtr buffer, int bufferSize);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int CompositorAddSource(IntPtr compositor, int sourceType);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int CompositorRemoveSource(IntPtr compositor, int sourceIndex);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int CompositorAddMedia(IntPtr compositor, int sourceIndex, byte[] data, int length, int isHeader, int isAudio, long timeStamp, int resetRequested);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int CompositorMediaControl(IntPtr compositor, int sourceIndex, int command, long parameter);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int CompositorAddFrame(IntPtr compositor, int sourceIndex, IntPtr image, int pixelFormat, int stride, int width, int height, int resetLayout);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int CompositorSetLayout(IntPtr compositor, byte[] windows, int windowCount, int windowSize, int[] cutOuts, int cutOutCount);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int CompositorSetBackground(IntPtr compositor, string fileName);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void VerticalIntervalCallback();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void CompositedFrameCallback(IntPtr buffer, int output0Offset, int output1Offset, int pixelFormat, int width, int height, int doDMA);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void ThumbnailCallback(int sourceIndex, IntPtr jpeg, int length);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void BackgroundFailureCallback(IntPtr fileName);

        private CompositorDestroy _destroy;
        private CompositorSetOutput _setOutput;
        private CompositorAddSource _addSource;
        private CompositorRemoveSource _removeSource;
        private CompositorAddMedia _addMedia;
        private CompositorMediaControl _mediaControl;
        private CompositorAddFrame _addFrame;
        private CompositorSetLayout _setLayout;
        private CompositorSetBackground _setBackground;

        private readonly VerticalIntervalCallback _onTick;
        private readonly CompositedFrameCallback _onFrame;
        private readonly ReportSourceResolutionPointer _onSourceResolution;
        private readonly VideoPlayReportHandler _onPlayReport;
        private readonly ThumbnailCallback _onThumbnail;
        private readonly BackgroundFailureCallback _onBackgroundFailure;

        #endregion

        private readonly object _inputsLock = new object();
        private readonly Dictionary<int, IInput> _inputs = new Dictionary<int, IInput>();
        private IntPtr _library;
        private volatile IntPtr _compositor;
        private UbiPCIInterface _pci;
        private volatile OutputBuffer _output;

        public event EventHandler VerticalInterval;
        public event CompositedImageFrameAvailableHandler CompositedImageFrameAvailable;
        public event InputImageThumbnailAvailableHandler InputImageThumbnailAvailable;
        public event BackgroundLoadFailureHandler BackgroundLoadFailure;

        public CompositorDriver()
        {
            _onTick = () => Guard(() => VerticalInterval?.Invoke(this, EventArgs.Empty));
            _onFrame = OnCompositedFrame;
            _onSourceResolution = OnSourceResolution;
            _onPlayReport = OnVideoPlayReport;
            _onThumbnail = OnThumbnail;
            _onBackgroundFailure = fileName => Guard(() => BackgroundLoadFailure?.Invoke(this, Marshal.PtrToStringAnsi(fileName)));
        }

        /// <summary>
        /// The native compositor, for the encoder's setCompositor; IntPtr.Zero while not running.
        /// </summary>
        public IntPtr CompositorPointer
        {
            get { return _compositor; }
        }

        public bool IsRunning
        {
            get { return _compositor != IntPtr.Zero; }
        }

        /// <summary>
        /// The last layout the compositor accepted.
        /// </summary>
        public LayoutData Layout { get; private set; }

        /// <summary>
        /// The last background file the compositor took.
        /// </summary>
        public string Background { get; private set; }

        #region Start / Stop

        /// <summary>
        /// Loads the compositor and starts it on outputCount outputs of width by height; the output
        /// buffer is the board's DMA memory when pci is a connected board. False (and not running)
        /// when the library or an export is missing or the output is refused.
        /// </summary>
        public bool Startup(int width, int height, int outputCount, float refreshRate, UbiPCIInterface pci)
        {
            Shutdown();

            _library = NativeMethods.LoadLibrary(CompositorDll);
            if (_library == IntPtr.Zero)
            {
                Log.Error("Failed to load {0}.", CompositorDll);
                return false;
            }

            try
            {
                _destroy = Bind<CompositorDestroy>("compositor_destroy");
                _setOutput = Bind<CompositorSetOutput>("compositor_set_output");
                _addSource = Bind<CompositorAddSource>("compositor_add_source");
                _removeSource = Bind<CompositorRemoveSource>("compositor_remove_source");
                _addMedia = Bind<CompositorAddMedia>("compositor_add_media");
                _mediaControl = Bind<CompositorMediaControl>("compositor_media_control");
                _addFrame = Bind<CompositorAddFrame>("compositor_add_frame");
                _setLayout = Bind<CompositorSetLayout>("compositor_set_layout");
                _setBackground = Bind<CompositorSetBackground>("compositor_set_background");
                var setCallbacks = Bind<CompositorSetCallbacks>("compositor_set_callbacks");
                _compositor = Bind<CompositorCreate>("compositor_create")();
                setCallbacks(_compositor, _onTick, _onFrame, _onSourceResolution, _onPlayReport, _onThumbnail, _onBackgroundFailure);
            }
            catch (EntryPointNotFoundException ex)
            {
                Log.Error("{0} lacks the export {1}.", CompositorDll, ex.Message);
                Shutdown();
                return false;
            }

            _pci = pci;
            if (!Resize(width, height, outputCount, refreshRate))
            {
                Shutdown();
                return false;
            }

            Log.Info("Compositor started: {0} output(s) of {1}x{2} at {3} Hz.", outputCount, width, height, refreshRate);
            return true;
        }

        /// <summary>
        /// Lets the inputs go, then stops the compositor (no callback runs once this returns) and
        /// unloads it.
        /// </summary>
        public void Shutdown()
        {
            foreach (var input in TakeInputs())
                Unsubscribe(input);

            var compositor = _compositor;
            _compositor = IntPtr.Zero;
            if (compositor != IntPtr.Zero)
                _destroy(compositor);

            if (_library != IntPtr.Zero)
            {
                NativeMethods.FreeLibrary(_library);
                _library = IntPtr.Zero;
            }

            ReleaseOutput(_output);
            _output = null;
        }

        private T Bind<T>(string export) where T : Delegate
        {
            var address = NativeMethods.GetProcAddress(_library, export);
            if (address == IntPtr.Zero)
                throw new EntryPointNotFoundException(export);

            return Marshal.GetDelegateForFunctionPointer<T>(address);
        }

        #endregion

        #region Output

        /// <summary>
        /// A new output size, count or rate: the compositor writes into a new buffer from its next
        /// frame on, and the old one is let go.
        /// </summary>
        public bool Resize(int width, int height, int outputCount, float refreshRate)
        {
            if (!IsRunning)
                return false;

            int bufferSize = OutputFormat.GetByteCount(width, height) * outputCount;
            var output = bufferSize > 0 ? AllocateOutput(bufferSize) : null;
            if (output == null || _setOutput(_compositor, width, height, outputCount, refreshRate, (int)OutputFormat, output.Buffer, bufferSize) < 0)
            {
                Log.Error("The compositor refused an output of {0} x {1}x{2}.", outputCount, width, height);
                ReleaseOutput(output);
                return false;
            }

            var previous = _output;
            _output = output;
            ReleaseOutput(previous);
            return true;
        }

        /// <summary>
        /// The buffer the compositor writes into: the board's DMA memory, or host memory without a
        /// board (its frames then come with no DMA memory, and the encoder reads the compositor's
        /// outputs through its pointer).
        /// </summary>
        private sealed class OutputBuffer
        {
            public IntPtr Buffer;
            public DMAMemory Memory;
        }

        private OutputBuffer AllocateOutput(int bufferSize)
        {
            if (_pci == null || !_pci.IsConnected)
                return new OutputBuffer { Buffer = Marshal.AllocHGlobal(bufferSize) };

            var memory = _pci.AllocateDMAMemory((uint)bufferSize);
            return memory == null ? null : new OutputBuffer { Buffer = memory.DataBuffer, Memory = memory };
        }

        /// <summary>
        /// Board memory goes back to the board's pool, where it stays valid for a frame still being
        /// encoded from it.
        /// </summary>
        private void ReleaseOutput(OutputBuffer output)
        {
            if (output == null)
                return;

            if (output.Memory != null)
                _pci.ReleaseDMAMemory(output.Memory, true);
            else
                Marshal.FreeHGlobal(output.Buffer);
        }

        #endregion

        #region Inputs

        /// <summary>
        /// Gives the input a CompositorID (kept while it is added) and passes its media or frames on;
        /// false if the compositor takes no more sources.
        /// </summary>
        public bool AddInput(IInput input)
        {
            if (!IsRunning)
                return false;

            if (input.CompositorID >= 0)
                return true;

            var sourceType = input.CompositorSourceType;
            int compositorId = _addSource(_compositor, (int)sourceType);
            if (compositorId < 0)
            {
                Log.Warn("The compositor takes no more sources: {0} is not shown.", input.Name);
                return false;
            }

            lock (input.CompositorUpdateLock)
            {
                input.CompositorID = compositorId;
            }
            lock (_inputsLock)
            {
                _inputs[compositorId] = input;
            }

            if (input is IRgbInput)
                ((IRgbInput)input).VideoFrameAvailable += InputOnVideoFrameAvailable;
            if (input is IH264Input)
                ((IH264Input)input).MediaEvent += InputOnMediaEvent;

            Log.Info("Input {0} is compositor source {1} ({2}).", input.Name, compositorId, sourceType);
            return true;
        }

        public void RemoveInput(IInput input)
        {
            int compositorId = input.CompositorID;
            lock (_inputsLock)
            {
                if (!_inputs.Remove(compositorId))
                    return;
            }

            Unsubscribe(input);
            if (IsRunning)
                _removeSource(_compositor, compositorId);
        }

        private void Unsubscribe(IInput input)
        {
            if (input is IRgbInput)
                ((IRgbInput)input).VideoFrameAvailable -= InputOnVideoFrameAvailable;
            if (input is IH264Input)
                ((IH264Input)input).MediaEvent -= InputOnMediaEvent;

            lock (input.CompositorUpdateLock)
            {
                input.CompositorID = -1;
            }
        }

        private List<IInput> TakeInputs()
        {
            lock (_inputsLock)
            {
                var inputs = _inputs.Values.ToList();
                _inputs.Clear();
                return inputs;
            }
        }

        private IInput FindInput(int compositorId)
        {
            lock (_inputsLock)
            {
                IInput input;
                return _inputs.TryGetValue(compositorId, out input) ? input : null;
            }
        }

        private void InputOnMediaEvent(MediaEventArgs args)
        {
            if (!IsRunning)
                return;

            int compositorId = args.Input.CompositorID;
            if (args.type != MediaEventArgs.EventType.MediaData)
            {
                _mediaControl(_compositor, compositorId, (int)args.command, args.parameter);
                return;
            }

            var media = args.mediaData;
            var frame = media as H264Frame;
            if (frame != null)
                FindInput(compositorId)?.TrackNetworkMetrics(frame.TimeStamp, frame.averagePacketLossFraction);

            if (_addMedia(_compositor, compositorId, media.Media, media.MediaDataLength, media.IsHeader ? 1 : 0, media is AudioPacket ? 1 : 0,
                          media.TimeStamp, args.resetRequested ? 1 : 0) < 0)
                Log.Debug("The compositor refused media of source {0}.", compositorId);
        }

        private void InputOnVideoFrameAvailable(IInput input, bool resetLayout, UncompressedVideoFrame frame)
        {
            if (IsRunning && _addFrame(_compositor, input.CompositorID, frame.ImagePtr, (int)frame.ImageFormat, frame.Stride, frame.Width, frame.Height, resetLayout ? 1 : 0) < 0)
                Log.Debug("The compositor refused a frame of source {0}.", input.CompositorID);
        }

        #endregion

        #region Layout and background

        /// <summary>
        /// Hands the layout's windows (packed) and cut-outs (x, y, width, height each) over; false if
        /// the compositor refuses them.
        /// </summary>
        public bool SetLayout(LayoutData layout)
        {
            if (!IsRunning)
                return false;

            var windows = (layout.Windows ?? new WindowData[0]).Take(layout.WindowCount).ToList();
            var cutOuts = (layout.CutOutRects ?? new System.Drawing.Rectangle[0]).SelectMany(r => new[] { r.X, r.Y, r.Width, r.Height }).ToArray();
            if (_setLayout(_compositor, windows.SelectMany(w => w.pack()).ToArray(), windows.Count, Marshal.SizeOf(typeof(WindowData)), cutOuts, cutOuts.Length / 4) < 0)
            {
                Log.Warn("The compositor refused a layout of {0} windows.", windows.Count);
                return false;
            }

            Layout = layout;
            return true;
        }

        /// <summary>
        /// The image file the background window shows; a file the compositor cannot load comes back
        /// as BackgroundLoadFailure.
        /// </summary>
        public bool SetBackground(string fileName)
        {
            if (!IsRunning || _setBackground(_compositor, fileName) < 0)
                return false;

            Background = fileName;
            return true;
        }

        #endregion

        #region Callbacks

        /// <summary>
        /// An exception must not leave a callback into the native thread.
        /// </summary>
        private static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Compositor callback failed.");
            }
        }

        /// <summary>
        /// A frame written into a buffer from before the last Resize is dropped.
        /// </summary>
        private void OnCompositedFrame(IntPtr buffer, int output0Offset, int output1Offset, int pixelFormat, int width, int height, int doDMA)
        {
            var output = _output;
            if (output != null && output.Buffer == buffer)
                Guard(() => CompositedImageFrameAvailable?.Invoke(this, output.Memory, output0Offset, output1Offset, (UbiPixelFormat)pixelFormat, width, height, doDMA));
        }

        private void OnSourceResolution(int sourceIndex, uint width, uint height)
        {
            var input = FindInput(sourceIndex);
            if (input != null)
                Guard(() => input.InputResolution = new System.Drawing.Size((int)width, (int)height));
        }

        /// <summary>
        /// The report: play position, cached start and cached end (doubles, in seconds), then
        /// initialized, playing, buffering, buffer nearly full and play complete (ints).
        /// </summary>
        private void OnVideoPlayReport(int channel, IntPtr reportData)
        {
            var input = FindInput(channel) as IH264Input;
            if (input == null)
                return;

            Guard(() =>
            {
                input.setVideoPlayPosition(ReadDouble(reportData, 0), ReadDouble(reportData, 8), ReadDouble(reportData, 16));
                input.updateVideoStatus(Marshal.ReadInt32(reportData, 24) != 0, Marshal.ReadInt32(reportData, 28) != 0, Marshal.ReadInt32(reportData, 32) != 0,
                                        Marshal.ReadInt32(reportData, 36) != 0, Marshal.ReadInt32(reportData, 40) != 0);
            });
        }

        private static double ReadDouble(IntPtr data, int offset)
        {
            return BitConverter.Int64BitsToDouble(Marshal.ReadInt64(data, offset));
        }

        private void OnThumbnail(int sourceIndex, IntPtr jpeg, int length)
        {
            var input = FindInput(sourceIndex);
            if (input == null || length <= 0)
                return;

            var jpgImageData = new byte[length];
            Marshal.Copy(jpeg, jpgImageData, 0, length);
            Guard(() => InputImageThumbnailAvailable?.Invoke(this, input.ID, jpgImageData));
        }

        #endregion
    }
}
