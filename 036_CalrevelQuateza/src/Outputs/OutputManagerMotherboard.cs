using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Calrevel.Common;
using FENVAVEL.Logging;
using Fix.Jalvera.Quateza.Common;
using WinDevices;

namespace Calrevel.Quateza.Outputs
{
    /// <summary>
    /// Outputs and touch screens through the motherboard: the monitor manager counts the monitors
    /// and sets their modes, the HID manager finds the touch screens and associates them with the
    /// monitors, both in the configured arrangement (AscendingAddress: output A is the first
    /// monitor, left to right, then top to bottom). A resolution is set by its factory output
    /// format number, and the refresh rate is that format's. In Auto the monitors keep their mode,
    /// which is read from the screens, and return to it after a meeting. Sizes above the maximum
    /// are reported at the maximum; the physical sizes are unknown (0). Every reinitialisation
    /// period both managers are initialised again and the outputs and the touch association read
    /// again (a monitor found then takes the format set on the others); a change, also in the
    /// number of outputs, raises OutputConfigurationChanged or TouchAssociationChanged.
    /// </summary>
    public class OutputManagerMotherboard : IOutputManager, ITouchDevManager
    {
        private static readonly TraceQueue Log = new TraceQueue("Calrevel.Quateza.Outputs.OutputManagerMotherboard");

        private readonly int _maxResolutionX;
        private readonly int _maxResolutionY;
        private readonly MonitorArrangementOptions _arrangement;
        private readonly int _reinitSeconds;
        private readonly object _lock = new object();
        private readonly HidMgrWrapper _hidMgr = new HidMgrWrapper();
        private readonly MonitorMgrWrapper _monitorMgr = new MonitorMgrWrapper();
        private System.Threading.Timer _reinitTimer;
        private List<Rectangle> _monitors = new List<Rectangle>();
        private int _numberOfMonitors;
        private int _numberOfOutputs;
        private int _numberOfTouchScreens;
        private bool _isHidInitialized;
        /// <summary>
        /// The monitors as read before the meeting, while the meeting resolution is set; null
        /// outside a meeting.
        /// </summary>
        private List<Rectangle> _monitorsBeforeMeeting;
        /// <summary>
        /// The format set on the outputs; null in Auto.
        /// </summary>
        private CoreOutputConfigBase _outputFormat;

        public event EventHandler OutputConfigurationChanged;
        public event EventHandler TouchAssociationChanged;

        public OutputManagerMotherboard(int maxResolutionX, int maxResolutionY, MonitorArrangementOptions arrangement, int reinitSeconds)
        {
            _maxResolutionX = maxResolutionX;
            _maxResolutionY = maxResolutionY;
            _arrangement = arrangement;
            _reinitSeconds = reinitSeconds;
            NormalResolutionString = "Auto";
            NumberOfOutputsDesired = 2;
        }

        public int NumberOfOutputs
        {
            get { lock (_lock) return _numberOfOutputs; }
        }

        public int NumberOfOutputsForDiagnostics
        {
            get { lock (_lock) return _numberOfMonitors; }
        }

        public int OutputAResolutionWidth
        {
            get { lock (_lock) return _numberOfMonitors == 0 ? 0 : Math.Min(_outputFormat != null ? _outputFormat.HActive : _monitors.Select(m => m.Width).FirstOrDefault(), _maxResolutionX); }
        }

        public int OutputAResolutionHeight
        {
            get { lock (_lock) return _numberOfMonitors == 0 ? 0 : Math.Min(_outputFormat != null ? _outputFormat.VActive : _monitors.Select(m => m.Height).FirstOrDefault(), _maxResolutionY); }
        }

        public float OutputARefreshRate
        {
            get { lock (_lock) return _outputFormat != null ? _outputFormat.RefreshRate.ToFloat() : 60; }
        }

        public ulong OutputAResolutionBitsPerPixel
        {
            get
            {
                var primary = Screen.PrimaryScreen;
                return primary == null ? 0UL : (ulong)primary.BitsPerPixel;
            }
        }

        public ushort OutputAPhysicalWidthMm { get { return 0; } }

        public ushort OutputAPhysicalHeightMm { get { return 0; } }

        public ushort OutputBPhysicalWidthMm { get { return 0; } }

        public ushort OutputBPhysicalHeightMm { get { return 0; } }

        public int MaxMeetingResolutionWidth { get; set; }

        public int MaxMeetingResolutionHeight { get; set; }

        public string NormalResolutionString { get; set; }

