/*
 * Holds the style of a title overlay (whether it is enabled, horizontal and vertical placement,
 * font, emphasis, colors and stroke) as bindable properties that notify only on real changes. The
 * same twelve values move three ways: through data-contract serialization of the properties,
 * through the hand-written fixed-order binary layout in Serialize and Deserialize, and through
 * CopyFrom, which the copy constructor uses. Serialize and Deserialize must keep the same field
 * order, and a subclass extends the layout by calling the base method first. Equals compares all
 * twelve style values.
 */
using System;
using System.Windows.Media;
using System.Runtime.Serialization;
using Calrevel.IO;
using Calrevel;

namespace ValreTro.Common
{
    [DataContract]
    [Serializable]
    public class TitlingConfiguration : PropertyChangedBase
    {
        public const double MaxFontSize = 150;

        public TitlingConfiguration()
        { }

        public TitlingConfiguration(TitlingConfiguration copyFrom)
        {
            // Field initializers run before this call, then CopyFrom overwrites all twelve values;
            // copyFrom must not be null.
            CopyFrom(copyFrom);
        }

        #region Bindable Properties

        private bool isEnabled;

        [DataMember]
        public bool IsEnabled
        {
            get { return isEnabled; }
            set
            {
                if (isEnabled != value)
                {
                    isEnabled = value;
                    OnPropertyChanged("IsEnabled");
                }
            }
        }

        private TitleHPosition hPosition;

        [DataMember]
        public TitleHPosition HPosition
        {
            get { return hPosition; }
            set
            {
                if (hPosition != value)
                {
                    hPosition = value;
                    OnPropertyChanged("HPosition");
                }
            }
        }

        private TitleVPosition vPosition;

        [DataMember]
        public TitleVPosition VPosition
        {
            get { return vPosition; }
            set
            {
                if (vPosition != value)
                {
                    vPosition = value;
                    OnPropertyChanged("VPosition");
                }
            }
        }

        /// <summary>
        /// Starts at 20; the setter below keeps it from ever becoming 0.
        /// </summary>
        private double fontSize = 20;

        [DataMember]
        public double FontSize
        {
            get { return fontSize; }
            set
            {
                // A value of 0 is silently ignored and the old size kept, including when it comes
                // through CopyFrom or Deserialize; negative values are accepted.
                if (fontSize != value && value != 0)
                {
                    fontSize = value;
                    OnPropertyChanged("FontSize");
                }
            }
        }

        /// <summary>
        /// Default font family used until one is assigned or copied in.
        /// </summary>
        private string fontFamily = "Times New Roman";

        [DataMember]
        public string FontFamily
        {
            get { return fontFamily; }
            set
            {
                if (fontFamily != value)
                {
                    fontFamily = value;
                    OnPropertyChanged("FontFamily");
                }
            }
        }

        private bool isBold;

        [DataMember]
        public bool IsBold
        {
            get { return isBold; }
            set
            {
                if (isBold != value)
                {
                    isBold = value;
                    OnPropertyChanged("IsBold");
                }
            }
        }

        private bool isItalic;

        [DataMember]
        public bool IsItalic
        {
            get { return isItalic; }
            set
            {
                if (isItalic != value)
                {
                    isItalic = value;
                    OnPropertyChanged("IsItalic");
                }
            }
        }

        private bool isUnderlined;

        [DataMember]
        public bool IsUnderlined
        {
            get { return isUnderlined; }
            set
            {
                if (isUnderlined != value)
                {
                    isUnderlined = value;
                    OnPropertyChanged("IsUnderlined");
                }
            }
        }

        /// <summary>
        /// The defaults are a white foreground on a black background with a black stroke of size 0.
        /// </summary>
        private Color foreground = Colors.White;

        [DataMember]
        public Color Foreground
        {
            get { return foreground; }
            set
            {
                if (foreground != value)
                {
                    foreground = value;
                    OnPropertyChanged("Foreground");
                }
            }
        }

        private Color background = Colors.Black;

        [DataMember]
        public Color Background
        {
            get { return background; }
            set
            {
                if (background != value)
                {
                    background = value;
                    OnPropertyChanged("Background");
                }
            }
        }

        private Color fontStroke = Colors.Black;

        [DataMember]
        public Color FontStroke
        {
            get { return fontStroke; }
            set
            {
                if (fontStroke != value)
                {
                    fontStroke = value;
                    OnPropertyChanged("FontStroke");
                }
            }
        }


        private float strokeSize = 0;

        [DataMember]
        public float StrokeSize
        {
            get { return strokeSize; }
            set
            {
                if (strokeSize != value)
                {
                    strokeSize = value;
                    OnPropertyChanged("StrokeSize");
                }
            }
        }

