/*
 * Holds the blend and black-level settings for one side of an output, and ForceValid pulls them
 * back into the ranges the rest of the code expects. Each property raises PropertyChanged only
 * when its value actually changes. An edge created by a BlendData keeps that owner and reads its
 * BlendCalcType to decide which stored control an index in GetBlendControl and SetBlendControl
 * means; an edge without an owner behaves as if the type were Velocity. CopyFrom, Equals,
 * Serialize and Deserialize each cover the same twelve values, so a new setting has to be added to
 * all four to copy, compare and round-trip.
 */
using Calrevel.Runtime.Serialization;
using Calrevel.IO;
using System.Runtime.Serialization;

namespace Calrevel.Common
{
    [DataContract]
    public class BlendEdge : PropertyChangedBase
    {
        /* NOTE: Default control values so the UI has values to show. 
         * Gamma parameter change to make default slider setting 50%. */
        float bezierControl1 = 0.99f;
        /// <summary>
        /// Each edge keeps all three control sets at once; only those matching the owner's calc
        /// type are reached by the index methods, but all of them are copied, compared and
        /// serialized.
        /// </summary>
        float bezierControl2 = 0.65f;
        float gammaControl1 = 2.0f;

        float velocityControl1 = 0.15f;
        float velocityControl2 = 0.15f;
        /// <summary>
        /// The default size equals the default ramp start of 256, and the ramp end of 258 lies past
        /// it, so the defaults already pass ForceValid unchanged.
        /// </summary>
        int blendSize = 256;

        int blackLevelRampStart = 256;
        int blackLevelRampEnd = 258;
        float blackLevelRampRound1 = 0.15f;
        float blackLevelRampRound2 = 0.15f;

        /// <summary>
        /// The owning BlendData, or null when built with the parameterless constructor, as
        /// Deserialize's temporary edge is; readonly, so CopyFrom never changes it.
        /// </summary>
        readonly BlendData data;

        bool isBlendEnabled;
        [DataMember]
        public bool IsBlendEnabled
        {
            get { return isBlendEnabled; }
            set
            {
                if (isBlendEnabled != value)
                {
                    isBlendEnabled = value;
                    OnPropertyChanged("IsBlendEnabled");
                }
            }
        }

        [DataMember]
        public float BezierControl1
        {
            get { return bezierControl1; }
            set
            {
                if (bezierControl1 != value)
                {
                    bezierControl1 = value;
                    OnPropertyChanged("BezierControl1");
                }
            }
        }

        [DataMember]
        public float BezierControl2
        {
            get { return bezierControl2; }
            set
            {
                if (bezierControl2 != value)
                {
                    bezierControl2 = value;
                    OnPropertyChanged("BezierControl2");
                }
            }
        }

        [DataMember]
        public float GammaControl1
        {
            get { return gammaControl1; }
            set
            {
                if (gammaControl1 != value)
                {
                    gammaControl1 = value;
                    OnPropertyChanged("GammaControl1");
                }
            }
        }

        [DataMember]
        public float VelocityControl1
        {
            get { return velocityControl1; }
            set
            {
                if (velocityControl1 != value)
                {
                    velocityControl1 = value;
                    OnPropertyChanged("VelocityControl1");
                }
            }
        }

        [DataMember]
        public float VelocityControl2
        {
            get { return velocityControl2; }
            set
            {
                if (velocityControl2 != value)
                {
                    velocityControl2 = value;
                    OnPropertyChanged("VelocityControl2");
                }
            }
        }

        [DataMember]
        public int BlendSize
        {
            get { return blendSize; }
            set
            {
                if (blendSize != value)
                {
                    blendSize = value;
                    OnPropertyChanged("BlendSize");
                }
            }
        }

        bool isBlackLevelEnabled;
        [DataMember]
        public bool IsBlackLevelEnabled
        {
            get { return isBlackLevelEnabled; }
            set
            {
                if (isBlackLevelEnabled != value)
                {
                    isBlackLevelEnabled = value;
                    OnPropertyChanged("IsBlackLevelEnabled");
                }
            }
        }

        [DataMember]
        public int BlackLevelRampStart
        {
            get { return blackLevelRampStart; }
            set
            {
                if (blackLevelRampStart != value)
                {
                    blackLevelRampStart = value;
                    OnPropertyChanged("BlackLevelRampStart");
                }
            }
        }

        [DataMember]
        public int BlackLevelRampEnd
        {
            get { return blackLevelRampEnd; }
            set
            {
                if (blackLevelRampEnd != value)
                {
                    blackLevelRampEnd = value;
                    OnPropertyChanged("BlackLevelRampEnd");
                }
            }
        }

