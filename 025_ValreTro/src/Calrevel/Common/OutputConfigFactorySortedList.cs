/*
 * Holds a built-in table of output timing configurations keyed by FactoryOutputFormat.
 * ResetToFactory fills it when the list is constructed, and each entry is built through AddFactory
 * and flagged as a factory entry. The indexer returns null rather than throwing for an absent
 * format, and the lookup helpers rely on that. Static CanFrameLock overloads reduce a format, rate
 * or config to a refresh-rate string and test its rate token against the current input field rate.
 * GetInterlacedFieldRate doubles the common rates. GetUbiSupportedFormats filters the table and
 * defers regenerating each remaining entry's timing until its Lazy value is read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;

using Fix.Jalvera.Quateza.Common;
using Calrevel.Common.Mtf;

namespace Calrevel.Common {
    /// <summary>
    /// Keys are kept sorted by the FactoryOutputFormat enum value, as SortedList does. Enumeration
    /// order therefore follows the enum, not the order of the AddFactory calls.
    /// </summary>
    public class OutputConfigFactorySortedList : SortedList<FactoryOutputFormat, CoreOutputConfigBase> {

        #region Constructors

        /// <summary>
        /// Calls the virtual ResetToFactory, so a subclass override runs here, before the subclass
        /// constructor body has assigned any of its own fields.
        /// </summary>
        public OutputConfigFactorySortedList() {
            ResetToFactory();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Hides the base indexer with a get-only one that yields null for an absent key instead of
        /// throwing KeyNotFoundException. The hiding applies only through this type. Code holding
        /// the list as a plain SortedList, such as the result of GetSpyderSupportedFormats, still
        /// gets the throwing base indexer and its setter.
        /// </summary>
        public new CoreOutputConfigBase this[FactoryOutputFormat ID] {
            get {
                if (!this.ContainsKey(ID))
                    return null;
                else
                    return base[ID];
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Builds one factory entry from raw timing values and adds it under factoryID. The
        /// horizontal values are ints, while vertical front porch, sync width and the pre and post
        /// equalisation counts are floats, which lets the 575p entry pass 2.5. Every entry made
        /// here is flagged IsFactory.
        /// </summary>
        CoreOutputConfigBase AddFactory(
            FactoryOutputFormat factoryID,
            string name,
            VerticalRefreshRate vRefresh,
            bool isInterlaced,
            int vTotal,
            int vActive,
            float vFP,
            float vSync,
            int hTotal,
            int hActive,
            int hFP,
            int hSync,
            int postSerrEnd,
            OutputSyncType syncType,
            OutputEq eq,
            float preEq,
            float postEq,
            OutputSerrations serr) {

            var sig = new CoreOutputConfigBase();
            // The ID mirrors the key as an int, so it equals the enum value used for lookup.
            sig.ID = (int)factoryID;
            sig.Name = name;
            sig.IsFactory = true;

            sig.IsInterlaced = isInterlaced;
            sig.RefreshRate = vRefresh;
            sig.VTotal = vTotal;
            sig.VActive = vActive;
            sig.VFrontPorch = vFP;
            sig.VSyncWidth = vSync;

            sig.HTotal = hTotal;
            sig.HActive = hActive;
            sig.HFrontPorch = hFP;
            sig.HSyncWidth = hSync;

            // Stored as given whatever serr is; the 1366x768 entries pass 17 * 8 = 136 here with
            // serrations OFF.
            sig.PostSerrationEnd = postSerrEnd;
            sig.SyncType = syncType;
            sig.Eq = eq;
            sig.PreEqPulses = preEq;
            sig.PostEqPulses = postEq;
            sig.Serrations = serr;

            // SortedList.Add throws ArgumentException on a key already present, so each format may
            // appear only once between Clear calls.
            Add(factoryID, sig);
            // Reads back through the null-returning indexer, which yields the instance just added.
            return this[factoryID];
        }

        protected virtual void ResetToFactory() {
            // Clearing first lets a repeated call replace the table; otherwise the first re-added
            // key would make Add throw.
            Clear();

            #region Spyder 3 (VGA - 1080p @ 59.94Hz)

            // VGA 59.94 
            AddFactory(FactoryOutputFormat.FOF_VGA_59, "VGA @59.94Hz", VerticalRefreshRate.FR_59_94, false, 525, 480, 3, 3, 800, 640, 1 * 16, 4 * 16, 0, OutputSyncType.negHV, OutputEq.OFF, 0f, 0f, OutputSerrations.OFF);

            // SVGA 59.94
            AddFactory(FactoryOutputFormat.FOF_SVGA_59, "SVGA @59.94Hz", VerticalRefreshRate.FR_59_94, false, 630, 600, 3, 3, 1024, 800, 2 * 16, 5 * 16, 0, OutputSyncType.posHV, OutputEq.OFF, 0f, 0f, OutputSerrations.OFF);

            // XGA 59.94 
            AddFactory(FactoryOutputFormat.FOF_XGA_59, "XGA @59.94Hz", VerticalRefreshRate.FR_59_94, false, 819, 768, 3, 3, 1344, 1024, 3 * 16, 13 * 8, 0, OutputSyncType.negHV, OutputEq.OFF, 0, 0, OutputSerrations.OFF);

            // SXGA 59.94 
            AddFactory(FactoryOutputFormat.FOF_SXGA_59, "SXGA @59.94hz", VerticalRefreshRate.FR_59_94, false, 1050, 1024, 3, 3, 1688, 1280, 5 * 16, 17 * 8, 0, OutputSyncType.posHV, OutputEq.OFF, 0f, 0f, OutputSerrations.OFF);

            // UXGA 59.94 
            AddFactory(FactoryOutputFormat.FOF_UXGA_59, "UXGA @59.94Hz", VerticalRefreshRate.FR_59_94, false, 1287, 1200, 3, 3, 2130, 1600, 7 * 16, 21 * 8, 0, OutputSyncType.posHV, OutputEq.OFF, 0f, 0f, OutputSerrations.OFF);

            // QXGA 59.94 
            AddFactory(FactoryOutputFormat.FOF_QXGA_59, "QXGA @59.94Hz", VerticalRefreshRate.FR_59_94, false, 1575, 1536, 3, 3, 2380, 2048, 19 * 8, 14 * 16, 0, OutputSyncType.posHV, OutputEq.OFF, 0f, 0f, OutputSerrations.OFF);

            // 848x480 59.94 
            AddFactory(FactoryOutputFormat.FOF_848x480_59, "848x480 @59.94Hz", VerticalRefreshRate.FR_59_94, false, 525, 480, 3, 5, 1056, 848, 3 * 8, 10 * 8, 0, OutputSyncType.posHV, OutputEq.OFF, 0f, 0f, OutputSerrations.OFF);

            // 856x484 59.94 
            AddFactory(FactoryOutputFormat.FOF_856x484_59, "856x484 @59.94Hz", VerticalRefreshRate.FR_59_94, false, 525, 484, 3, 5, 1064, 856, 3 * 8, 10 * 8, 0, OutputSyncType.posHV, OutputEq.OFF, 0f, 0f, OutputSerrations.OFF);

            // 960x540 59.94 
            AddFactory(FactoryOutputFormat.FOF_960x540_59, "960x540 @59.94Hz", VerticalRefreshRate.FR_59_94, false, 550, 540, 3, 5, 1216, 960, 4 * 8, 12 * 8, 0, OutputSyncType.posHV, OutputEq.OFF, 0f, 0f, OutputSerrations.OFF);

            // 1024x576 59.94 
            AddFactory(FactoryOutputFormat.FOF_1024x576_59, "1024x576 @59.94Hz", VerticalRefreshRate.FR_59_94, false, 630, 576, 3, 5, 1296, 1024, 5 * 8, 12 * 8, 0, OutputSyncType.posHV, OutputEq.OFF, 0f, 0f, OutputSerrations.OFF);

            // 1280x800 59.94 
            AddFactory(FactoryOutputFormat.FOF_1280x800_59, "1280x800 @59.94Hz", VerticalRefreshRate.FR_59_94, false, 825, 800, 3, 6, 1680, 1280, 9 * 8, 16 * 8, 0, OutputSyncType.posHV, OutputEq.OFF, 0f, 0f, OutputSerrations.OFF);

            // 1366x768 59.94 
            AddFactory(FactoryOutputFormat.FOF_1366x768_59, "1366x768 @59.94Hz", VerticalRefreshRate.FR_59_94, false, 819, 768, 3, 5, 1776, 1366, 9 * 8, 17 * 8, 17 * 8, OutputSyncType.negHposV, OutputEq.OFF, 0f, 0f, OutputSerrations.OFF);

            // 1600x1024 59.94 
            AddFactory(FactoryOutputFormat.FOF_1600x1024_59, "1600x1024 @59.94Hz", VerticalRefreshRate.FR_59_94, false, 1050, 1024, 3, 6, 2128, 1600, 12 * 8, 21 * 8, 0, OutputSyncType.posHV, OutputEq.OFF, 0f, 0f, OutputSerrations.OFF);

            // 1400x1050 59.94 
            AddFactory(FactoryOutputFormat.FOF_1400x1050_59, "1400x1050 @59.94Hz", VerticalRefreshRate.FR_59_94, false, 1125, 1050, 3, 4, 1864, 1400, 11 * 8, 18 * 8, 0, OutputSyncType.posHV, OutputEq.OFF, 0f, 0f, OutputSerrations.OFF);

            // 1680x1050 59.94 
            AddFactory(FactoryOutputFormat.FOF_1680x1050_59, "1680x1050 @59.94Hz", VerticalRefreshRate.FR_59_94, false, 1125, 1050, 3, 6, 2240, 1680, 13 * 8, 22 * 8, 0, OutputSyncType.posHV, OutputEq.OFF, 0f, 0f, OutputSerrations.OFF);

            // 1920x1200 59.94 
            AddFactory(FactoryOutputFormat.FOF_1920x1200_59, "1920x1200 @59.94Hz", VerticalRefreshRate.FR_59_94, false, 1287, 1200, 3, 6, 2592, 1920, 17 * 8, 25 * 8, 0, OutputSyncType.posHV, OutputEq.OFF, 0f, 0f, OutputSerrations.OFF);

            // 1920x1200 RB @59.94 
            AddFactory(FactoryOutputFormat.FOF_1920x1200_RB_59, "1920x1200RB @59.94Hz", VerticalRefreshRate.FR_59_94, false, 1287, 1200, 3, 3, 2120, 1920, 8 * 8, 4 * 8, 0, OutputSyncType.posHV, OutputEq.OFF, 0f, 0f, OutputSerrations.OFF);

            // 2048x1080 @59.94 
            AddFactory(FactoryOutputFormat.FOF_2048x1080_59, "2048x1080 @59.94Hz", VerticalRefreshRate.FR_59_94, false, 1125, 1080, 2, 5, 2200, 2048, 44, 44, 0, OutputSyncType.posHV, OutputEq.OFF, 0f, 0f, OutputSerrations.OFF);

            // 2048x1200 @ 59.94 
            AddFactory(FactoryOutputFormat.FOF_2048x1200_59, "2048x1200 @59.94Hz", VerticalRefreshRate.FR_59_94, false, 1245, 1200, 3, 10, 2752, 2048, 17 * 8, 27 * 8, 0, OutputSyncType.negHposV, OutputEq.OFF, 0f, 0f, OutputSerrations.OFF);

            // 2048x1200 @ RB59.94 
            AddFactory(FactoryOutputFormat.FOF_2048x1200_RB_59, "2048x1200RB @59.94Hz", VerticalRefreshRate.FR_59_94, false, 1235, 1200, 3, 10, 2200, 2048, 6 * 8, 4 * 8, 0, OutputSyncType.posHnegV, OutputEq.OFF, 0f, 0f, OutputSerrations.OFF);

            //2560x1600 @ 59.94 
            AddFactory(FactoryOutputFormat.FOF_2560x1600_59, "2560x1600 @59.94Hz", VerticalRefreshRate.FR_59_94, false, 1646, 1600, 3, 6, 2720, 2560, 6 * 8, 4 * 8, 0, OutputSyncType.posHnegV, OutputEq.OFF, 0f, 0f, OutputSerrations.OFF);


            #region From TokyoRom.cfg
            // 480p @59.94 
            AddFactory(FactoryOutputFormat.FOF_480p_60_HD, "480p @59.94Hz", VerticalRefreshRate.FR_59_94, false, 525, 486, 3, 3, 858, 720, 16, 58, 0, OutputSyncType.negHV, OutputEq.FullLine, 3, 3, OutputSerrations.FullLine);

            // 720p @59.94 
            AddFactory(FactoryOutputFormat.FOF_720p_60_HD, "720p @59.94Hz", VerticalRefreshRate.FR_59_94, false, 750, 720, 3, 5, 1650, 1280, 70, 40, 0, OutputSyncType.posHV, OutputEq.OFF, 0f, 0f, OutputSerrations.FullLine);

            // 1080p @59.94 
            AddFactory(FactoryOutputFormat.FOF_1080_60_HD, "1080p @59.94Hz", VerticalRefreshRate.FR_59_94, false, 1125, 1080, 4, 5, 2200, 1920, 44, 44, 176, OutputSyncType.posHV, OutputEq.OFF, 0f, 0f, OutputSerrations.FullLine);

            // MicroTile 1x3 (720x1620) @ 59.94 
            AddFactory(FactoryOutputFormat.FOF_MicroTile_1x3_1620p_60, "MicroTile 1x3 (720x1620) @ 59.94Hz", VerticalRefreshRate.FR_59_94, false, 1646, 1620, 3, 10, 880, 720, 48, 32, 0, OutputSyncType.posHnegV, OutputEq.OFF, 0f, 0f, OutputSerrations.OFF);

            // MicroTile 2x3 (1440x1620) @ 59.94 
            AddFactory(FactoryOutputFormat.FOF_MicroTile_2x3_60, "MicroTile 2x3 (1440x1620) @ 59.94Hz", VerticalRefreshRate.FR_59_94, false, 1646, 1620, 3, 10, 1600, 1440, 48, 32, 0, OutputSyncType.posHnegV, OutputEq.OFF, 0f, 0f, OutputSerrations.OFF);

            // MicroTile 3x2 (2160x1080) @ 59.94 
            AddFactory(FactoryOutputFormat.FOF_MicroTile_3x2_60, "MicroTile 3x2 (2160x1080) @ 59.94Hz", VerticalRefreshRate.FR_59_94, false, 1111, 1080, 3, 10, 2320, 2160, 48, 32, 0, OutputSyncType.posHnegV, OutputEq.OFF, 0f, 0f, OutputSerrations.OFF);

            // 1080p @29 
            AddFactory(FactoryOutputFormat.FOF_1080_29_HD, "1080p @29Hz", VerticalRefreshRate.FR_29_97, false, 1125, 1080, 4, 5, 2200, 1920, 44, 44, 176, OutputSyncType.TriLevel, OutputEq.OFF, 0f, 0f, OutputSerrations.FullLine);

            #endregion

            #endregion

            #region Spyder 4 (VGA - 1080p @ 50Hz)

            // VGA 50.00 
            AddFactory(FactoryOutputFormat.FOF_VGA_50, "VGA @50Hz", VerticalRefreshRate.FR_50, false, 540, 480, 3, 3, 800, 640, 16, 64, 0, OutputSyncType.negHV, OutputEq.OFF, 0f, 0f, OutputSerrations.OFF);

            // SVGA 50.00 
            AddFactory(FactoryOutputFormat.FOF_SVGA_50, "SVGA @50Hz", VerticalRefreshRate.FR_50, false, 625, 600, 3, 3, 1056, 800, 24, 72, 0, OutputSyncType.posHV, OutputEq.OFF, 0f, 0f, OutputSerrations.OFF);

            // XGA 50.00 
            AddFactory(FactoryOutputFormat.FOF_XGA_50, "XGA @50Hz", VerticalRefreshRate.FR_50, false, 800, 768, 3, 3, 1344, 1024, 40, 104, 0, OutputSyncType.negHV, OutputEq.OFF, 0f, 0f, OutputSerrations.OFF);

            // SXGA 50.00 
            AddFactory(FactoryOutputFormat.FOF_SXGA_50, "SXGA @50Hz", VerticalRefreshRate.FR_50, false, 1080, 1024, 3, 3, 1688, 1280, 9 * 8, 16 * 8, 0, OutputSyncType.posHV, OutputEq.OFF, 0f, 0f, OutputSerrations.OFF);

            // UXGA 50.00 
            AddFactory(FactoryOutputFormat.FOF_UXGA_50, "UXGA @50Hz", VerticalRefreshRate.FR_50, false, 1250, 1200, 3, 3, 2130, 1600, 12 * 8, 21 * 8, 0, OutputSyncType.posHV, OutputEq.OFF, 0f, 0f, OutputSerrations.OFF);

            // QXGA 50.00 
            AddFactory(FactoryOutputFormat.FOF_QXGA_50, "QXGA @50Hz", VerticalRefreshRate.FR_50, false, 1800, 1536, 3, 3, 2600, 2048, 18 * 8, 27 * 8, 0, OutputSyncType.posHV, OutputEq.OFF, 0f, 0f, OutputSerrations.OFF);

            // 848x480 50.00 
            AddFactory(FactoryOutputFormat.FOF_848x480_50, "848x480 @50Hz", VerticalRefreshRate.FR_50, false, 540, 480, 3, 5, 1056, 848, 24, 80, 0, OutputSyncType.posHV, OutputEq.OFF, 0f, 0f, OutputSerrations.OFF);

            // 856x484 50.00 
            AddFactory(FactoryOutputFormat.FOF_856x484_50, "856x484 @50Hz", VerticalRefreshRate.FR_50, false, 540, 484, 3, 5, 1064, 856, 24, 80, 0, OutputSyncType.posHV, OutputEq.OFF, 0f, 0f, OutputSerrations.OFF);

            // 960x540 50.00 
            AddFactory(FactoryOutputFormat.FOF_960x540_50, "960x540 @50Hz", VerticalRefreshRate.FR_50, false, 600, 540, 3, 5, 1216, 960, 24, 96, 0, OutputSyncType.posHV, OutputEq.OFF, 0f, 0f, OutputSerrations.OFF);

            // 1024x576 50.00 
            AddFactory(FactoryOutputFormat.FOF_1024x576_50, "1024x576 @50Hz", VerticalRefreshRate.FR_50, false, 625, 576, 3, 5, 1296, 1024, 32, 96, 0, OutputSyncType.posHV, OutputEq.OFF, 0f, 0f, OutputSerrations.OFF);

            // 1366x768 50.00 
            AddFactory(FactoryOutputFormat.FOF_1366x768_50, "1366x768 @50Hz", VerticalRefreshRate.FR_50, false, 800, 768, 3, 5, 1776, 1366, 72, 136, 136, OutputSyncType.negHposV, OutputEq.OFF, 0f, 0f, OutputSerrations.OFF);

            // 1280x800  50.00 
            AddFactory(FactoryOutputFormat.FOF_1280x800_50, "1280x800 @50Hz", VerticalRefreshRate.FR_50, false, 900, 800, 3, 6, 1680, 1280, 56, 128, 0, OutputSyncType.posHV, OutputEq.OFF, 0f, 0f, OutputSerrations.OFF);

            // 1600x1024  50.00 
            AddFactory(FactoryOutputFormat.FOF_1600x1024_50, "1600x1024 @50Hz", VerticalRefreshRate.FR_50, false, 1080, 1024, 3, 6, 2128, 1600, 88, 168, 0, OutputSyncType.posHV, OutputEq.OFF, 0f, 0f, OutputSerrations.OFF);

            // 1400x1050  50.00 
            AddFactory(FactoryOutputFormat.FOF_1400x1050_50, "1400x1050 @50Hz", VerticalRefreshRate.FR_50, false, 1125, 1050, 3, 4, 1864, 1400, 80, 144, 0, OutputSyncType.posHV, OutputEq.OFF, 0f, 0f, OutputSerrations.OFF);

            // 1680x1050  50.00 
            AddFactory(FactoryOutputFormat.FOF_1680x1050_50, "1680x1050 @50Hz", VerticalRefreshRate.FR_50, false, 1125, 1050, 3, 6, 2240, 1680, 80, 176, 0, OutputSyncType.posHV, OutputEq.OFF, 0f, 0f, OutputSerrations.OFF);

            // 1920x1200  50.00 
            AddFactory(FactoryOutputFormat.FOF_1920x1200_50, "1920x1200 @50Hz", VerticalRefreshRate.FR_50, false, 1250, 1200, 3, 6, 2592, 1920, 120, 200, 0, OutputSyncType.posHV, OutputEq.OFF, 0f, 0f, OutputSerrations.OFF);

            // 1856x1392  50.00 
            AddFactory(FactoryOutputFormat.FOF_1856x1392_50, "1856x1392 @50Hz", VerticalRefreshRate.FR_50, false, 1440, 1392, 3, 4, 2512, 1856, 128, 192, 0, OutputSyncType.posHV, OutputEq.OFF, 0f, 0f, OutputSerrations.OFF);

            // 1920x1440  50.00 
            AddFactory(FactoryOutputFormat.FOF_1920x1440_50, "1920x1440 @50Hz", VerticalRefreshRate.FR_50, false, 1500, 1440, 3, 4, 2608, 1920, 136, 200, 0, OutputSyncType.posHV, OutputEq.OFF, 0f, 0f, OutputSerrations.OFF);

            // 2048x1080 @50 
            AddFactory(FactoryOutputFormat.FOF_2048x1080_50, "2048x1080 @50Hz", VerticalRefreshRate.FR_50, false, 1125, 1080, 2, 5, 2200, 2048, 44, 44, 0, OutputSyncType.posHV, OutputEq.OFF, 0f, 0f, OutputSerrations.OFF);

            // 2560x1600 @50 
            AddFactory(FactoryOutputFormat.FOF_2560x1600_50, "2560x1600 @50Hz", VerticalRefreshRate.FR_50, false, 1638, 1600, 3, 6, 2720, 2560, 6 * 8, 4 * 8, 0, OutputSyncType.posHnegV, OutputEq.OFF, 0f, 0f, OutputSerrations.OFF);

            #region From TokyoRom.cfg
            // 575p @ 50Hz 
            AddFactory(FactoryOutputFormat.FOF_575p_50_HD, "575p @50Hz", VerticalRefreshRate.FR_50, false, 625, 576, 2.5f, 2.5f, 864, 720, 12, 58, 0, OutputSyncType.negHV, OutputEq.FullLine, 2.5f, 2.5f, OutputSerrations.FullLine);

            // 720p @ 50Hz 
            AddFactory(FactoryOutputFormat.FOF_720p_50_HD, "720p @50Hz", VerticalRefreshRate.FR_50, false, 750, 720, 3, 5, 1980, 1280, 400, 40, 0, OutputSyncType.posHV, OutputEq.OFF, 0f, 0f, OutputSerrations.FullLine);

            // 1080p @ 50Hz 
            AddFactory(FactoryOutputFormat.FOF_1080_50_HD, "1080p @50Hz", VerticalRefreshRate.FR_50, false, 1125, 1080, 4, 5, 2640, 1920, 484, 44, 176, OutputSyncType.posHV, OutputEq.OFF, 0f, 0f, OutputSerrations.FullLine);

            // MicroTile 1x3 (720x1620) @ 50 
            AddFactory(FactoryOutputFormat.FOF_MicroTile_1x3_1620p_50, "MicroTile 1x3 (720x1620) @ 50Hz", VerticalRefreshRate.FR_50, false, 1638, 1620, 3, 10, 880, 720, 48, 32, 0, OutputSyncType.posHnegV, OutputEq.OFF, 0f, 0f, OutputSerrations.OFF);

            // MicroTile 2x3 (1440x1620) @ 50 
            AddFactory(FactoryOutputFormat.FOF_MicroTile_2x3_50, "MicroTile 2x3 (1440x1620) @ 50Hz", VerticalRefreshRate.FR_50, false, 1638, 1620, 3, 10, 1600, 1440, 48, 32, 0, OutputSyncType.posHnegV, OutputEq.OFF, 0f, 0f, OutputSerrations.OFF);

            // MicroTile 3x2 (2160x1080) @ 50 
            AddFactory(FactoryOutputFormat.FOF_MicroTile_3x2_50, "MicroTile 3x2 (2160x1080) @ 50Hz", VerticalRefreshRate.FR_50, false, 1106, 1080, 3, 10, 2320, 2160, 48, 32, 0, OutputSyncType.posHnegV, OutputEq.OFF, 0f, 0f, OutputSerrations.OFF);

            // 1080p @ 25 
            AddFactory(FactoryOutputFormat.FOF_1080_25_HD, "1080p @25Hz", VerticalRefreshRate.FR_25, false, 1125, 1080, 4, 5, 2640, 1920, 484, 44, 176, OutputSyncType.posHV, OutputEq.OFF, 0f, 0f, OutputSerrations.FullLine);

            // 1080p @ 24 
            AddFactory(FactoryOutputFormat.FOF_1080_24_HD, "1080p @24Hz", VerticalRefreshRate.FR_24, false, 1125, 1080, 4, 5, 2750, 1920, 594, 44, 176, OutputSyncType.posHV, OutputEq.OFF, 0f, 0f, OutputSerrations.FullLine);

            // 2048x1080 @ 24 
            AddFactory(FactoryOutputFormat.FOF_2048x1080_HD, "2048x1080 @24Hz", VerticalRefreshRate.FR_24, false, 1125, 1080, 4, 5, 2750, 2048, 466, 44, 176, OutputSyncType.posHV, OutputEq.OFF, 0f, 0f, OutputSerrations.FullLine);

            // 1080p @ 23.97 
            AddFactory(FactoryOutputFormat.FOF_1080_2396_HD, "1080p @23.98Hz", VerticalRefreshRate.FR_23_98, false, 1125, 1080, 4, 5, 2750, 1920, 594, 44, 176, OutputSyncType.posHV, OutputEq.OFF, 0f, 0f, OutputSerrations.FullLine);

            // 2048x1080 @ 23.97 
            AddFactory(FactoryOutputFormat.FOF_2048x1080_2396_HD, "2048x1080 @23.98Hz", VerticalRefreshRate.FR_23_98, false, 1125, 1080, 4, 5, 2750, 2048, 466, 44, 176, OutputSyncType.posHV, OutputEq.OFF, 0f, 0f, OutputSerrations.FullLine);
            #endregion

            #endregion

            #region From TokyoRom.cfg - Undefined


            // 1920x2160 @ 60 
            AddFactory(FactoryOutputFormat.FOF_1920x2160_60, "1920x2160 @59.94Hz", VerticalRefreshRate.FR_59_94, false, 2200, 2160, 3, 10, 2190, 1920, 140, 208, 0, OutputSyncType.posHV, OutputEq.OFF, 0f, 0f, OutputSerrations.OFF);

            #endregion
        }

        #endregion

        #region Static Methods

        /// <summary>
        /// This function checks to see if a VESA format can be frame locked or not
        /// Takes in current field rate to determine and shows all frame lockable formats
        /// FR_29_97 shows all 59.94, 29.97, and 23.98 formats
        /// FR_23_98 shows all 59.94, 29.97, and 23.98 formats
        /// FR_30 shows 30 and 60
        /// FR_50 shows 25 and 50
        /// FR_48 shows 24 and 48
        /// PAL shows 25 and 50
        /// </summary>
        /// <param name="format"></param>
        /// <param name="viRate"></param>
        /// <returns>Whether or not this format can be frame locked, given the current field rate</returns>
        public static bool CanFrameLock(FactoryOutputFormat format, FieldRate viRate) {
            // Uses the format's factory refresh rate, so the result follows the timing rate and not
            // the format name; a format with no factory entry (such as i480_29) falls back to its
            // name, whose second token is the rate.
            var config = new OutputConfigFactorySortedList()[format];
            // Example: FOF_VGA_59 has refresh FR_59_94, whose split yields "59", so it frame locks
            // under NTSC, FR_29_97 or FR_23_98 and not under PAL. Each call constructs a new list
            // and so rebuilds the full factory table before the lookup.
            return OutputConfigFactorySortedList.canFrameLock(config != null ? config.RefreshRate.ToString() : format.ToString(), viRate);
        }
        /// <summary>
        /// Tests the rate's enum name directly. For example, FR_50 yields the token "50", which
        /// passes only for PAL and FR_25.
        /// </summary>
        public static bool CanFrameLock(VerticalRefreshRate rate, FieldRate viRate) {
            return OutputConfigFactorySortedList.canFrameLock(rate.ToString(), viRate);
        }
        /// <summary>
        /// config must not be null, because its RefreshRate is read without a check. Only the
        /// refresh rate matters here, not resolution or interlacing.
        /// </summary>
        public static bool CanFrameLock(CoreOutputConfigBase config, FieldRate viRate) {
            return OutputConfigFactorySortedList.canFrameLock(config.RefreshRate.ToString(), viRate);
        }

        /// <summary>
        /// Maps a rate to the doubled rate listed for it, for example FR_29_97 to FR_59_94 and
        /// FR_60 to FR_120. Any rate not matched, such as FR_24 or FR_23_98, is returned unchanged.
        /// </summary>
        public static VerticalRefreshRate GetInterlacedFieldRate(VerticalRefreshRate rate) {
            //NTSC
            if (rate == VerticalRefreshRate.FR_29_97) {
                return VerticalRefreshRate.FR_59_94;
            }
            //PAL
            else if (rate == VerticalRefreshRate.FR_25) {
                return VerticalRefreshRate.FR_50;
            }
            //NTSC Progressive
            else if (rate == VerticalRefreshRate.FR_30) {
                return VerticalRefreshRate.FR_60;
            }
            //PAL Progressive
            else if (rate == VerticalRefreshRate.FR_50) {
                return VerticalRefreshRate.FR_100;
            }
            //NTSC Full
            else if (rate == VerticalRefreshRate.FR_59_94) {
                // 59.94 doubles to the enum value named FR_119.
                return VerticalRefreshRate.FR_119;
            }
            //ALSO NTSC Full
            else if (rate == VerticalRefreshRate.FR_60) {
                return VerticalRefreshRate.FR_120;
            }
            //Everything else shouldn't be interlaced
            else {
                return rate;
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Splits into at most three pieces on underscores and looks only at the second. For
        /// example, "FR_23_98" gives "FR", "23", "98", and "FR_119" gives "FR", "119". A string
        /// without an underscore gives one piece, so reading substrings[1] throws
        /// IndexOutOfRangeException.
        /// </summary>
        static bool canFrameLock(string s, FieldRate viRate) {
            // Parse the name string to get the render format
            var substrings = s.Split(new char[] { '_' }, 3);

            // Determine if the format must be frame locked
            switch (viRate) {
                // The NTSC family accepts the 59.94, 29.97 and 23.98 tokens plus the doubled 119
                // and 120. "60" is not in this group; it passes only under FR_30 or FR_Undefined.
                case FieldRate.NTSC:
                case FieldRate.FR_29_97:
                case FieldRate.FR_23_98:
                    if (substrings[1] == "59" || substrings[1] == "29" || substrings[1] == "23" || substrings[1] == "120" || substrings[1] == "119")
                        return true;
                    break;

                // The PAL family accepts 25 and 50 plus the doubled 100.
                case FieldRate.PAL:
                case FieldRate.FR_25:
                    if (substrings[1] == "50" || substrings[1] == "25" || substrings[1] == "100")
                        return true;
                    break;

                // FR_24 and FR_48 accept the tokens 24, 48 and 96.
                case FieldRate.FR_24:
                case FieldRate.FR_48:
                    if (substrings[1] == "24" || substrings[1] == "48" || substrings[1] == "96")
                        return true;
                    break;

                // An undefined input rate is grouped with FR_30 and accepts only the 30 and 60
                // tokens.
                case FieldRate.FR_Undefined:
                case FieldRate.FR_30:
                    if (substrings[1] == "30" || substrings[1] == "60")
                        return true;
                    break;
            }
            // Reached when the token does not match its group, or when viRate matches none of the
            // cases.
            return false;
        }

        #region Get Supported Formats
        /// <summary>
        /// An overload taking a format, not an override of object.ToString. An absent format gives
        /// a null config and so a NullReferenceException on the next line. Example: FOF_VGA_59 has
        /// FR_59_94, which becomes "59_94" and then "59.94", giving "640 x 480 @ 59.94Hz".
        /// </summary>
        public string ToString(FactoryOutputFormat outputFormat) {
            CoreOutputConfigBase config = this[outputFormat];
            string refreshRateText = config.RefreshRate.ToString().Replace("FR_", "").Replace('_', '.');
            return string.Format("{0} x {1} @ {2}Hz", config.HActive, config.VActive, refreshRateText);
        }

        public SortedList<FactoryOutputFormat, CoreOutputConfigBase> GetSpyderSupportedFormats() {
            // Returns this very list, not a copy, so changes made through the result change this
            // table.
            return this;
        }

        public SortedList<FactoryOutputFormat, Lazy<CoreOutputConfigBase>> GetUbiSupportedFormats() {
            // Builds a new SortedList from the filtered dictionary, re-sorted by key; its values
            // are not computed until read.
            return new SortedList<FactoryOutputFormat, Lazy<CoreOutputConfigBase>>(this
                .Where(item => !item.Value.IsInterlaced)             // No Interlaced outputs
                .Where(item => item.Value.HActive <= 2560 && item.Value.VActive <= 1600)                  // Up to 2560x1600
                .Where(item =>                     // Only 60/50Hz
                    item.Value.RefreshRate == VerticalRefreshRate.FR_50 ||
                    item.Value.RefreshRate == VerticalRefreshRate.FR_59_94 ||
                    item.Value.RefreshRate == VerticalRefreshRate.FR_60
                )
                .ToDictionary(
                    item => item.Key,
                    item => new Lazy<CoreOutputConfigBase>(() => {
                        // Runs on the first read of Value and looks the key up in this list at
                        // that moment, so the result reflects the list's contents then. If the key
                        // has been removed by that time, Value is null. Lazy caches the result for
                        // later reads.
                        return GetUbiSupportedFormat(item.Key);
                    }))
            );
        }

        /// <summary>
        /// Returns null for an absent format. Otherwise it regenerates timing from only the active
        /// size, interlacing and refresh rate, so the stored porch, sync and total values play no
        /// part.
        /// </summary>
        public CoreOutputConfigBase GetUbiSupportedFormat(FactoryOutputFormat format) {
            var config = this[format];
            if (config == null)
                return null;

            var vesaFormat = VesaFormats.GenerateVesaFormat(config.HActive, config.VActive, config.IsInterlaced, config.RefreshRate.ToFloat(), false);
            // When the generated format reports dual-link bandwidth, reduced blanking is switched
            // on before conversion.
            if (vesaFormat.IsDualLinkBandwidth())
                vesaFormat.UseReducedBlanking = true;
            var ret = vesaFormat.ToOutputConfig();
            // Only the name is copied from the stored entry; every other field comes from the
            // generated format.
            ret.Name = config.Name;

            return ret;
        }
        #endregion


        #endregion

    }
}
