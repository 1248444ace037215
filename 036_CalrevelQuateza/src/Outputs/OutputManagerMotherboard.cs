using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using FENVAVEL.Logging;

namespace Calrevel.Quateza.Outputs
{
    /// <summary>
    /// Outputs through the motherboard's graphics: the monitors Windows reports, output A being
    /// the first in the arrangement (AscendingAddress: left to right, then top to bottom). Sizes
    /// above the maximum are reported at the maximum. The monitors are read again every
    /// reinitialisation period and a change raises OutputConfigurationChanged. Display modes and
    /// touch-to-monitor association need the Windows display and touch APIs, which are not used
    /// here: the current mode stays, no touch device is reported and association fails.
    /// </summary>
    public class OutputManagerMotherboard : IOutputManager, ITouchDevManager
    {
        private static readonly TraceQueue Log = new TraceQueue("Calrevel.Quateza.Outputs.OutputManagerMotherboard");

        private readonly int _maxResolutionX;
        private readonly int _maxResolutionY;
        private readonly MonitorArrangementOptions _arrangement;
        private readonly int _reinitSeconds;
        private readonly object _lock = new object();
        private System.Threading.Timer _reinitTimer;
        private List<System.Drawing.Rectangle> _monitors = new List<System.Drawing.Rectangle>();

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
            get { lock (_lock) return Math.Min(_monitors.Count, Math.Max(NumberOfOutputsDesired, 1)); }
        }

        public int NumberOfOutputsForDiagnostics
        {
            get { lock (_lock) return _monitors.Count; }
        }

        public int OutputAResolutionWidth
        {
            get { lock (_lock) return _monitors.Count == 0 ? 0 : Math.Min(_monitors[0].Width, _maxResolutionX); }
        }

        public int OutputAResolutionHeight
        {
            get { lock (_lock) return _monitors.Count == 0 ? 0 : Math.Min(_monitors[0].Height, _maxResolutionY); }
        }

        public float OutputARefreshRate { get { return 60; } }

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

        public int NumberOfTouchDevices { get { return 0; } }

        public bool IsTouchReady { get { return false; } }

        public FirstTouchScreenAssociatedOptions FirstTouchScreenAssociated { get; set; }

        public bool Initialize()
        {
            ReadMonitors();
            if (_reinitSeconds > 0)
                _reinitTimer = new System.Threading.Timer(_ => ReadMonitors(), null, _reinitSeconds * 1000, _reinitSeconds * 1000);
            return true;
        }

        public void StartNormalResolution()
        {
            Log.Info("Keeping the current display mode (requested {0} on {1} outputs).", NormalResolutionString, NumberOfOutputsDesired);
            ReadMonitors();
        }

        public void StartMeetingResolution()
        {
            Log.Info("Keeping the current display mode for the meeting (limit {0}x{1}).", MaxMeetingResolutionWidth, MaxMeetingResolutionHeight);
        }

        public List<MonResolution> GetSupportedResolutions()
        {
            lock (_lock)
            {
                return _monitors
                    .Select(m => new MonResolution((ulong)Math.Min(m.Width, _maxResolutionX), (ulong)Math.Min(m.Height, _maxResolutionY), 60, OutputAResolutionBitsPerPixel))
                    .ToList();
            }
        }

        public Task<bool> AssociateToMonitorsAsync()
        {
            Log.Warn("No touch devices to associate with the monitors.");
            return Task.FromResult(false);
        }

        public void Dispose()
        {
            if (_reinitTimer != null)
            {
                _reinitTimer.Dispose();
                _reinitTimer = null;
            }
        }

        private void ReadMonitors()
        {
            List<System.Drawing.Rectangle> monitors;
            try
            {
                var bounds = Screen.AllScreens.Select(s => s.Bounds);
                monitors = (_arrangement == MonitorArrangementOptions.AscendingAddress
                    ? bounds.OrderBy(b => b.X).ThenBy(b => b.Y)
                    : bounds).ToList();
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Unable to read the monitors.");
                return;
            }

            bool changed;
            lock (_lock)
            {
                changed = !monitors.SequenceEqual(_monitors);
                _monitors = monitors;
            }

            if (changed)
            {
                Log.Info("Monitors: {0}", string.Join(", ", monitors));
                var handler = OutputConfigurationChanged;
                if (handler != null)
                    handler(this, EventArgs.Empty);
            }
        }
    }
}