        public int NumberOfOutputsDesired { get; set; }

        public object HardwareInterface { get; set; }

        public int NumberOfTouchDevices { get { return _hidMgr.GetNumberOfTouchScreens(); } }

        /// <summary>
        /// True once the HID manager has initialised, that is, a touch driver is loaded.
        /// </summary>
        public bool IsTouchReady { get { return _isHidInitialized; } }

        public FirstTouchScreenAssociatedOptions FirstTouchScreenAssociated { get; set; }

        public bool Initialize()
        {
            _isHidInitialized = _hidMgr.Initialize((int)_arrangement);
            var monitorsInitialized = _monitorMgr.Initialize((int)_arrangement);
            Log.Info("Touch screens: {0} (HID manager initialised: {1}). Monitors: {2} (monitor manager initialised: {3}).",
                NumberOfTouchDevices, _isHidInitialized, _monitorMgr.GetNumberOfMonitors(), monitorsInitialized);
            UpdateTouchAssociation();
            ReadOutputs(false);
            if (_reinitSeconds > 0)
                _reinitTimer = new System.Threading.Timer(_ => Reinitialize(), null, _reinitSeconds * 1000, _reinitSeconds * 1000);
            return monitorsInitialized;
        }

        public void StartNormalResolution()
        {
            Log.Info("NormalResolutionString: {0} OutputCountDesired: {1}", NormalResolutionString, NumberOfOutputsDesired);
            var monitorsBeforeMeeting = _monitorsBeforeMeeting;
            _monitorsBeforeMeeting = null;
            var desiredResolution = MonResolution.Parse(NormalResolutionString);
            // As OutputManagerDebug reads it: no text, a width or height under 10 or no frequency
            // means Auto.
            if (desiredResolution == null || desiredResolution.Width < 10 || desiredResolution.Height < 10 || desiredResolution.Frequency == 0)
            {
                Log.Info("Unable to parse resolution string {0}, going with Auto...", NormalResolutionString);
                SetOutputFormat(null, monitorsBeforeMeeting);
                return;
            }

            var outputFormat = FindFormat(desiredResolution);
            if (outputFormat == null)
                Log.Warn("No output format is {0}, going with Auto...", desiredResolution);
            else
                Log.Info("Parsed resolution string, setting resolution {0}", outputFormat.Name);
            SetOutputFormat(outputFormat, monitorsBeforeMeeting);
        }

        /// <summary>
        /// Fully screen 16x9: 720p60 at a maximum width of 1280, else 1080p60. The outputs keep it
        /// until StartNormalResolution, and the reinitialisation leaves them alone meanwhile.
        /// </summary>
        public void StartMeetingResolution()
        {
            _monitorsBeforeMeeting = _monitorsBeforeMeeting ?? _monitors;
            var outFormat = MaxMeetingResolutionWidth == 1280 ? FactoryOutputFormat.WideScreenHDTV720P60 : FactoryOutputFormat.WideScreenHDTV1080P60;
            SetOutputFormat(new OutputConfigFactorySortedList()[outFormat], null);
        }

        public List<MonResolution> GetSupportedResolutions()
        {
            lock (_lock)
            {
                return _monitors
                    .Select(m => new MonResolution((ulong)Math.Min(m.Width, _maxResolutionX), (ulong)Math.Min(m.Height, _maxResolutionY), (ulong)Math.Round(OutputARefreshRate), OutputAResolutionBitsPerPixel))
                    .ToList();
            }
        }

        /// <summary>
        /// Resets the touch screens and initialises them again, which associates them with the
        /// monitors in the arrangement; completes with whether a touch screen was associated.
        /// </summary>
        public Task<bool> AssociateToMonitorsAsync()
        {
            return Task.Run(() =>
            {
                _hidMgr.ResetTouchScreens();
                _isHidInitialized = _hidMgr.Initialize((int)_arrangement);
                if (UpdateTouchAssociation())
                    Raise(TouchAssociationChanged);
                return FirstTouchScreenAssociated != FirstTouchScreenAssociatedOptions.None;
            });
        }

        public void Dispose()
        {
            if (_reinitTimer != null)
            {
                _reinitTimer.Dispose();
                _reinitTimer = null;
            }
            _hidMgr.Dispose();
            _monitorMgr.Dispose();
        }

