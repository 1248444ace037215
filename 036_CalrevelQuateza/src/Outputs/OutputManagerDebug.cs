/*
 * Debug output manager that uses resolutions and an output count given to the constructor instead
 * of querying hardware. Initialize sets output A's size from the constructor values and leaves
 * NumberOfOutputs at zero. StartNormalResolution then applies either the parsed
 * NormalResolutionString or those constructor fallbacks. It raises OutputConfigurationChanged only
 * when the width, height or output count actually changes. The physical sizes, refresh rate and
 * bit depth are fixed constants, and the meeting resolution is never applied.
 */
using System;
using System.Collections.Generic;
using FENVAVEL.Logging;


namespace Calrevel.Quateza.Outputs
{
    class OutputManagerDebug : IOutputManager
    {
        /// <summary>
        /// Fallback values, used by Initialize and whenever NormalResolutionString does not parse
        /// to a usable resolution.
        /// </summary>
        private readonly int _resolutionX;
        private readonly int _resolutionY;
        private readonly int _outputCount;

        public OutputManagerDebug( int resolutionX, int resolutionY, int outputCount)
        {
            _resolutionX = resolutionX;
            _resolutionY = resolutionY;
            _outputCount = outputCount;

        }
        /// <summary>
        /// Should do nothing.
        /// </summary>
        public void Dispose()
        {
        }
        public event System.EventHandler OutputConfigurationChanged;

        /// <summary>
        /// Stays zero until StartNormalResolution sets it, to either the constructor count or
        /// NumberOfOutputsDesired.
        /// </summary>
        public int NumberOfOutputs { get; private set; }
        public int NumberOfOutputsForDiagnostics { get { return NumberOfOutputs; } }

        public int OutputAResolutionWidth { get; private set; }
        public int OutputAResolutionHeight { get; private set; }
        public float OutputARefreshRate { get { return 60; } }
        public UInt64 OutputAResolutionBitsPerPixel { get { return 32; } /* Bits per pixel e.g. 32 bpp which is what we use */}
        public UInt16 OutputAPhysicalWidthMm { get { return 522; } }
        public UInt16 OutputAPhysicalHeightMm { get { return 295; } }

        public UInt16 OutputBPhysicalWidthMm { get { return 522; } }
        public UInt16 OutputBPhysicalHeightMm { get { return 295; } }

        public int MaxMeetingResolutionWidth { get; set; }

        public int MaxMeetingResolutionHeight { get; set; }

        public string NormalResolutionString { get; set; }

        public int NumberOfOutputsDesired { get; set; }

        private static readonly TraceQueue Log = new TraceQueue("Calrevel.Quateza.OutputManagerDebug");

        public object HardwareInterface { get; set; }

        /// <summary>
        /// Sets only the width and height, not the output count, and always reports success.
        /// </summary>
        public bool Initialize()
        {
            Log.Warn("Using debug resolution.");
            OutputAResolutionWidth = _resolutionX;
            OutputAResolutionHeight = _resolutionY;
            return true;
        }

        public void StartNormalResolution()
        {
            Log.Warn("Using debug resolution.");
            // A result counts as unusable when it is null, narrower or shorter than 10 pixels, or
            // has a zero frequency. For example, 1920x1080 at 0 Hz falls back to the constructor
            // values.
            var desiredResolution = MonResolution.Parse(NormalResolutionString);
            if (desiredResolution == null || desiredResolution.Width < 10 || desiredResolution.Height < 10 || desiredResolution.Frequency == 0)
            {
                Log.Info("Unable to parse resolution string {0}, going with Auto...", NormalResolutionString);
                // Returns early when the fallback is already in effect, so listeners get no event
                // for a call that changes nothing.
                if (OutputAResolutionWidth == _resolutionX && OutputAResolutionHeight == _resolutionY && NumberOfOutputs == _outputCount)
                {
                    return;
                }
                OutputAResolutionWidth = _resolutionX;
                OutputAResolutionHeight = _resolutionY;
                NumberOfOutputs = _outputCount;
                RaiseOutputConfigurationChanged();
            }
            else
            {
                Log.Info("Parsed resolution string, setting resolution {0}", desiredResolution.ToString());
                // Width and Height are unsigned 64-bit values here, so they go through
                // IsSameNumber instead of ==. The output count is compared against
                // NumberOfOutputsDesired, so changing only that setting still counts as a change.
                if (IsSameNumber(OutputAResolutionWidth, desiredResolution.Width) && IsSameNumber(OutputAResolutionHeight, desiredResolution.Height) && NumberOfOutputs == NumberOfOutputsDesired)
                {
                    return;
                }
                OutputAResolutionWidth = (int)desiredResolution.Width;
                OutputAResolutionHeight = (int)desiredResolution.Height;
                NumberOfOutputs = NumberOfOutputsDesired;
                RaiseOutputConfigurationChanged();
            }
        }
        public void StartMeetingResolution()
        {
            Log.Warn("Using debug resolution, not changing for meeting.");
        }

        /// <summary>
        /// A fixed list of modes, each at 60 Hz and 32 bpp apart from the first entry, returned in
        /// place of the modes a real display would report.
        /// </summary>
        public List<MonResolution> GetSupportedResolutions()
        {
            Log.Warn("Using debug resolution.");
            var l = new List<MonResolution>();
            l.Add(new MonResolution(1,2,3,4));
            l.Add(new MonResolution(1024, 768, 60, 32));
            l.Add(new MonResolution(1152, 864, 60, 32));
            l.Add(new MonResolution(1280, 720, 60, 32));
            l.Add(new MonResolution(1280, 768, 60, 32));
            l.Add(new MonResolution(1280, 800, 60, 32));
            l.Add(new MonResolution(1280, 960, 60, 32));
            l.Add(new MonResolution(1280, 1024, 60, 32));
            l.Add(new MonResolution(1360, 768, 60, 32));
            l.Add(new MonResolution(1366, 768, 60, 32));
            l.Add(new MonResolution(1400, 1050, 60, 32));
            l.Add(new MonResolution(1440, 900, 60, 32));
            l.Add(new MonResolution(1600, 900, 60, 32));
            l.Add(new MonResolution(1680, 1050, 60, 32));
            l.Add(new MonResolution(1920, 1080, 60, 32));
            return l;
        }

        /// <summary>
        /// Copies nothing, so it reads the event field directly. Nothing happens when there are no
        /// subscribers.
        /// </summary>
        private void RaiseOutputConfigurationChanged()
        {
            if (OutputConfigurationChanged != null)
            {
                OutputConfigurationChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Convert.ToInt32 throws for values above int.MaxValue. That case is logged and treated as
        /// not equal, so a change is applied instead of skipped. For example, 1920 compared with
        /// 1920UL gives true.
        /// </summary>
        private bool IsSameNumber(int a, ulong b)
        {
            try
            {
                var c = Convert.ToInt32(b);
                return a == c;
            }
            catch (Exception ex)
            {
                Log.Error("Failed to compare.", ex);
                return false;
            }
        }
    }
}
