using System.Drawing;
using Calrevel.Common;
using Fix.Jalvera.Quateza.Common;
using ValreTro.Common;
using Xunit;

namespace Tests.ValreTro
{
    public class CommonTests
    {
        [Fact]
        public void FactoryTableHoldsTheHdTimingAndUbiFormatsAreRegeneratedWithCvt()
        {
            var formats = new OutputConfigFactorySortedList();

            // The stored 1080p59.94 entry has the CEA-861 / SMPTE 274M totals, and every spelling
            // of the format reaches it.
            var hd = formats[FactoryOutputFormat.FOF_1080_60_HD];
            Assert.Same(hd, formats[FactoryOutputFormat.WideScreenHDTV1080P60]);
            Assert.Same(hd, formats[FactoryOutputFormat.p1080_59]);
            Assert.Equal(new[] { 1920, 2200, 44, 1080, 1125 }, new[] { hd.HActive, hd.HTotal, hd.HSyncWidth, hd.VActive, hd.VTotal });

            // The board gets a CVT timing instead. 720p fits a single link with standard blanking
            // (cvt 1280 720: 1280 1344 1472 1664, 720 723 728 748, -hsync +vsync).
            var p720 = formats.GetUbiSupportedFormat(FactoryOutputFormat.WideScreenHDTV720P60);
            Assert.Equal("720p @59.94Hz", p720.Name);
            Assert.Equal(new[] { 1280, 1664, 64, 128, 720, 748, 3, 5 },
                new[] { p720.HActive, p720.HTotal, p720.HFrontPorch, p720.HSyncWidth, p720.VActive, p720.VTotal, (int)p720.VFrontPorch, (int)p720.VSyncWidth });
            Assert.Equal(OutputSyncType.negHposV, p720.SyncType);
            Assert.Equal(VerticalRefreshRate.FR_59_94, p720.RefreshRate);

            // Standard CVT 1080p (2576 x 1120, about 173 MHz) would need dual link, so reduced
            // blanking is used (cvt -r 1920 1080: 1920 1968 2000 2080, 1080 1083 1088 1111,
            // +hsync -vsync).
            var p1080 = formats.GetUbiSupportedFormat(FactoryOutputFormat.WideScreenHDTV1080P60);
            Assert.Equal(new[] { 1920, 2080, 48, 32, 1080, 1111, 3, 5 },
                new[] { p1080.HActive, p1080.HTotal, p1080.HFrontPorch, p1080.HSyncWidth, p1080.VActive, p1080.VTotal, (int)p1080.VFrontPorch, (int)p1080.VSyncWidth });
            Assert.Equal(OutputSyncType.posHnegV, p1080.SyncType);
        }

        /// <summary>
        /// A base EDID block of a 1920x1080 60 Hz monitor named "TEST MON": header, manufacturer
        /// "DEL", product 0xA0B1, EDID 1.3, the CEA-861 1080p detailed timing as preferred timing
        /// and a monitor-name descriptor. The checksum is computed here, not by EdidData.
        /// </summary>
        private static byte[] MonitorEdid()
        {
            var edid = new byte[128];
            new byte[] { 0x00, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x00 }.CopyTo(edid, 0);
            edid[8] = 0x10; edid[9] = 0xAC;          // "DEL", big-endian in the block
            edid[10] = 0xB1; edid[11] = 0xA0;        // product code, little-endian
            edid[18] = 1; edid[19] = 3;
            edid[20] = 0x80;                         // digital input
            edid[24] = 0x0A;                         // RGB colour, preferred timing in block 0
            new byte[] { 0x02, 0x3A, 0x80, 0x18, 0x71, 0x38, 0x2D, 0x40, 0x58, 0x2C, 0x45, 0x00, 0x13, 0x8E, 0x21, 0x00, 0x00, 0x1E }.CopyTo(edid, 54);
            new byte[] { 0x00, 0x00, 0x00, 0xFC, 0x00 }.CopyTo(edid, 72);
            System.Text.Encoding.ASCII.GetBytes("TEST MON\n    ").CopyTo(edid, 77);
            new byte[] { 0x00, 0x00, 0x00, 0x10, 0x00 }.CopyTo(edid, 90);
            new byte[] { 0x00, 0x00, 0x00, 0x10, 0x00 }.CopyTo(edid, 108);
            int sum = 0;
            for (int i = 0; i < 127; i++) sum += edid[i];
            edid[127] = (byte)(256 - sum % 256);
            return edid;
        }

