/*
 * Holds the output settings for a two-output device on top of the base output configuration:
 * rotation, genlock offsets, two positioned outputs each keyed by a pixel-space ID, back-channel
 * and overlay flags, and per-output blend data. Every property setter raises a change notification
 * only when the new value differs, so copying and deserializing through properties notify
 * listeners once per changed value. GetRects turns the enabled outputs into rectangles sized by
 * the active resolution, swapped for quarter-turn rotations. CopyFrom, Equals, Serialize and
 * Deserialize each defer to the base class first and then handle the added fields. Serialize and
 * Deserialize must keep the same field order and flag bits. FromEdid fills the timing fields from
 * the first detailed timing block of EDID data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

using System.Drawing;

using Calrevel.Common;
using Calrevel.IO;
using ValreTro.Collections;

namespace ValreTro.Common
{
    /// <summary>
    /// Output configuration for the UBI overlayer, adding rotation, genlock offsets,
    /// two positionable outputs and their blending to the base output configuration.
    /// </summary>
    [DataContract]
    public class OutputConfigUbi : OutputConfig
    {
        /// <summary>
        /// Creates a default object and then copies from the source
        /// </summary>
        /// <param name="copyFrom"></param>
        public OutputConfigUbi(CoreOutputConfigBase copyFrom)
        {
            // Display defaults go in first and CopyFrom runs after, so anything CopyFrom copies
            // wins; swapping the two calls would reset any copied brightness, contrast, hue,
            // saturation or gamma back to defaults.
            SetDefaultDisplayProperties();
            CopyFrom(copyFrom);
        }

        /// <summary>
        /// Yields both outputs enabled, both pixel-space IDs at -1, an empty BlendData per output,
        /// rotation and genlock offsets at their zero defaults, and default display properties.
        /// </summary>
        public OutputConfigUbi()
        {
            SetDefaultDisplayProperties();
        }

        /// <summary>
        /// Return an array or rects for the enabled outputs
        /// </summary>
        /// <returns></returns>
        public KeyValuePairCollection<int, System.Windows.Rect> GetRects()
        {
            // Converts the integer rectangles from GetRectangles into WPF Rect values under the
            // same pixel-space ID keys. For example, with HActive 1920, VActive 1080, Rotate90 and
            // output 1 at (100, 50), the entry is Rect(100, 50, 1080, 1920).
            KeyValuePairCollection<int, System.Windows.Rect> result = new KeyValuePairCollection<int, System.Windows.Rect>();

            foreach (KeyValuePair<int, Rectangle> pair in GetRectangles())
            {
                System.Windows.Rect Rect = new System.Windows.Rect(pair.Value.X, pair.Value.Y, pair.Value.Width, pair.Value.Height);

                result.Add(pair.Key, Rect);
            }

            return result;
        }

        /// <summary>
        /// Add either output1/2
        /// </summary>
        private KeyValuePairCollection<int, System.Drawing.Rectangle> GetRectangles()
        {
            // Both outputs share one size taken from the active resolution; only their positions
            // differ.
            System.Drawing.Size size = new System.Drawing.Size(HActive, VActive);

            // A quarter-turn rotation swaps width and height, so a 1920x1080 mode becomes 1080
            // wide and 1920 tall. Rotate180 and no rotation keep the original size.
            if (rotation == RotationAngle.Rotate90 ||
                rotation == RotationAngle.Rotate270)
            {
                size = new System.Drawing.Size(VActive, HActive);
            }

            KeyValuePairCollection<int, Rectangle> result = new KeyValuePairCollection<int, Rectangle>();

            // Disabled outputs are left out entirely, so the result can hold zero, one or two
            // entries; the key is the output's pixel-space ID, which starts at -1 for both
            // outputs.
            if (isOutput1Enabled)
            {
                result.Add(Output1PixelSpaceID, new Rectangle(Output1Position, size));
            }

            if (isOutput2Enabled)
            {
                result.Add(Output2PixelSpaceID, new Rectangle(Output2Position, size));
            }

            return result;
        }

        public int GetEnabledOutputCount()
        {
            // Checks the same two enable flags that GetRectangles tests, giving a value from 0 to
            // 2.
            int result = 0;

            if (IsOutput1Enabled)
            {
                result++;
            }

            if (IsOutput2Enabled)
            {
                result++;
            }

            return result;
        }

        /// <summary>
        /// Only Rotate90 and Rotate270 change geometry in GetRectangles; the value is also written
        /// as a single byte by Serialize.
        /// </summary>
        private Calrevel.Common.RotationAngle rotation;
        [DataMember]
        public Calrevel.Common.RotationAngle Rotation
        {
            get
            {
                return this.rotation;
            }
            set
            {
                if (this.rotation != value)
                {
                    this.rotation = value;
                    OnPropertyChanged("Rotation");
                }
            }
        }

        /// <summary>
        /// Horizontal and vertical genlock offsets are plain ints with no range check here;
        /// Serialize writes each through WriteInt.
        /// </summary>
        private int genlockHOffset = 0;
        [DataMember]
        public int GenlockHOffset
        {
            get
            {
                return this.genlockHOffset;
            }
            set
            {
                if (this.genlockHOffset != value)
                {
                    this.genlockHOffset = value;
                    OnPropertyChanged("GenlockHOffset");
                }
            }
        }

        private int genlockVOffset = 0;
        [DataMember]
        public int GenlockVOffset
        {
            get
            {
                return this.genlockVOffset;
            }
            set
            {
                if (this.genlockVOffset != value)
                {
                    this.genlockVOffset = value;
                    OnPropertyChanged("GenlockVOffset");
                }
            }
        }

        private bool isOutput1Enabled = true;
        [DataMember]
        public bool IsOutput1Enabled
        {
            get
            {
                return this.isOutput1Enabled;
            }
            set
            {
                if (this.isOutput1Enabled != value)
                {
                    this.isOutput1Enabled = value;
                    OnPropertyChanged("IsOutput1Enabled");
                }
            }
        }

        private Point output1Position;
        [DataMember]
        public Point Output1Position
        {
            get
            {
                return this.output1Position;
            }
            set
            {
                if (this.output1Position != value)
                {
                    this.output1Position = value;
                    OnPropertyChanged("Output1Position");
                }
            }
        }

        /// <summary>
        /// Starts at -1 until assigned; GetRectangles uses it as the key for output 1's rectangle.
        /// </summary>
        private int output1PixelSpaceID = -1;
        [DataMember]
        public int Output1PixelSpaceID
        {
            get
            {
                return this.output1PixelSpaceID;
            }
            set
            {
                if (this.output1PixelSpaceID != value)
                {
                    this.output1PixelSpaceID = value;
                    OnPropertyChanged("Output1PixelSpaceID");
                }
            }
        }

        private bool isOutput2Enabled = true;
        [DataMember]
        public bool IsOutput2Enabled
        {
            get
            {
                return this.isOutput2Enabled;
            }
            set
            {
                if (this.isOutput2Enabled != value)
                {
                    this.isOutput2Enabled = value;
                    OnPropertyChanged("IsOutput2Enabled");
                }
            }
        }

        private Point output2Position;
        [DataMember]
        public Point Output2Position
        {
            get
            {
                return this.output2Position;
            }
            set
            {
                if (this.output2Position != value)
                {
                    this.output2Position = value;
                    OnPropertyChanged("Output2Position");
                }
            }
        }

        private int output2PixelSpaceID = -1;
        [DataMember]
        public int Output2PixelSpaceID
        {
            get
            {
                return this.output2PixelSpaceID;
            }
            set
            {
                if (this.output2PixelSpaceID != value)
                {
                    this.output2PixelSpaceID = value;
                    OnPropertyChanged("Output2PixelSpaceID");
                }
            }
        }
        
        private bool isBackChannelEnabled;
        [DataMember]
        public bool IsBackChannelEnabled
        {
            get
            {
                return this.isBackChannelEnabled;
            }
            set
            {
                if (this.isBackChannelEnabled != value)
                {
                    this.isBackChannelEnabled = value;
                    OnPropertyChanged("IsBackChannelEnabled");
                }
            }
        }

        private bool isBackchannelMaster;
        [DataMember]
        public bool IsBackchannelMaster
        {
            get
            {
                return this.isBackchannelMaster;
            }
            set
            {
                if (this.isBackchannelMaster != value)
                {
                    this.isBackchannelMaster = value;
                    OnPropertyChanged("IsBackchannelMaster");
                }
            }
        }

        private bool overlayMode;
        [DataMember]
        public bool OverlayMode
        {
            get
            {
                return this.overlayMode;
            }
            set
            {
                if (this.overlayMode != value)
                {
                    this.overlayMode = value;
                    OnPropertyChanged("OverlayMode");
                }
            }
        }

        /// <summary>
        /// Null is a valid state meaning output 1 has no blend data; Serialize records it by
        /// leaving flag bit 0x20 clear and writing no blend block.
        /// </summary>
        private BlendData output1Blends = new BlendData();
        [DataMember]
        public BlendData Output1Blends
        {
            get
            {
                return output1Blends;
            }
            set
            {
                if (output1Blends != value)
                {
                    output1Blends = value;
                   OnPropertyChanged("Output1Blends");
                }
            }
        }

        /// <summary>
        /// Same null rule as output 1, recorded by flag bit 0x40.
        /// </summary>
        private BlendData output2Blends = new BlendData();
        [DataMember]
        public BlendData Output2Blends
        {
            get
            {
                return output2Blends;
            }
            set
            {
                if (output2Blends != value)
                {
                    output2Blends = value;
                    OnPropertyChanged("Output2Blends");
                }
            }
        }

        /// <summary>
        /// The base fields are always copied first, whatever the source's runtime type.
        /// </summary>
        public override void CopyFrom(CoreOutputConfigBase src)
        {
            base.CopyFrom(src);
            OutputConfigUbi outputConfig = src as OutputConfigUbi;

            // A source that is only a base configuration stops here, so every field added in this
            // class keeps its current value.
            if (outputConfig == null)
                return;

            this.Rotation = outputConfig.rotation;
            this.GenlockHOffset = outputConfig.GenlockHOffset;
            this.genlockVOffset = outputConfig.GenlockVOffset;
            this.IsOutput1Enabled = outputConfig.IsOutput1Enabled;
            this.Output1Position = outputConfig.Output1Position;
            this.IsOutput2Enabled = outputConfig.IsOutput2Enabled;
            this.Output2Position = outputConfig.Output2Position;
            this.IsBackchannelMaster = outputConfig.IsBackchannelMaster;
            this.IsBackChannelEnabled = outputConfig.IsBackChannelEnabled;
            this.OverlayMode = outputConfig.OverlayMode;
            this.Output1PixelSpaceID = outputConfig.Output1PixelSpaceID;
            this.Output2PixelSpaceID = outputConfig.Output2PixelSpaceID;

            // Blend data is copied by value, never shared by reference. A null source clears this
            // side, a missing local instance is created as a copy, and an existing one is
            // overwritten in place so code holding that BlendData reference sees the new values.
            if (outputConfig.Output1Blends == null)
                this.Output1Blends = null;
            else if (this.output1Blends == null)
                this.Output1Blends = new BlendData(outputConfig.Output1Blends);
            else
                this.Output1Blends.CopyFrom(outputConfig.Output1Blends);

            if (outputConfig.Output2Blends == null)
                this.Output2Blends = null;
            else if (this.output2Blends == null)
                this.Output2Blends = new BlendData(outputConfig.Output2Blends);
            else
                this.Output2Blends.CopyFrom(outputConfig.Output2Blends);            
        }

        /// <summary>
        /// Compares the fields added here first and returns false on the first mismatch, then
        /// leaves the inherited fields to base.Equals. Objects of any other type are never equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            OutputConfigUbi other = obj as OutputConfigUbi;

            if (other == null)
                return false;


            if (!(this.Rotation == other.Rotation))
                return false;

            if (!(this.GenlockVOffset == other.GenlockVOffset))
                return false;

            if (!(this.GenlockHOffset == other.GenlockHOffset))
                return false;

            if (!(this.IsOutput1Enabled == other.IsOutput1Enabled))
                return false;

            if (!(this.Output1Position == other.Output1Position))
                return false;

            if (!(this.Output1PixelSpaceID == other.Output1PixelSpaceID))
                return false;

            if (!(this.IsOutput2Enabled == other.IsOutput2Enabled))
                return false;

            if (!(this.Output2Position == other.Output2Position))
                return false;

            if (!(this.Output2PixelSpaceID == other.Output2PixelSpaceID))
                return false;

            if (!(this.IsBackchannelMaster == other.IsBackchannelMaster))
                return false;

            if (!(this.IsBackChannelEnabled == other.IsBackChannelEnabled))
                return false;

            if (!(this.OverlayMode == other.OverlayMode))
                return false;

            // Blend data goes through the comparison helper rather than ==, so the two BlendData
            // instances are compared by the helper's rules rather than by reference.
            if (!ObjectComparisonHelper.AreComparibleObjectsEqual(this.Output1Blends, other.Output1Blends))
                return false;

            if (!ObjectComparisonHelper.AreComparibleObjectsEqual(this.Output2Blends, other.Output2Blends))
                return false;

            return base.Equals(obj);
        }

        /// <summary>
        /// Returns only the base hash, so the fields added here never change it. Objects that
        /// differ only in those fields share a hash code, and Equals still tells them apart.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Resets the display properties to their defaults
        /// </summary>
        public virtual void SetDefaultDisplayProperties()
        {
            // Sets the neutral values: 1.0 for brightness, contrast, saturation and gamma, 0.0 for
            // hue. Because this method is virtual and called from both constructors, a subclass
            // override runs before that subclass's own constructor body.
            this.Brightness = 1.0;
            this.Contrast = 1.0;
            this.Hue = 0.0;
            this.Saturation = 1.0;
            this.Gamma = 1.0;
        }

        #region Serialization
        /// <summary>
        /// Write the layout representation to the buffer
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="startIndex"></param>
        public override void Serialize(byte[] buffer, ref int startIndex)
        {
            // After the base data, the layout is: rotation as one byte, H and V genlock offsets,
            // output 1 position and ID, output 2 position and ID, one flag byte, then the output 1
            // blend block if present, then the output 2 blend block if present. Deserialize reads
            // in exactly this order.
            base.Serialize(buffer, ref startIndex);

            // The enum is narrowed to a byte, so only rotation values that fit in one byte survive
            // the round trip.
            buffer[startIndex++] = (byte)Rotation;
            buffer.WriteInt(ref startIndex, this.GenlockHOffset);
            buffer.WriteInt(ref startIndex, this.GenlockVOffset);
            buffer.WritePoint(ref startIndex, Output1Position);
            buffer.WriteInt(ref startIndex, Output1PixelSpaceID);
            buffer.WritePoint(ref startIndex, Output2Position);
            buffer.WriteInt(ref startIndex, this.Output2PixelSpaceID);

            // Packs seven booleans into one byte, one bit each. For example, both outputs enabled,
            // overlay on and both blends present gives 0x01|0x02|0x10|0x20|0x40 = 0x73. Bit 0x80
            // is never set.
            byte flags = 0;

            if (IsOutput1Enabled)
            {
                flags |= 0x01;
            }

            if (IsOutput2Enabled)
            {
                flags |= 0x02;
            }

            if (this.IsBackChannelEnabled)
            {
                flags |= 0x04;
            }

            if (this.IsBackchannelMaster)
            {
                flags |= 0x08;
            }

            if (this.OverlayMode)
            {
                flags |= 0x10;
            }

            if (Output1Blends != null)
            {
                flags |= 0x20;
            }

            if (Output2Blends != null)
            {
                flags |= 0x40;
            }

            buffer[startIndex++] = flags;

            // The blend blocks follow the flag byte, output 1 before output 2. Each is written
            // under the same null test as its flag bit, so the reader knows which blocks to
            // expect.
            if (this.output1Blends != null)
            {
                this.output1Blends.Serialize(buffer, ref startIndex);
            }

            if (this.output2Blends != null)
            {
                this.output2Blends.Serialize(buffer, ref startIndex);
            }
        }

        /// <summary>
        /// Read the layout representation from the buffer
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="startIndex"></param>
        public override void Deserialize(byte[] buffer, ref int startIndex)
        {
            // Mirrors Serialize field for field. Assigning through the properties means each value
            // that actually changes raises its own notification.
            base.Deserialize(buffer, ref startIndex);

            // The byte is cast back to RotationAngle without a range check.
            Rotation = (RotationAngle)buffer[startIndex++];
            this.GenlockHOffset = buffer.ReadInt(ref startIndex);
            this.GenlockVOffset = buffer.ReadInt(ref startIndex);
            // Positions are written with WritePoint and read back with ReadPoint2; the two must
            // agree on format for the offsets that follow to line up.
            this.Output1Position = buffer.ReadPoint2(ref startIndex);
            this.Output1PixelSpaceID = buffer.ReadInt(ref startIndex);
            this.Output2Position = buffer.ReadPoint2(ref startIndex);
            this.Output2PixelSpaceID = buffer.ReadInt(ref startIndex);

            // Any nonzero masked result counts as true. For example, 0x73 enables both outputs and
            // overlay, leaves the back channel off and not master, and marks both blend blocks
            // present.
            byte flags = buffer[startIndex++];

            IsOutput1Enabled = ((flags & 0x01) > 0);
            IsOutput2Enabled = ((flags & 0x02) > 0);
            IsBackChannelEnabled = ((flags & 0x04) > 0);
            IsBackchannelMaster = ((flags & 0x08) > 0);
            OverlayMode = ((flags & 0x10) > 0);

            bool blending = (flags & 0x20) > 0;
            bool blending2 = (flags & 0x40) > 0;

            // The block is first read into a fresh BlendData so startIndex always advances past
            // it. The result is then either adopted or copied into the existing instance, which
            // keeps any outside reference to that instance valid.
            if (blending)
            {
                BlendData blendData = new BlendData();
                blendData.Deserialize(buffer, ref startIndex);

                if (this.Output1Blends == null)
                {
                    this.Output1Blends = blendData;
                }
                else
                {
                    this.Output1Blends.CopyFrom(blendData);
                }
            }
            else
            {
                // A clear bit means no blend block was written, so the buffer is not advanced and
                // the local blend data is dropped to null.
                this.Output1Blends = null;
            }

            if (blending2)
            {
                BlendData blendData = new BlendData();
                blendData.Deserialize(buffer, ref startIndex);

                if (this.Output2Blends == null)
                {
                    this.Output2Blends = blendData;
                }
                else
                {
                    this.Output2Blends.CopyFrom(blendData);
                }
            }
            else
            {
                // Same handling as output 1, using bit 0x40.
                this.Output2Blends = null;
            }
        }
        #endregion

        /// <summary>
        /// Overload taking EDID instead of another configuration. It returns FromEdid's result, and
        /// on false this object is left unchanged.
        /// </summary>
        public bool CopyFrom(EdidData edid)
        {
            // Copy to this class instance by default
            return FromEdid(edid, this);
        }

        /// <summary>
        /// Fills the destintation object using edid data.
        /// </summary>
        /// <param name="edid">Source edid data.</param>
        /// <param name="destination">Object to be filled.</param>
        /// <returns>True if destination is populated with edid data.</returns>
        public static bool FromEdid(EdidData edid, OutputConfigUbi destination)
        {
            // Returns false without touching the destination when it is null, when the EDID is
            // null, or when the EDID reports itself invalid.
            if (destination == null || edid == null || !edid.IsValidEdidData)
                return false;

            // get display descriptor blocks
            EdidData.EdidDetailedTimingDescription detail = null;
            // Scans at most four descriptor blocks and keeps the first one that is a detailed
            // timing description; other block kinds cast to null and are skipped.
            for (int i = 0; i < 4; ++i)
            {
                detail = edid.GetDescriptionBlock(i) as EdidData.EdidDetailedTimingDescription;
                if (detail != null)
                    break;
            }

            // With no detailed timing block among the four, nothing is written and the caller sees
            // false.
            if (detail == null)
                return false;

            // once we've resolved all of our inputs then just populate our fields
            // and fire OnPropertyChanged for each property.

            destination.HActive = detail.HActive;
            // Fields are assigned through properties, so each changed value raises its own
            // notification on the destination.
            destination.VActive = detail.VActive;
            // Totals are active plus blanking. For example, HActive 1920 with HBlanking 280 gives
            // HTotal 2200, and VActive 1080 with VBlanking 45 gives VTotal 1125.
            destination.HTotal = detail.HActive + detail.HBlanking;
            destination.VTotal = detail.VActive + detail.VBlanking;
            destination.VSyncWidth = detail.VSyncPulseWidth;
            // The EDID sync offset becomes the front porch, and the sync pulse width becomes the
            // sync width.
            destination.HFrontPorch = detail.HSyncOffset;
            destination.VFrontPorch = detail.VSyncOffset;
            destination.HSyncWidth = detail.HSyncPulseWidth;
            // The sync type is always set to posHV, whatever sync polarity the EDID block carries.
            destination.SyncType = OutputSyncType.posHV;
            // Refresh is pixel clock divided by HTotal and then by VTotal, in float. For example,
            // 148500000 / 2200 = 67500, and 67500 / 1125 = 60.0 before CalculateRate. A zero total
            // yields an infinite or NaN float rather than an exception.
            destination.RefreshRate = CoreOutputConfigBase.CalculateRate(((float)detail.PixelClockFrequency / (float)(detail.HActive + detail.HBlanking)) / (float)(detail.VActive + detail.VBlanking));

            return true;
        }

        public override string ToString()
        {
            // Builds space-separated Name:value pairs. The blend entries use BlendData's own
            // ToString, and a null blend prints as nothing after the colon.
            string output = String.Format("Rotation:{0} ", this.Rotation);
            output += String.Format("GenLockHOffset:{0} ", this.GenlockHOffset);
            output += String.Format("IsOutput1Enabled:{0} ", IsOutput1Enabled);
            output += String.Format("Output1Position:{0} ", Output1Position);
            output += String.Format("Output1PixelSpaceID:{0} ", Output1PixelSpaceID);
            output += String.Format("IsOutput2Enabled:{0} ", IsOutput2Enabled);
            output += String.Format("IsBackChannelEnabled:{0} ", IsBackChannelEnabled);
            output += String.Format("IsBackchannelMaster:{0} ", IsBackchannelMaster);
            output += String.Format("OverlayMode:{0} ", OverlayMode);
            output += String.Format("Output1Blends:{0} ", Output1Blends);
            output += String.Format("Output2Blends:{0} ", Output2Blends);
            return output;
        }
    }
}
