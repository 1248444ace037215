using System;

namespace Calrevel.Common.Mtf
{
    /// <summary>
    /// One timing computed with the VESA Coordinated Video Timings (CVT 1.2) formulas, without
    /// margins. Changing UseReducedBlanking recomputes the timing with the other blanking method.
    /// </summary>
    public class VesaFormat
    {
        #region CVT constants

        // Character cell granularity, in pixels.
        private const int CellGranularity = 8;
        // Vertical front porch, in lines (also the reduced blanking front porch).
        private const int MinVPorch = 3;
        // Minimum vertical back porch, in lines.
        private const int MinVBackPorch = 6;
        // Minimum time of vertical sync plus back porch, in microseconds.
        private const double MinVSyncBackPorch = 550.0;
        // Horizontal sync width as a percentage of the line period.
        private const double HSyncPercentage = 8.0;
        // Blanking formula gradient and offset after scaling: M' = M * K / 256 and
        // C' = (C - J) * K / 256 + J with M = 600, C = 40, K = 128, J = 20.
        private const double MPrime = 600.0 * 128.0 / 256.0;
        private const double CPrime = (40.0 - 20.0) * 128.0 / 256.0 + 20.0;
        // Reduced blanking: minimum vertical blanking time (microseconds), fixed horizontal
        // blanking and sync (pixels).
        private const double RbMinVBlank = 460.0;
        private const int RbHBlank = 160;
        private const int RbHSync = 32;

        #endregion

        private readonly int requestedHActive;
        private readonly int requestedVActive;
        private bool useReducedBlanking;

        public VesaFormat(int hActive, int vActive, bool interlaced, float frameRate, bool useReducedBlanking)
        {
            requestedHActive = hActive;
            requestedVActive = vActive;
            Interlaced = interlaced;
            FrameRate = frameRate;
            this.useReducedBlanking = useReducedBlanking;
            Calculate();
        }

        /// <summary>
        /// Vertical refresh rate in Hz the timing was computed for (the field rate when
        /// interlaced).
        /// </summary>
        public float FrameRate { get; private set; }

        public bool Interlaced { get; private set; }

        /// <summary>
        /// Setting it recomputes every timing value.
        /// </summary>
        public bool UseReducedBlanking
        {
            get { return useReducedBlanking; }
            set
            {
                if (useReducedBlanking != value)
                {
                    useReducedBlanking = value;
                    Calculate();
                }
            }
        }

        public int HActive { get; private set; }
        public int HTotal { get; private set; }
        public int HFrontPorch { get; private set; }
        public int HSyncWidth { get; private set; }

        /// <summary>
        /// Active lines per frame.
        /// </summary>
        public int VActive { get; private set; }

        /// <summary>
        /// Total lines per frame (odd for an interlaced timing, whose fields are half a line apart).
        /// </summary>
        public int VTotal { get; private set; }

        /// <summary>
        /// Vertical front porch and sync width, in lines per field.
        /// </summary>
        public int VFrontPorch { get; private set; }
        public int VSyncWidth { get; private set; }

        /// <summary>
        /// Standard CVT timings use a negative H and positive V sync, reduced blanking the reverse.
        /// </summary>
        public OutputSyncType SyncType
        {
            get { return useReducedBlanking ? OutputSyncType.posHnegV : OutputSyncType.negHposV; }
        }

        /// <summary>
        /// Builds an output config carrying this timing. The name and ID are left for the caller.
        /// </summary>
        public CoreOutputConfigBase ToOutputConfig()
        {
            var config = new CoreOutputConfigBase();
            config.IsInterlaced = Interlaced;
            config.RefreshRate = CoreOutputConfigBase.CalculateRate(FrameRate);
            config.HActive = HActive;
            config.HTotal = HTotal;
            config.HFrontPorch = HFrontPorch;
            config.HSyncWidth = HSyncWidth;
            config.VActive = VActive;
            config.VTotal = VTotal;
            config.VFrontPorch = VFrontPorch;
            config.VSyncWidth = VSyncWidth;
            config.SyncType = SyncType;
            return config;
        }

        /// <summary>
        /// The CVT computation, step by step as the standard lists it.
        /// </summary>
        private void Calculate()
        {
            double fieldRate = FrameRate;
            // Active pixels are rounded down to the character cell.
            int hPixels = requestedHActive / CellGranularity * CellGranularity;
            // Lines per field.
            int vLines = Interlaced ? requestedVActive / 2 : requestedVActive;
            double interlace = Interlaced ? 0.5 : 0.0;

            // Vertical sync width identifies the aspect ratio: 4:3, 16:9, 16:10, 5:4, 15:9, or 10
            // lines for any other.
            int vSync;
            if (requestedVActive % 3 == 0 && requestedVActive * 4 / 3 == requestedHActive)
                vSync = 4;
            else if (requestedVActive % 9 == 0 && requestedVActive * 16 / 9 == requestedHActive)
                vSync = 5;
            else if (requestedVActive % 10 == 0 && requestedVActive * 16 / 10 == requestedHActive)
                vSync = 6;
            else if (requestedVActive % 4 == 0 && requestedVActive * 5 / 4 == requestedHActive)
                vSync = 7;
            else if (requestedVActive % 9 == 0 && requestedVActive * 15 / 9 == requestedHActive)
                vSync = 7;
            else
                vSync = 10;

            double fieldLines;
            int hBlank;
            int hSync;

            if (!useReducedBlanking)
            {
                // Estimated line period (microseconds).
                double hPeriod = (1000000.0 / fieldRate - MinVSyncBackPorch) / (vLines + MinVPorch + interlace);

                // Lines of vertical sync plus back porch, at least the sync plus the minimum back
                // porch.
                int vSyncBackPorch = (int)Math.Floor(MinVSyncBackPorch / hPeriod) + 1;
                if (vSyncBackPorch < vSync + MinVBackPorch)
                    vSyncBackPorch = vSync + MinVBackPorch;

                fieldLines = vLines + vSyncBackPorch + interlace + MinVPorch;

                // Ideal blanking duty cycle, at least 20%, as a whole number of double cells.
                double dutyCycle = CPrime - MPrime * hPeriod / 1000.0;
                if (dutyCycle < 20.0)
                    dutyCycle = 20.0;
                hBlank = (int)Math.Floor(hPixels * dutyCycle / (100.0 - dutyCycle) / (2 * CellGranularity)) * 2 * CellGranularity;

                hSync = (int)Math.Floor(HSyncPercentage / 100.0 * (hPixels + hBlank) / CellGranularity) * CellGranularity;
            }
            else
            {
                double hPeriod = (1000000.0 / fieldRate - RbMinVBlank) / vLines;

                // Lines of vertical blanking, at least front porch, sync and minimum back porch.
                int vbiLines = (int)Math.Floor(RbMinVBlank / hPeriod) + 1;
                if (vbiLines < MinVPorch + vSync + MinVBackPorch)
                    vbiLines = MinVPorch + vSync + MinVBackPorch;

                fieldLines = vLines + vbiLines + interlace;

                hBlank = RbHBlank;
                hSync = RbHSync;
            }

            // The sync ends at the middle of the horizontal blanking.
            HActive = hPixels;
            HTotal = hPixels + hBlank;
            HSyncWidth = hSync;
            HFrontPorch = hBlank / 2 - hSync;

            VActive = Interlaced ? vLines * 2 : vLines;
            VTotal = Interlaced ? (int)(fieldLines * 2) : (int)fieldLines;
            VFrontPorch = MinVPorch;
            VSyncWidth = vSync;
        }
    }
}
