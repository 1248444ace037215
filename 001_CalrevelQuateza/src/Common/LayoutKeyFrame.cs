/*
 * Extends KeyFrame with a height and a horizontal and vertical alignment. Each is a data member
 * and raises OnPropertyChanged only when its value actually changes. CopyFrom and Equals take the
 * three added values into account before deferring to the base class.
 */
using System;
using System.Runtime.Serialization;
using ValreTro.Common;

namespace Calrevel.Quateza.Common
{
    [DataContract]
    public class LayoutKeyFrame : KeyFrame
    {
        [DataMember]
        public HorizontalAlignment HorizontalAlignment
        {
            get { return horizontalAlignment; }
            set
            {
                if (horizontalAlignment != value)
                {
                    horizontalAlignment = value;

                    OnPropertyChanged("HorizontalAlignment");
                }
            }
        }

        [DataMember]
        public VerticalAlignment VerticalAlignment
        {
            get { return verticalAlignment; }
            set
            {
                if (verticalAlignment != value)
                {
                    verticalAlignment = value;

                    OnPropertyChanged("VerticalAlignment");
                }
            }
        }

        private float height;
        [DataMember]
        public float Height
        {
            get { return height; }
            set
            {
                if (height != value)
                {
                    height = value;

                    OnPropertyChanged("Height");
                }
            }
        }

        /// <summary>
        /// The added values are copied only from another LayoutKeyFrame; from a plain KeyFrame they
        /// keep their current values. Assigning through the setters raises change events for each
        /// value that differs.
        /// </summary>
        public override void CopyFrom(KeyFrame copyFrom)
        {
            LayoutKeyFrame layoutKeyFrame = copyFrom as LayoutKeyFrame;
            if (layoutKeyFrame != null)
            {
                Height = layoutKeyFrame.Height;
                HorizontalAlignment = layoutKeyFrame.HorizontalAlignment;
                VerticalAlignment = layoutKeyFrame.VerticalAlignment;
            }

            base.CopyFrom(copyFrom);
        }

        /// <summary>
        /// Height is compared as an exact float, so 0.5f and a computed 0.49999f count as
        /// different.
        /// </summary>
        public override bool Equals(object obj) 
        {
            LayoutKeyFrame other = obj as LayoutKeyFrame;
            if (other == null)
                return false;

            if (other.height != this.height)
                return false;
            if (other.HorizontalAlignment != this.HorizontalAlignment)
                return false;
            if (other.VerticalAlignment != this.verticalAlignment)
                return false;
                    
            return base.Equals(obj);
        }

        /// <summary>
        /// The hash ignores the three added fields, so frames that differ only in them hash alike.
        /// </summary>
        public override int GetHashCode() {
            return base.GetHashCode();
        }
    
        /// <summary>
        /// Both alignments start at Center, and Height starts at 0.
        /// </summary>
        private HorizontalAlignment horizontalAlignment = HorizontalAlignment.Center;
        private VerticalAlignment verticalAlignment = VerticalAlignment.Center;  
    }
}
