/*
 * Extends the title style with one flag per style value plus a master flag, marking which values
 * of a separate base configuration are to be replaced. GetResultingTitlingConfiguration produces
 * the effective style: it copies the base and, only when the master flag is set, replaces each
 * flagged value with this object's own value. The flags travel with the style through CopyFrom,
 * Equals and the binary format, where Serialize appends two flag bytes after the inherited layout
 * and Deserialize reads them back from the same position. Source holds one instance and re-raises
 * its change notifications, so any flag or value change here reaches the Source's listeners.
 */
using System;
using System.Windows.Media;
using System.Runtime.Serialization;

namespace ValreTro.Common
{
    public class TitlingConfigurationOverrides : TitlingConfiguration
    {

        #region Bindable Properties

        /// <summary>
        /// Master switch checked first by GetResultingTitlingConfiguration; while it is false,
        /// every per-value flag is ignored and the base is used unchanged.
        /// </summary>
        private bool areConfigurationsOverridden;

        [DataMember]
        public bool AreConfigurationsOverridden
        {
            get { return areConfigurationsOverridden; }
            set
            {
                if (areConfigurationsOverridden != value)
                {
                    areConfigurationsOverridden = value;
                    OnPropertyChanged("AreConfigurationsOverridden");
                }
            }
        }

        private bool isEnabledOverridden;

        [DataMember]
        public bool IsEnabledOverridden
        {
            get { return isEnabledOverridden; }
            set
            {
                if (isEnabledOverridden != value)
                {
                    isEnabledOverridden = value;
                    OnPropertyChanged("IsEnabledOverridden");
                }
            }
        }

        private bool isHPositionOverridden;

        [DataMember]
        public bool IsHPositionOverridden
        {
            get { return isHPositionOverridden; }
            set
            {
                if (isHPositionOverridden != value)
                {
                    isHPositionOverridden = value;
                    OnPropertyChanged("IsHPositionOverridden");
                }
            }
        }

        private bool isVPositionOverridden;

        [DataMember]
        public bool IsVPositionOverridden
        {
            get { return isVPositionOverridden; }
            set
            {
                if (isVPositionOverridden != value)
                {
                    isVPositionOverridden = value;
                    OnPropertyChanged("IsVPositionOverridden");
                }
            }
        }

        private bool isFontSizeOverridden;

        [DataMember]
        public bool IsFontSizeOverridden
        {
            get { return isFontSizeOverridden; }
            set
            {
                if (isFontSizeOverridden != value)
                {
                    isFontSizeOverridden = value;
                    OnPropertyChanged("IsFontSizeOverridden");
                }
            }
        }


        private bool isFontFamilyOverridden;

        [DataMember]
        public bool IsFontFamilyOverridden
        {
            get { return isFontFamilyOverridden; }
            set
            {
                if (isFontFamilyOverridden != value)
                {
                    isFontFamilyOverridden = value;
                    OnPropertyChanged("IsFontFamilyOverridden");
                }
            }
        }

        private bool isBoldOverridden;

        [DataMember]
        public bool IsBoldOverridden
        {
            get { return isBoldOverridden; }
            set
            {
                if (isBoldOverridden != value)
                {
                    isBoldOverridden = value;
                    OnPropertyChanged("IsBoldOverridden");
                }
            }
        }

        private bool isItalicOverridden;

        [DataMember]
        public bool IsItalicOverridden
        {
            get { return isItalicOverridden; }
            set
            {
                if (isItalicOverridden != value)
                {
                    isItalicOverridden = value;
                    OnPropertyChanged("IsItalicOverridden");
                }
            }
        }

        private bool isUnderlinedOverridden;

        /// <summary>
        /// Notifications use the property name IsUnderlineOverridden, which bindings must refer to,
        /// not the backing field's name.
        /// </summary>
        [DataMember]
        public bool IsUnderlineOverridden
        {
            get { return isUnderlinedOverridden; }
            set
            {
                if (isUnderlinedOverridden != value)
                {
                    isUnderlinedOverridden = value;
                    OnPropertyChanged("IsUnderlineOverridden");
                }
            }
        }

        private bool isForegroundOverridden;

        [DataMember]
        public bool IsForegroundOverridden
        {
            get { return isForegroundOverridden; }
            set
            {
                if (isForegroundOverridden != value)
                {
                    isForegroundOverridden = value;
                    OnPropertyChanged("IsForegroundOverridden");
                }
            }
        }