        [Fact]
        public void EdidBlockParsesToItsNameAndPreferredTimingAndAChangedByteFailsTheChecksum()
        {
            var edid = new EdidData(MonitorEdid());
            Assert.True(edid.IsValidEdidData);
            Assert.Equal(0xAC10, edid.VendorInformation.ManufacturerID);
            Assert.Equal(0xA0B1, edid.VendorInformation.ProductCode);
            Assert.Equal(1, edid.VersionMajor);
            Assert.Equal(3, edid.VersionMinor);
            Assert.True(edid.DisplayParameters.PreferredTimingSpecified);

            var timing = Assert.IsType<EdidData.EdidDetailedTimingDescription>(edid.GetDescriptionBlock(0));
            Assert.Equal(148500000, timing.PixelClockFrequency);
            Assert.Equal(new[] { 1920, 280, 88, 44, 1080, 45, 4, 5 },
                new[] { timing.HActive, timing.HBlanking, timing.HSyncOffset, timing.HSyncPulseWidth, timing.VActive, timing.VBlanking, timing.VSyncOffset, timing.VSyncPulseWidth });
            Assert.False(timing.Interlaced);
            Assert.Equal(EdidHSyncType.DigitalSeperate, timing.HSyncType);
            Assert.Equal(EdidPolarity.Positive, timing.HorizontalPolarity);

            var name = Assert.IsType<EdidData.EdidMonitorDescriptor>(edid.GetDescriptionBlock(1));
            Assert.Equal(EdidDataTagtype.Name, name.DataTagType);
            Assert.Equal("TEST MON", name.DataString);

            // The output follows the preferred timing: 148.5 MHz / 2200 / 1125 = 60 Hz.
            var output = new OutputConfigUbi();
            Assert.True(output.CopyFrom(edid));
            Assert.Equal(new[] { 1920, 2200, 88, 44, 1080, 1125, 4, 5 },
                new[] { output.HActive, output.HTotal, output.HFrontPorch, output.HSyncWidth, output.VActive, output.VTotal, (int)output.VFrontPorch, (int)output.VSyncWidth });
            Assert.Equal(VerticalRefreshRate.FR_60, output.RefreshRate);

            var corrupt = MonitorEdid();
            corrupt[60] ^= 0x01;
            var bad = new EdidData(corrupt);
            Assert.False(bad.IsValidEdidData);
            Assert.False(new OutputConfigUbi().CopyFrom(bad));
        }

        [Fact]
        public void OutputConfigWithBlendsRoundTripsThroughTheByteBuffer()
        {
            var config = new OutputConfigUbi(new OutputConfigFactorySortedList().GetUbiSupportedFormat(FactoryOutputFormat.FOF_1080_60_HD))
            {
                ID = 7,
                Clip = new Rectangle(10, 20, 1900, 1060),
                Hue = 0.25,
                Rotation = RotationAngle.Rotate90,
                GenlockHOffset = -3,
                Output1Position = new Point(1920, 0),
                Output1PixelSpaceID = 2,
                IsOutput2Enabled = false,
                Output2Blends = null,
            };
            config.Output1Blends.BlendCalcType = BlendCalculations.Gamma;
            config.Output1Blends.BlackLevel = 12;
            config.Output1Blends.SetBlendParameters(OutputEdge.Right, 2.4f, 0f, 300, true);

            var buffer = new byte[4096];
            int written = 0;
            config.Serialize(buffer, ref written);

            var copy = new OutputConfigUbi();
            int read = 0;
            copy.Deserialize(buffer, ref read);

            Assert.Equal(written, read);
            Assert.Equal(config, copy);
            Assert.Equal(7, copy.ID);
            Assert.Null(copy.Output2Blends);
            Assert.Equal(300, copy.Output1Blends.Right.BlendSize);
            Assert.True(copy.Output1Blends.Right.IsBlendEnabled);
        }
    }
}