        #endregion


        public virtual void Serialize(byte[] buffer, ref int startIndex)
        {
            // Writes at startIndex and leaves startIndex just past the last byte written, so
            // several objects can be packed one after another in one buffer. Bytes written by
            // direct indexing throw IndexOutOfRangeException if the buffer is too short.
            buffer[startIndex++] = isEnabled ? (byte)1 : (byte)0;
            // Each position enum is cut to a single byte, so only the low 8 bits of its value
            // survive.
            buffer[startIndex++] = (byte)HPosition;
            buffer[startIndex++] = (byte)VPosition;
            // The double size is stored as a float, so a round trip can change it slightly; for
            // example, 20.1 comes back as the nearest float value.
            buffer.WriteFloat(ref startIndex, (float)FontSize);
            buffer.WriteString(ref startIndex, FontFamily);
            buffer[startIndex++] = IsBold ? (byte)1 : (byte)0;
            buffer[startIndex++] = IsItalic ? (byte)1 : (byte)0;
            buffer[startIndex++] = IsUnderlined ? (byte)1 : (byte)0;
            buffer.WriteColor(ref startIndex, Foreground);
            buffer.WriteColor(ref startIndex, Background);
            buffer.WriteColor(ref startIndex, FontStroke);
            buffer.WriteFloat(ref startIndex, StrokeSize);
        }

        public virtual void Deserialize(byte[] buffer, ref int startIndex)
        {
            // Reads in exactly the order Serialize writes. Any byte other than 1 reads as false.
            IsEnabled = (buffer[startIndex++] == 1);
            HPosition = (TitleHPosition)buffer[startIndex++];
            VPosition = (TitleVPosition)buffer[startIndex++];
            // Assigned through the setter, so a stored size of 0 leaves the current size in place;
            // every changed value raises PropertyChanged.
            FontSize = buffer.ReadFloat(ref startIndex);
            FontFamily = buffer.ReadString(ref startIndex);
            IsBold = (buffer[startIndex++] == 1);
            IsItalic = (buffer[startIndex++] == 1);
            IsUnderlined = (buffer[startIndex++] == 1);
            Foreground = buffer.ReadColor(ref startIndex);
            Background = buffer.ReadColor(ref startIndex);
            FontStroke = buffer.ReadColor(ref startIndex);
            StrokeSize = buffer.ReadFloat(ref startIndex);
        }

        /// <summary>
        /// Virtual so the overrides subclass can add its flags after the base values. copyFrom must
        /// not be null.
        /// </summary>
        public virtual void CopyFrom(TitlingConfiguration copyFrom)
        {
            IsEnabled = copyFrom.IsEnabled;
            HPosition = copyFrom.HPosition;
            VPosition = copyFrom.VPosition;
            FontSize = copyFrom.FontSize;
            FontFamily = copyFrom.FontFamily;
            IsBold = copyFrom.IsBold;
            IsItalic = copyFrom.IsItalic;
            IsUnderlined = copyFrom.IsUnderlined;
            Foreground = copyFrom.Foreground;
            Background = copyFrom.Background;
            FontStroke = copyFrom.FontStroke;
            StrokeSize = copyFrom.StrokeSize;
        }


        public override bool Equals(object obj)
        {
            // Null or a non-TitlingConfiguration gives false. An overrides instance passed here is
            // compared only on the twelve style values, and its flags are ignored.
            TitlingConfiguration tc = obj as TitlingConfiguration;
            if (tc == null)
            {
                return false;
            }

            if (IsEnabled != tc.IsEnabled)
            {
                return false;
            }

            if (HPosition != tc.HPosition)
            {
                return false;
            }

            if (VPosition != tc.VPosition)
            {
                return false;
            }

            // Font size and stroke size compare exactly, so values changed by a float round trip
            // can make otherwise equal configurations unequal.
            if (FontSize != tc.FontSize)
            {
                return false;
            }
            if (FontFamily != tc.FontFamily)
            {
                return false;
            }
            if (IsBold != tc.IsBold)
            {
                return false;
            }
            if (IsItalic != tc.IsItalic)
            {
                return false;
            }
            if (IsUnderlined != tc.IsUnderlined)
            {
                return false;
            }
            if (Foreground != tc.Foreground)
            {
                return false;
            }
            if (Background != tc.Background)
            {
                return false;
            }
            if (FontStroke != tc.FontStroke)
            {
                return false;
            }
            if (StrokeSize != tc.StrokeSize)
            {
                return false;
            }
            return true;
        }


        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