        private bool isBackgroundOverridden;

        [DataMember]
        public bool IsBackgroundOverridden
        {
            get { return isBackgroundOverridden; }
            set
            {
                if (isBackgroundOverridden != value)
                {
                    isBackgroundOverridden = value;
                    OnPropertyChanged("IsBackgroundOverridden");
                }
            }
        }

        private bool isFontStrokeOverridden;

        [DataMember]
        public bool IsFontStrokeOverridden
        {
            get { return isFontStrokeOverridden; }
            set
            {
                if (isFontStrokeOverridden != value)
                {
                    isFontStrokeOverridden = value;
                    OnPropertyChanged("IsFontStrokeOverridden");
                }
            }
        }

        private bool isStrokeSizeOverridden;

        [DataMember]
        public bool IsStrokeSizeOverridden
        {
            get { return isStrokeSizeOverridden; }
            set
            {
                if (isStrokeSizeOverridden != value)
                {
                    isStrokeSizeOverridden = value;
                    OnPropertyChanged("IsStrokeSizeOverridden");
                }
            }
        }


        #endregion

        /// <summary>
        /// All flags start false, so a new instance overrides nothing until the master flag and the
        /// relevant per-value flags are set.
        /// </summary>
        public TitlingConfigurationOverrides()
        { }

        /// <summary>
        /// Accepts a plain configuration or another overrides instance; from a plain one only the
        /// style values are copied and every flag stays false.
        /// </summary>
        public TitlingConfigurationOverrides(TitlingConfiguration copyFrom)
        {
            CopyFrom(copyFrom);
        }

        public TitlingConfiguration GetResultingTitlingConfiguration(TitlingConfiguration baseConfiguration)
        {
            // Merges this object onto the given base; the static overload sets the rules for a
            // null base and the master flag.
            return GetResultingTitlingConfiguration(baseConfiguration, this);
        }

        /// <summary>
        /// Serialize to a buffer starting at a given index in the buffer.  startIndex is advanced
        /// by the size of the configuration after serialization.
        /// </summary>
        public override void Serialize(byte[] buffer, ref int startIndex)
        {
            // The inherited layout comes first and the two flag bytes follow, so a reader must
            // consume the base fields before the flags.
            base.Serialize(buffer, ref startIndex);
            // The first byte packs eight flags, lowest bit first: enabled 0x01, HPosition 0x02,
            // VPosition 0x04, FontSize 0x08, bold 0x10, italic 0x20, underline 0x40, foreground
            // 0x80.
            byte overrideBits1 = 0;
            if (IsEnabledOverridden)
            {
                overrideBits1 = (byte)(overrideBits1 | 0x01);
            }
            if (IsHPositionOverridden)
            {
                overrideBits1 = (byte)(overrideBits1 | 0x02);
            }
            if (IsVPositionOverridden)
            {
                overrideBits1 = (byte)(overrideBits1 | 0x04);
            }
            if (IsFontSizeOverridden)
            {
                overrideBits1 = (byte)(overrideBits1 | 0x08);
            }
            if (IsBoldOverridden)
            {
                overrideBits1 = (byte)(overrideBits1 | 0x10);
            }
            if (IsItalicOverridden)
            {
                overrideBits1 = (byte)(overrideBits1 | 0x20);
            }
            if (IsUnderlineOverridden)
            {
                overrideBits1 = (byte)(overrideBits1 | 0x40);
            }
            if (IsForegroundOverridden)
            {
                overrideBits1 = (byte)(overrideBits1 | 0x80);
            }
            // The second byte holds background 0x01, font stroke 0x02, stroke size 0x04, font
            // family 0x08 and the master flag 0x10, with its top three bits always zero. Font
            // family sits here rather than next to font size, so bit positions do not follow
            // declaration order. For example, the master flag plus FontSize and Foreground gives
            // 0x88 and 0x10.
            byte overrideBits2 = 0;
            if (IsBackgroundOverridden)
            {
                overrideBits2 = (byte)(overrideBits2 | 0x01);
            }
            if (IsFontStrokeOverridden)
            {
                overrideBits2 = (byte)(overrideBits2 | 0x02);
            }
            if (IsStrokeSizeOverridden)
            {
                overrideBits2 = (byte)(overrideBits2 | 0x04);
            }
            if (IsFontFamilyOverridden)
            {
                overrideBits2 = (byte)(overrideBits2 | 0x08);
            }
            if (AreConfigurationsOverridden)
            {
                overrideBits2 = (byte)(overrideBits2 | 0x10);
            }
            // Both bytes are written even when no flag is set, so an overrides object always takes
            // exactly two bytes more than a plain configuration with the same values.
            buffer[startIndex++] = overrideBits1;
            buffer[startIndex++] = overrideBits2;

        }