        private void Reinitialize()
        {
            _isHidInitialized = _hidMgr.Initialize((int)_arrangement);
            if (_monitorsBeforeMeeting == null)
            {
                var known = _monitorMgr.GetNumberOfMonitors();
                _monitorMgr.Initialize((int)_arrangement);
                // A monitor found now takes the format the others were given.
                CoreOutputConfigBase outputFormat;
                lock (_lock) outputFormat = _outputFormat;
                if (outputFormat != null && _monitorMgr.GetNumberOfMonitors() > known)
                    SetFormatOnMonitors(outputFormat, null);
                ReadOutputs(false);
            }
            if (UpdateTouchAssociation())
                Raise(TouchAssociationChanged);
        }

        /// <summary>
        /// The first touch screen goes to output A, the first monitor of the arrangement. True when
        /// the association or the number of touch screens changed.
        /// </summary>
        private bool UpdateTouchAssociation()
        {
            var touchScreens = _hidMgr.GetNumberOfTouchScreens();
            var first = _isHidInitialized && touchScreens > 0 ? FirstTouchScreenAssociatedOptions.A : FirstTouchScreenAssociatedOptions.None;
            lock (_lock)
            {
                var changed = first != FirstTouchScreenAssociated || touchScreens != _numberOfTouchScreens;
                FirstTouchScreenAssociated = first;
                _numberOfTouchScreens = touchScreens;
                return changed;
            }
        }

        /// <summary>
        /// The first progressive factory output format of the resolution's size and rate.
        /// </summary>
        private static CoreOutputConfigBase FindFormat(MonResolution resolution)
        {
            return new OutputConfigFactorySortedList().Values.FirstOrDefault(f => !f.IsInterlaced
                && (ulong)f.HActive == resolution.Width && (ulong)f.VActive == resolution.Height
                && (ulong)Math.Round(f.RefreshRate.ToFloat()) == resolution.Frequency);
        }

        private void SetOutputFormat(CoreOutputConfigBase outputFormat, List<Rectangle> monitorsBeforeMeeting)
        {
            bool changed;
            lock (_lock)
            {
                changed = (outputFormat == null ? -1 : outputFormat.ID) != (_outputFormat == null ? -1 : _outputFormat.ID);
                _outputFormat = outputFormat;
            }

            SetFormatOnMonitors(outputFormat, monitorsBeforeMeeting);
            ReadOutputs(changed);
        }

        /// <summary>
        /// Sets the format on the monitors; in Auto after a meeting, each monitor goes back to the
        /// format of its size read before the meeting, at 60 Hz as the screens give no rate.
        /// </summary>
        private void SetFormatOnMonitors(CoreOutputConfigBase outputFormat, List<Rectangle> monitorsBeforeMeeting)
        {
            var monitors = _monitorMgr.GetNumberOfMonitors();
            for (int i = 0; i < monitors; i++)
            {
                var format = outputFormat ?? (monitorsBeforeMeeting != null && i < monitorsBeforeMeeting.Count
                    ? FindFormat(new MonResolution((ulong)monitorsBeforeMeeting[i].Width, (ulong)monitorsBeforeMeeting[i].Height, 60, 0)) : null);
                if (format != null && _monitorMgr.SetResolution(i, (ushort)format.ID) < 0)
                    Log.Warn("Unable to set {0} on monitor {1}.", format.Name, i);
            }
        }

        /// <summary>
        /// Counts the monitors and reads their modes; raises OutputConfigurationChanged when they,
        /// the number of outputs or the format changed.
        /// </summary>
        private void ReadOutputs(bool changed)
        {
            var count = _monitorMgr.GetNumberOfMonitors();
            List<Rectangle> monitors = null;
            try
            {
                var bounds = Screen.AllScreens.Select(s => s.Bounds);
                monitors = (_arrangement == MonitorArrangementOptions.AscendingAddress
                    ? bounds.OrderBy(b => b.X).ThenBy(b => b.Y)
                    : bounds).Take(count).ToList();
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Unable to read the monitors.");
            }

            lock (_lock)
            {
                monitors = monitors ?? _monitors;
                var outputs = Math.Min(count, Math.Max(NumberOfOutputsDesired, 1));
                changed |= count != _numberOfMonitors || outputs != _numberOfOutputs || !monitors.SequenceEqual(_monitors);
                _numberOfMonitors = count;
                _numberOfOutputs = outputs;
                _monitors = monitors;
            }

            if (changed)
            {
                Log.Info("Monitors: {0} ({1})", count, string.Join(", ", monitors));
                Raise(OutputConfigurationChanged);
            }
        }

        private void Raise(EventHandler handler)
        {
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }
}
