/*
 * Holds the timing and format settings of an input: active and total sizes, hold-offs,
 * interlacing, vertical frequency, sync type, color space and aspect ratio. Each value is a
 * property whose setter calls OnPropertyChanged only when the value actually changes. CopyFrom
 * moves all twelve values through those setters, Clone builds a fresh instance and fills it with
 * CopyFrom, and Equals compares the same twelve values.
 */
using System;

namespace Calrevel.Common
{
    public class InputConfigBase : PropertyChangedBase, ICloneable
    {
        /// <summary>
        /// Defaults used until set: 59.94 for VerticalFreq and 1.25 for AspectRatio; every other
        /// field starts at its type's default.
        /// </summary>
        float verticalFreq = 59.94f;
        float aspectRatio = 1.25f;

        #region Public Members
        int id;
        /// <summary>
        /// Each setter below stores the value and calls OnPropertyChanged with the property's name
        /// only when the new value differs, so assigning the current value raises nothing.
        /// </summary>
        public int ID
        {
            get { return id; }
            set { if (id != value) { id = value; OnPropertyChanged("ID"); } }
        }

        int hHoldOff;
        public int HHoldOff
        {
            get { return hHoldOff; }
            set { if (hHoldOff != value) { hHoldOff = value; OnPropertyChanged("HHoldOff"); } }
        }

        int vHoldOff;
        public int VHoldOff
        {
            get { return vHoldOff; }
            set { if (vHoldOff != value) { vHoldOff = value; OnPropertyChanged("VHoldOff"); } }
        }
        int hActive;
        public int HActive
        {
            get { return hActive; }
            set { if (hActive != value) { hActive = value; OnPropertyChanged("HActive"); } }
        }

        int hTotal;
        public int HTotal
        {
            get { return hTotal; }
            set { if (hTotal != value) { hTotal = value; OnPropertyChanged("HTotal"); } }
        }

        int vActive;
        public int VActive
        {
            get { return vActive; }
            set { if (vActive != value) { vActive = value; OnPropertyChanged("VActive"); } }
        }

        int vTotal;
        public int VTotal
        {
            get { return vTotal; }
            set { if (vTotal != value) { vTotal = value; OnPropertyChanged("VTotal"); } }
        }

        bool interlaced;
        public bool Interlaced
        {
            get { return interlaced; }
            set { if (interlaced != value) { interlaced = value; OnPropertyChanged("Interlaced"); } }
        }

        public float VerticalFreq
        {
            get { return verticalFreq; }
            // Floats are compared exactly, so any difference, however small, counts as a change
            // here and makes Equals return false.
            set { if (verticalFreq != value) { verticalFreq = value; OnPropertyChanged("VerticalFreq"); } }
        }

        InputSyncType syncType;
        public InputSyncType SyncType
        {
            get { return syncType; }
            set { if (syncType != value) { syncType = value; OnPropertyChanged("SyncType"); } }
        }

        ColorSpace colorSpace;
        public ColorSpace ColorSpace
        {
            get { return colorSpace; }
            set { if (colorSpace != value) { colorSpace = value; OnPropertyChanged("ColorSpace"); } }
        }

        public float AspectRatio
        {
            get { return aspectRatio; }
            set { if (aspectRatio != value) { aspectRatio = value; OnPropertyChanged("AspectRatio"); } }
        }

        #endregion

        /// <summary>
        /// Always creates an InputConfigBase, even when called on a subclass instance, so a
        /// subclass that needs a copy of its own type must override this.
        /// </summary>
        public virtual object Clone()
        {
            var clone = new InputConfigBase();
            clone.CopyFrom(this);
            return clone;
        }

        /// <summary>
        /// Copies through the public setters, so the target raises OnPropertyChanged for each
        /// property whose value differs, and nothing for values that already match. A null copyFrom
        /// throws NullReferenceException at the first read.
        /// </summary>
        public virtual void CopyFrom(InputConfigBase copyFrom)
        {
            this.ID = copyFrom.ID;
            this.HHoldOff = copyFrom.HHoldOff;
            this.VHoldOff = copyFrom.VHoldOff;
            this.HActive = copyFrom.HActive;
            this.HTotal = copyFrom.HTotal;
            this.VActive = copyFrom.VActive;
            this.VTotal = copyFrom.VTotal;
            this.Interlaced = copyFrom.Interlaced;
            this.VerticalFreq = copyFrom.VerticalFreq;
            this.SyncType = copyFrom.SyncType;
            this.ColorSpace = copyFrom.ColorSpace;
            this.AspectRatio = copyFrom.AspectRatio;
        }

        /// <summary>
        /// Returns true only when all twelve properties copied by CopyFrom match, ID included.
        /// Because the cast uses as, an instance of any subclass can equal a plain InputConfigBase
        /// when those twelve values agree.
        /// </summary>
        public override bool Equals(object source)
        {
            InputConfigBase sourceConfig = source as InputConfigBase;
            if (sourceConfig == null)
            {
                return false;
            }
            if (sourceConfig.ID != this.ID)
            {
                return false;
            }

            if (sourceConfig.HHoldOff != this.HHoldOff)
            {
                return false;
            }

            if (sourceConfig.VHoldOff != this.VHoldOff)
            {
                return false;
            }
            if (sourceConfig.HActive != this.HActive)
            {
                return false;
            }

            if (sourceConfig.HTotal != this.HTotal)
            {
                return false;
            }

            if (sourceConfig.VActive != this.VActive)
            {
                return false;
            }

            if (sourceConfig.VTotal != this.VTotal)
            {
                return false;
            }

            if (sourceConfig.Interlaced != this.Interlaced)
            {
                return false;
            }

            if (sourceConfig.VerticalFreq != this.VerticalFreq)
            {
                return false;
            }

            if (sourceConfig.SyncType != this.SyncType)
            {
                return false;
            }

            if (sourceConfig.ColorSpace != this.ColorSpace)
            {
                return false;
            }

            if (sourceConfig.AspectRatio != this.AspectRatio)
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