        /// <summary>
        /// Deserialize from a buffer starting at a given index in the buffer.  startIndex is advanced
        /// by the size of the configuration after serialization.
        /// </summary>
        public override void Deserialize(byte[] buffer, ref int startIndex)
        {
            // The base fields are read first, mirroring Serialize, so startIndex reaches the flag
            // bytes.
            base.Deserialize(buffer, ref startIndex);

            byte overrideBits1 = buffer[startIndex++];
            byte overrideBits2 = buffer[startIndex++];
            // Each flag is true when its bit is set, using the same bit values as Serialize; for
            // example, bytes 0x05 and 0x10 mean enabled and VPosition are overridden and the
            // master flag is on.
            IsEnabledOverridden = ((byte)(overrideBits1 & 0x01) > 0);
            IsHPositionOverridden = ((byte)(overrideBits1 & 0x02) > 0);
            IsVPositionOverridden = ((byte)(overrideBits1 & 0x04) > 0);
            IsFontSizeOverridden = ((byte)(overrideBits1 & 0x08) > 0);
            IsBoldOverridden = ((byte)(overrideBits1 & 0x10) > 0);
            IsItalicOverridden = ((byte)(overrideBits1 & 0x20) > 0);
            IsUnderlineOverridden = ((byte)(overrideBits1 & 0x40) > 0);
            IsForegroundOverridden = ((byte)(overrideBits1 & 0x80) > 0);
            IsBackgroundOverridden = ((byte)(overrideBits2 & 0x01) > 0);
            IsFontStrokeOverridden = ((byte)(overrideBits2 & 0x02) > 0);
            IsStrokeSizeOverridden = ((byte)(overrideBits2 & 0x04) > 0);
            IsFontFamilyOverridden = ((byte)(overrideBits2 & 0x08) > 0);
            // Bits above 0x10 in the second byte are not read.
            AreConfigurationsOverridden = ((byte)(overrideBits2 & 0x10) > 0);
        }

        
        public override void CopyFrom(TitlingConfiguration copyFrom)
        {
            // The base call copies the twelve style values. The flags are copied only when the
            // source is itself an overrides instance; otherwise this object keeps its current
            // flags.
            base.CopyFrom(copyFrom);
            TitlingConfigurationOverrides copyFromAsOverride = copyFrom as TitlingConfigurationOverrides;
            if (copyFromAsOverride != null)
            {
                AreConfigurationsOverridden = copyFromAsOverride.AreConfigurationsOverridden;
                IsEnabledOverridden = copyFromAsOverride.IsEnabledOverridden;
                IsHPositionOverridden = copyFromAsOverride.IsHPositionOverridden;
                IsVPositionOverridden = copyFromAsOverride.IsVPositionOverridden;
                IsFontSizeOverridden = copyFromAsOverride.IsFontSizeOverridden;
                IsBoldOverridden = copyFromAsOverride.IsBoldOverridden;
                IsItalicOverridden = copyFromAsOverride.IsItalicOverridden;
                IsUnderlineOverridden = copyFromAsOverride.IsUnderlineOverridden;
                IsForegroundOverridden = copyFromAsOverride.IsForegroundOverridden;
                IsBackgroundOverridden = copyFromAsOverride.IsBackgroundOverridden;
                IsFontStrokeOverridden = copyFromAsOverride.IsFontStrokeOverridden;
                IsFontFamilyOverridden = copyFromAsOverride.IsFontFamilyOverridden;
                IsStrokeSizeOverridden = copyFromAsOverride.IsStrokeSizeOverridden;
            }
        }

