/*
 * Holds the serializable settings of one key frame: placement and width, border, crop on four
 * sides, pan and zoom, transparency, and timing values such as duration, ease in and out, tension,
 * Cont and Bias. Every setter raises a property change only when the value changes. CopyFrom
 * copies all 21 values one by one through the setters, and Equals compares the same 21 values
 * exactly, so a copied frame equals its source unless one of its values is NaN. Priority carries
 * no DataMember, so data-contract serialization skips it even though CopyFrom and Equals include
 * it.
 */
using System.Windows.Media;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using Calrevel;

namespace ValreTro.Common
{
    [DataContract]
    public class KeyFrame : PropertyChangedBase
    {
        private double hPosition;
        private double vPosition;
        private double width;
        private int borderThickness;
        /// <summary>
        /// Borders default to black.
        /// </summary>
        private Color borderColor = Colors.Black;
        private double cropLeft;
        private double cropRight;
        private double cropTop;
        private double cropBottom;
        private double panHorizontal;
        private double panVertical;
        /// <summary>
        /// Several defaults are not zero: zoom 1.0, duration 60, ease in 0.9, ease out 0.1 and
        /// tension -1, so a new frame is unequal to one whose values are all zero.
        /// </summary>
        private double zoom = 1.0;
        private int priority;
        private int duration = 60;
        private float easeIn = 0.9F;
        private float easeOut = 0.1F;
        private float tension = -1.0F;
        private float aspectRatioOverride;
        private float cont;
        private float bias;

        private float transparency;
       
        [DataMember]
        public double HPosition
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

        [DataMember]
        public double VPosition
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

        [DataMember]
        public double Width
        {
            get { return width; }
            set
            {
                if (width != value)
                {
                    width = value;
                    OnPropertyChanged("Width");
                }
            }
        }

        [DataMember]
        public int BorderThickness
        {
            get { return borderThickness; }
            set
            {
                if (borderThickness != value)
                {
                    borderThickness = value;
                    OnPropertyChanged("BorderThickness");
                }
            }
        }

        [DataMember]
        public Color BorderColor
        {
            get { return borderColor; }
            set
            {
                if (borderColor != value)
                {
                    borderColor = value;
                    OnPropertyChanged("BorderColor");
                }
            }
        }

        [DataMember]
        public double CropLeft
        {
            get { return cropLeft; }
            set
            {
                if (cropLeft != value)
                {
                    cropLeft = value;
                    OnPropertyChanged("CropLeft");
                }
            }
        }

        [DataMember]
        public double CropRight
        {
            get { return cropRight; }
            set
            {
                if (cropRight != value)
                {
                    cropRight = value;
                    OnPropertyChanged("CropRight");
                }
            }
        }

        [DataMember]
        public double CropTop
        {
            get { return cropTop; }
            set
            {
                if (cropTop != value)
                {
                    cropTop = value;
                    OnPropertyChanged("CropTop");
                }
            }
        }

        [DataMember]
        public double CropBottom
        {
            get { return cropBottom; }
            set
            {
                if (cropBottom != value)
                {
                    cropBottom = value;
                    OnPropertyChanged("CropBottom");
                }
            }
        }

        [DataMember]
        public double PanHorizontal
        {
            get { return panHorizontal; }
            set
            {
                if (panHorizontal != value)
                {
                    panHorizontal = value;
                    OnPropertyChanged("PanHorizontal");
                }
            }
        }

        [DataMember]
        public double PanVertical
        {
            get { return panVertical; }
            set
            {
                if (panVertical != value)
                {
                    panVertical = value;
                    OnPropertyChanged("PanVertical");
                }
            }
        }

        [DataMember]
        public double Zoom
        {
            get { return zoom; }
            set
            {
                if (zoom != value)
                {
                    zoom = value;
                    OnPropertyChanged("Zoom");
                }
            }
        }

        /// <summary>
        /// Without DataMember this value is not written by data-contract serialization and comes
        /// back as 0 after a round trip, yet CopyFrom and Equals still use it.
        /// </summary>
        public int Priority
        {
            get { return priority; }
            set {
                if (priority != value)
                {
                    priority = value;
                    OnPropertyChanged("Priority");
                }
            }
        }

        [DataMember]
        public float AspectRatioOverride
        {
            get { return aspectRatioOverride; }
            set {
                if (aspectRatioOverride != value)
                {
                    aspectRatioOverride = value;
                    OnPropertyChanged("AspectRatioOverride");
                }
            }
        }

        [DataMember]
        public int Duration
        {
            get { return duration; }
            set
            {
                if (duration != value)
                {
                    duration = value;
                    OnPropertyChanged("Duration");
                }
            }
        }