        [DataMember]
        public float BlackLevelRampRound1
        {
            get { return blackLevelRampRound1; }
            set
            {
                if (blackLevelRampRound1 != value)
                {
                    blackLevelRampRound1 = value;
                    OnPropertyChanged("BlackLevelRampRound1");
                }
            }
        }

        [DataMember]
        public float BlackLevelRampRound2
        {
            get { return blackLevelRampRound2; }
            set
            {
                if (blackLevelRampRound2 != value)
                {
                    blackLevelRampRound2 = value;
                    OnPropertyChanged("BlackLevelRampRound2");
                }
            }
        }

        public BlendEdge()
        {
        }

        public BlendEdge(BlendData data)
        {
            this.data = data;
        }

        /// <summary>
        /// A null source is ignored and leaves every value unchanged. The owner is not copied, so
        /// the edge stays attached to its own BlendData.
        /// </summary>
        public void CopyFrom(BlendEdge src)
        {
            if (src == null)
            {
                return;
            }
            BezierControl1 = src.BezierControl1;
            BezierControl2 = src.BezierControl2;
            IsBlendEnabled = src.IsBlendEnabled;
            BlendSize = src.BlendSize;
            GammaControl1 = src.GammaControl1;
            VelocityControl1 = src.VelocityControl1;
            VelocityControl2 = src.VelocityControl2;
            BlackLevelRampEnd = src.BlackLevelRampEnd;
            BlackLevelRampRound1 = src.BlackLevelRampRound1;
            BlackLevelRampRound2 = src.BlackLevelRampRound2;
            BlackLevelRampStart = src.BlackLevelRampStart;
            IsBlackLevelEnabled = src.IsBlackLevelEnabled;
        }

        /// <summary>
        /// Corrects any invalid control values to acceptable values.
        /// </summary>
        public void ForceValid()
        {
            // Each velocity is first clamped into its allowed range; if the pair then sums past 1,
            // the second is reduced so the two sum to 1. For example, 0.7 and 0.5 become 0.7 and
            // about 0.3.
            VelocityControl1 = ValidateVelocity(VelocityControl1);
            VelocityControl2 = ValidateVelocity(VelocityControl2);
            
            if (VelocityControl1 + VelocityControl2 > 1.0f)
            {
                VelocityControl2 = 1.0f - VelocityControl1;
            }

            // A ramp start of 0 is left alone, so a ramp cleared by DisableBlc stays cleared,
            // while a positive start inside the blend region is pushed out to its edge. For
            // example, with BlendSize 256, a start of 100 and an end of 150 both become 256 after
            // the next check. Negative starts are not changed.
            if (BlackLevelRampStart > 0 && BlackLevelRampStart < BlendSize)
            {
                BlackLevelRampStart = BlendSize;
            }

            // Runs after the start adjustment so the end is compared against the final start;
            // afterwards the ramp never ends before it begins.
            if (BlackLevelRampEnd < BlackLevelRampStart) 
            {
                BlackLevelRampEnd = BlackLevelRampStart;
            }
        }

        /// <summary>
        /// The literals are doubles, so vel is widened for the comparisons, and the float result
        /// stays within about 1e-8 to 0.9999999. A NaN fails both comparisons and is returned
        /// unchanged.
        /// </summary>
        private float ValidateVelocity(float vel)
        {
            // never allow equal to zero as this breaks the OPM graphing engine            
            if (vel < 0.00000001)
            {
                vel = 0.00000001f;
            }

            // never allow close to 1.0 as this breaks the OPM graphing engine
            if (vel > 0.9999999)
            {
                vel = 0.9999999f;
            }

            return vel;
        }

        /// <summary>
        /// Zeroes only the ramp bounds; the enable flag and rounding values are kept, and
        /// ForceValid leaves a zero start and end in place.
        /// </summary>
        public void DisableBlc()
        {
            this.BlackLevelRampEnd = 0;
            this.BlackLevelRampStart = 0;
        }

        /// <summary>
        /// The meaning of index depends on the owner's calc type: for Bezier and Velocity, 0 and 1
        /// select the first and second control, while Gamma's single control is at index 2. For
        /// example, under Gamma an index of 0 returns 0f, and under Bezier an index of 2 does too;
        /// any unmatched type or index gives 0f.
        /// </summary>
        public float GetBlendControl(int index)
        {
            var calcType = BlendCalculations.Velocity;
            if (data != null)
            {
                calcType = data.BlendCalcType;
            }
            if (calcType == BlendCalculations.Bezier)
            {
                if (index == 0)
                {
                    return BezierControl1;
                }
                else if (index == 1)
                {
                    return BezierControl2;
                }
            }
            else if (calcType == BlendCalculations.Gamma)
            {
                if (index == 2)
                {
                    return GammaControl1;
                }
            }
            else if (calcType == BlendCalculations.Velocity)
            {
                if (index == 0)
                {
                    return VelocityControl1;
                }
                else if (index == 1)
                {
                    return VelocityControl2;
                }
            }

            return 0f;
        }