        public override bool Equals(object obj)
        {
            // Returns false for anything that is not an overrides instance, including a plain
            // TitlingConfiguration whose style values all match. The flags are compared first and
            // the style values last, through the base comparison.
            TitlingConfigurationOverrides tco = obj as TitlingConfigurationOverrides;
            if (tco == null)
            {
                return false;
            }

            if (AreConfigurationsOverridden != tco.AreConfigurationsOverridden)
            {
                return false;
            }
            if (IsEnabledOverridden != tco.IsEnabledOverridden)
            {
                return false;
            }
            if (IsHPositionOverridden != tco.IsHPositionOverridden)
            {
                return false;
            }
            if (IsVPositionOverridden != tco.IsVPositionOverridden)
            {
                return false;
            }
            if (IsFontSizeOverridden != tco.IsFontSizeOverridden)
            {
                return false;
            }
            if (IsFontFamilyOverridden != tco.IsFontFamilyOverridden)
            {
                return false;
            }
            if (IsBoldOverridden != tco.IsBoldOverridden)
            {
                return false;
            }
            if (IsItalicOverridden != tco.IsItalicOverridden)
            {
                return false;
            }
            if (IsUnderlineOverridden != tco.IsUnderlineOverridden)
            {
                return false;
            }
            if (IsForegroundOverridden != tco.IsForegroundOverridden)
            {
                return false;
            }
            if (IsBackgroundOverridden != tco.IsBackgroundOverridden)
            {
                return false;
            }
            if (IsFontStrokeOverridden != tco.IsFontStrokeOverridden)
            {
                return false;
            }
            if (IsStrokeSizeOverridden != tco.IsStrokeSizeOverridden)
            {
                return false;
            }
            return base.Equals(obj);
        }


        public override int GetHashCode()
        {
            return base.GetHashCode();
        }


        /// <summary>
        /// Builds a new plain TitlingConfiguration; neither input is modified and the result shares
        /// no object with them.
        /// </summary>
        public static TitlingConfiguration GetResultingTitlingConfiguration(TitlingConfiguration baseConfiguration, TitlingConfigurationOverrides overrides)
        {
            if (baseConfiguration == null)
            {
                // With no base there is nothing to merge onto, so null is returned even when
                // overrides are given.
                return null;
            }

            // Missing overrides, or overrides whose master flag is off, give an unchanged copy of
            // the base whatever the per-value flags say.
            if (overrides == null || overrides.AreConfigurationsOverridden == false)
            {
                return new TitlingConfiguration(baseConfiguration);
            }

            // The copy constructor takes only the twelve style values, even when baseConfiguration
            // is itself an overrides instance, because the new object is a plain
            // TitlingConfiguration and runs that class's CopyFrom.
            TitlingConfiguration resultingConfiguration = new TitlingConfiguration(baseConfiguration);  // copy from base to result

            // Each flagged value replaces the copied one. For example, base FontSize 20 and
            // override FontSize 40, with IsFontSizeOverridden and the master flag on, gives 40;
            // with IsFontSizeOverridden false the result keeps 20.
            if (overrides.IsEnabledOverridden)
            {
                resultingConfiguration.IsEnabled = overrides.IsEnabled;
            }
            if (overrides.IsHPositionOverridden)
            {
                resultingConfiguration.HPosition = overrides.HPosition;
            }
            if (overrides.IsVPositionOverridden)
            {
                resultingConfiguration.VPosition = overrides.VPosition;
            }
            if (overrides.IsFontFamilyOverridden)
            {
                resultingConfiguration.FontFamily = overrides.FontFamily;
            }
            if (overrides.IsFontSizeOverridden)
            {
                // The overrides' own setter rejects 0, so the font size taken from them is never
                // 0.
                resultingConfiguration.FontSize = overrides.FontSize;
            }
            if (overrides.IsBoldOverridden)
            {
                resultingConfiguration.IsBold = overrides.IsBold;
            }
            if (overrides.IsItalicOverridden)
            {
                resultingConfiguration.IsItalic = overrides.IsItalic;
            }
            if (overrides.IsUnderlineOverridden)
            {
                resultingConfiguration.IsUnderlined = overrides.IsUnderlined;
            }
            if (overrides.IsForegroundOverridden)
            {
                resultingConfiguration.Foreground = overrides.Foreground;
            }
            if (overrides.IsBackgroundOverridden)
            {
                resultingConfiguration.Background = overrides.Background;
            }
            if (overrides.IsFontStrokeOverridden)
            {
                resultingConfiguration.FontStroke = overrides.FontStroke;
            }
            if (overrides.IsStrokeSizeOverridden)
            {
                resultingConfiguration.StrokeSize = overrides.StrokeSize;
            }
            return resultingConfiguration;
        }
    }
}