        [DataMember]
        public float EaseIn
        {
            get { return easeIn; }
            set
            {
                if (easeIn != value)
                {
                    easeIn = value;
                    OnPropertyChanged("EaseIn");
                }
            }
        }

        [DataMember]
        public float EaseOut
        {
            get { return easeOut; }
            set
            {
                if (easeOut != value)
                {
                    easeOut = value;
                    OnPropertyChanged("EaseOut");
                }
            }
        }

        [DataMember]
        public float Tension
        {
            get { return tension; }
            set
            {
                if (tension != value)
                {
                    tension = value;
                    OnPropertyChanged("Tension");
                }
            }
        }

        [DataMember]
        public float Cont
        {
            get { return cont; }
            set
            {
                if (cont != value)
                {
                    cont = value;
                    OnPropertyChanged("Cont");
                }
            }
        }

        [DataMember]
        public float Bias
        {
            get { return bias; }
            set
            {
                if (bias != value)
                {
                    bias = value;
                    OnPropertyChanged("Bias");
                }
            }
        }
        [DataMember]
        public float Transparency
        {
            get { return transparency; }
            set
            {
                if (transparency != value)
                {
                    transparency = value;
                    OnPropertyChanged("Transparency");
                }
            }
        }


        /// <summary>
        /// The copy constructor goes through CopyFrom, so it raises a change notification for each
        /// value that differs from the defaults.
        /// </summary>
        public KeyFrame() { }
        public KeyFrame(KeyFrame copyFrom) { CopyFrom(copyFrom); }

        /// <summary>
        /// Unlike the other CopyFrom methods here there is no null check, so a null argument throws
        /// NullReferenceException. Timing values are copied first, then layout, all through the
        /// setters, so listeners get one notification per value that changes.
        /// </summary>
        public virtual void CopyFrom(KeyFrame copyFrom)
        {
            this.Priority = copyFrom.Priority;
            this.Duration = copyFrom.Duration;
            this.EaseIn = copyFrom.EaseIn;
            this.EaseOut = copyFrom.EaseOut;
            this.Tension = copyFrom.Tension;
            this.Cont = copyFrom.Cont;
            this.Bias = copyFrom.Bias;

            this.HPosition = copyFrom.HPosition;
            this.VPosition = copyFrom.VPosition;
            this.Width = copyFrom.Width;
            this.BorderThickness = copyFrom.BorderThickness;
            this.BorderColor = copyFrom.BorderColor;
            this.CropLeft = copyFrom.CropLeft;
            this.CropRight = copyFrom.CropRight;
            this.CropTop = copyFrom.CropTop;
            this.CropBottom = copyFrom.CropBottom;
            this.PanHorizontal = copyFrom.PanHorizontal;
            this.PanVertical = copyFrom.PanVertical;
            this.Zoom = copyFrom.Zoom;
            this.AspectRatioOverride = copyFrom.AspectRatioOverride;
            this.Transparency = copyFrom.Transparency;
        }

        public override bool Equals(object obj)
        {
            // Any object that is not a KeyFrame, including null, is unequal; a derived instance is
            // compared only on these base values unless it overrides this method.
            KeyFrame keyFrame = obj as KeyFrame;
            if (keyFrame == null)
                return false;

            // Values are compared with exact equality and no tolerance, so 0.1 and 0.1000001
            // differ, and a NaN value makes a frame unequal even to its own copy.
            if ((this.Priority != keyFrame.Priority)
                || (this.Duration != keyFrame.Duration)
                || (this.EaseIn != keyFrame.EaseIn)
                || (this.EaseOut != keyFrame.EaseOut)
                || (this.Tension != keyFrame.Tension)
                || (this.Cont != keyFrame.Cont)
                || (this.Bias != keyFrame.Bias)
                || (this.HPosition != keyFrame.HPosition)
                || (this.VPosition != keyFrame.VPosition)
                || (this.Width != keyFrame.Width)
                || (this.BorderThickness != keyFrame.BorderThickness)
                || (this.BorderColor != keyFrame.BorderColor)
                || (this.CropLeft != keyFrame.CropLeft)
                || (this.CropRight != keyFrame.CropRight)
                || (this.CropTop != keyFrame.CropTop)
                || (this.CropBottom != keyFrame.CropBottom)
                || (this.PanHorizontal != keyFrame.PanHorizontal)
                || (this.PanVertical != keyFrame.PanVertical)
                || (this.Zoom != keyFrame.Zoom)
                || (this.AspectRatioOverride != keyFrame.AspectRatioOverride)
                || (this.Transparency != keyFrame.Transparency))
                    return false;

            return true;
        }

        public override int GetHashCode()
        {
            // Returns the base hash rather than one built from the 21 compared values.
            return base.GetHashCode();
        }
        
    }
}