        public void SetBlendControl(int index, float value)
        {
            // Uses the same index mapping as GetBlendControl; an index or calc type with no match
            // writes nothing and raises no notification.
            var calcType = BlendCalculations.Velocity;
            if (data != null)
            {
                calcType = data.BlendCalcType;
            }
            if (calcType == BlendCalculations.Bezier)
            {
                if (index == 0)
                {
                    BezierControl1 = value;
                }
                else if (index == 1)
                {
                    BezierControl2 = value;
                }
            }
            else if (calcType == BlendCalculations.Gamma)
            {
                if (index == 2)
                {
                    GammaControl1 = value;
                }
            }
            else if (calcType == BlendCalculations.Velocity)
            {
                if (index == 0)
                {
                    VelocityControl1 = value;
                }
                else if (index == 1)
                {
                    VelocityControl2 = value;
                }
            }
        }

        public override bool Equals(object obj)
        {
            // Compares the twelve stored values with exact float equality; the owner is not
            // compared, so edges of different BlendData objects can be equal. Null or any other
            // type gives false.
            if (obj is BlendEdge)
            {
                BlendEdge edge = obj as BlendEdge;
                if (BezierControl1 != edge.BezierControl1) return false;
                if (BezierControl2 != edge.BezierControl2) return false;
                if (IsBlendEnabled != edge.IsBlendEnabled) return false;
                if (BlendSize != edge.BlendSize) return false;
                if (GammaControl1 != edge.GammaControl1) return false;
                if (VelocityControl1 != edge.VelocityControl1) return false;
                if (VelocityControl2 != edge.VelocityControl2) return false;
                if (BlackLevelRampEnd != edge.BlackLevelRampEnd) return false;
                if (BlackLevelRampRound1 != edge.BlackLevelRampRound1) return false;
                if (BlackLevelRampRound2 != edge.BlackLevelRampRound2) return false;
                if (BlackLevelRampStart != edge.BlackLevelRampStart) return false;
                if (IsBlackLevelEnabled != edge.IsBlackLevelEnabled) return false;
                return true;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public void Serialize(byte[] buffer, ref int startIndex)
        {
            // Encode the bool values into the bits of the first byte
            byte flags = 0;
            if (IsBlendEnabled)
            {
                flags |= 1;
            }
            if (IsBlackLevelEnabled)
            {
                flags |= 1 << 1;
            }
            buffer[startIndex++] = flags;
            // The value order below is the wire format and must match Deserialize exactly; each
            // helper advances startIndex past what it wrote.
            buffer.WriteInt(ref startIndex, blendSize);
            buffer.WriteFloat(ref startIndex, BezierControl1);
            buffer.WriteFloat(ref startIndex, BezierControl2);
            buffer.WriteFloat(ref startIndex, GammaControl1);
            buffer.WriteFloat(ref startIndex, VelocityControl1);
            buffer.WriteFloat(ref startIndex, VelocityControl2);
            buffer.WriteInt(ref startIndex, BlackLevelRampStart);
            buffer.WriteInt(ref startIndex, BlackLevelRampEnd);
            buffer.WriteFloat(ref startIndex, BlackLevelRampRound1);
            buffer.WriteFloat(ref startIndex, BlackLevelRampRound2);
        }

        public void Deserialize(byte[] buffer, ref int startIndex)
        {
            // Decode the bool values from the bits of the first byte
            byte flags = buffer[startIndex++];
            IsBlendEnabled = (flags & 1) > 0;
            IsBlackLevelEnabled = ((flags >> 1) & 1) > 0;
            // Values go through the property setters, so each changed value raises
            // PropertyChanged. Nothing here clamps what is read; ForceValid does that when it is
            // called.
            BlendSize = buffer.ReadInt(ref startIndex);
            BezierControl1 = buffer.ReadFloat(ref startIndex);
            BezierControl2 = buffer.ReadFloat(ref startIndex);
            GammaControl1 = buffer.ReadFloat(ref startIndex);
            VelocityControl1 = buffer.ReadFloat(ref startIndex);
            VelocityControl2 = buffer.ReadFloat(ref startIndex);
            BlackLevelRampStart = buffer.ReadInt(ref startIndex);
            BlackLevelRampEnd = buffer.ReadInt(ref startIndex);
            BlackLevelRampRound1 = buffer.ReadFloat(ref startIndex);
            BlackLevelRampRound2 = buffer.ReadFloat(ref startIndex);
        }
    }
}
