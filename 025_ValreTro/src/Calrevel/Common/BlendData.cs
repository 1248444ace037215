/*
 * Holds the blend settings of one output: a shared black level, the curve type that decides which
 * BlendEdge controls are live, and one BlendEdge per side. The constructor creates the four edges
 * with this object as their owner. CopyFrom and Deserialize write values into those same instances
 * rather than replacing them, so each edge keeps its link back to this object's BlendCalcType.
 * GetEdge maps an output side to a stored edge, optionally through a rotation, and the parameter
 * get and set methods route through it. Serialize and Deserialize share a fixed field order: black
 * level, calc type byte, then Top, Bottom, Left, Right.
 */
using System.Runtime.Serialization;
using Calrevel.Runtime.Serialization;
using Calrevel.IO;
using System.Collections.Generic;

namespace Calrevel.Common
{
    [DataContract]
    public class BlendData : PropertyChangedBase
    {
        /// <summary>
        /// Shared black-level value; DisableBlc resets it to 0, while each edge holds its own
        /// enable flag and ramp.
        /// </summary>
        int blackLevel;
        /// <summary>
        /// Decides which of an edge's control sets SetBlendParameters and GetBlendParameters use,
        /// and which control each index in the edges' own GetBlendControl and SetBlendControl
        /// selects.
        /// </summary>
        BlendCalculations blendCalcType;
        /// <summary>
        /// Created by the constructor and owned by this object; serialized in the order top,
        /// bottom, left, right, which differs from the declaration order here.
        /// </summary>
        BlendEdge top, left, right, bottom;

        [DataMember]
        public int BlackLevel
        {
            get { return blackLevel; }
            set
            {
                // Notifies only on an actual change, so assigning the current value again raises
                // no PropertyChanged.
                if (blackLevel != value)
                {
                    blackLevel = value;
                    OnPropertyChanged("BlackLevel");
                }
            }
        }

        [DataMember]
        public BlendCalculations BlendCalcType
        {
            get { return blendCalcType; }
            set
            {
                if (blendCalcType != value)
                {
                    blendCalcType = value;
                    OnPropertyChanged("BlendCalcType");
                }
            }
        }

        [DataMember]
        public BlendEdge Top
        {
            get { return top; }
            set
            {
                if (top != value)
                {
                    top = value;
                    OnPropertyChanged("Top");
                }
            }
        }

        [DataMember]
        public BlendEdge Left
        {
            get { return left; }
            set
            {
                if (left != value)
                {
                    left = value;
                    OnPropertyChanged("Left");
                }
            }
        }

        [DataMember]
        public BlendEdge Right
        {
            get { return right; }
            set
            {
                if (right != value)
                {
                    right = value;
                    OnPropertyChanged("Right");
                }
            }
        }

        [DataMember]
        public BlendEdge Bottom
        {
            get { return bottom; }
            set
            {
                if (bottom != value)
                {
                    bottom = value;
                    OnPropertyChanged("Bottom");
                }
            }
        }

        /// <summary>
        /// Gets the blend edge with the specified output edge value.
        /// </summary>
        /// <param name="edge">Output edge to get the BlendEdge for.</param>
        /// <returns>The blend edge with the specified output edge value, or null if no match.</returns>
        [RegularXmlSerializable(false)]
        public BlendEdge this[OutputEdge edge]
        {
            get
            {
                // Any value other than the four named sides falls through to null, unlike GetEdge,
                // which maps every unmatched value to a stored edge.
                switch (edge)
                {
                    case OutputEdge.Top:
                        {
                            return Top;
                        }
                    case OutputEdge.Left:
                        {
                            return Left;
                        }
                    case OutputEdge.Bottom:
                        {
                            return Bottom;
                        }
                    case OutputEdge.Right:
                        {
                            return Right;
                        }
                }

                return null;
            }
        }

        /// <summary>
        /// Gets a dictionary with the output edge keys and its blend edge pairs.
        /// </summary>
        [RegularXmlSerializable(false)]
        public Dictionary<OutputEdge, BlendEdge> Edges
        {
            get
            {
                // A new dictionary is built on each read, so adding or removing keys in the result
                // has no effect here; its values are the live edge instances, so changes made to
                // them do.
                return new Dictionary<OutputEdge, BlendEdge>()
                {
                    { OutputEdge.Top, Top },
                    { OutputEdge.Bottom, Bottom },
                    { OutputEdge.Left, Left },
                    { OutputEdge.Right, Right }
                };                
            }
        }

        public BlendData()
        {
            // Passing this lets each edge read BlendCalcType from this object when it translates a
            // control index.
            Top = new BlendEdge(this);
            Left = new BlendEdge(this);
            Bottom = new BlendEdge(this);
            Right = new BlendEdge(this);

            Top.IsBlackLevelEnabled = false;
            Bottom.IsBlackLevelEnabled = false;
        }

        /// <summary>
        /// Copy Construct a BlendData.
        /// </summary>
        /// <param name="copyFrom">The source BlendData being copied</param>
        public BlendData(BlendData copyFrom)
            : this()
        {
            // The chained parameterless constructor has already created the owned edges, so this
            // only overwrites their values.
            CopyFrom(copyFrom);
        }

        /// <summary>
        /// Corrects any invalid control values to acceptable values.
        /// </summary>
        public void ForceValid()
        {
            // Visits the four edges through the Edges dictionary; each clamps its own velocity
            // pair and black-level ramp.
            foreach (var blend in Edges.Values)
            {
                blend.ForceValid();
            }
        }

        /// <summary>
        /// Disables all Blend features.
        /// </summary>
        public void DisableBlends()
        {
            foreach (var blend in Edges.Values)
            {
                blend.IsBlendEnabled = false;
            }
        }

        public void DisableBlend(OutputEdge edge)
        {
            // Uses the unrotated mapping, so the side named here is the stored edge of the same
            // name.
            this.GetEdge(edge).IsBlendEnabled = false;
        }

        public void DisableBlc()
        {
            // Clears the shared value and each edge's enable flag; the edges' ramp start and end
            // are left as they are, unlike BlendEdge.DisableBlc, which zeroes them.
            BlackLevel = 0;
            foreach (var blend in Edges.Values)
            {
                blend.IsBlackLevelEnabled = false;
            }
        }

        /// <summary>
        /// Copies values into the existing edges instead of taking src's instances, so the edges
        /// stay owned by this object and observers of them see each change. src must not be null,
        /// since its members are read without a check.
        /// </summary>
        public void CopyFrom(BlendData src)
        {
            BlackLevel = src.BlackLevel;
            BlendCalcType = src.BlendCalcType;
            Top.CopyFrom(src.Top);
            Left.CopyFrom(src.Left);
            Bottom.CopyFrom(src.Bottom);
            Right.CopyFrom(src.Right);
        }

        /// <summary>
        /// Compares by value: the two scalars, then each edge through BlendEdge.Equals; any object
        /// that is not a BlendData, including null, gives false.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is BlendData)
            {
                BlendData data = obj as BlendData;
                if (BlackLevel != data.BlackLevel) return false;
                if (BlendCalcType != data.BlendCalcType) return false;
                if (!Top.Equals(data.Top)) return false;
                if (!Left.Equals(data.Left)) return false;
                if (!Bottom.Equals(data.Bottom)) return false;
                if (!Right.Equals(data.Right)) return false;
                return true;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Gets the blend edge determined by the output edge.
        /// </summary>
        public BlendEdge GetEdge(OutputEdge edge)
        {
            return GetEdge(edge, RotationAngle.Off);
        }

        /// <summary>
        /// Returns the stored edge that lands on the requested output side once the image is turned
        /// by rotation. For example, with Rotate90 a request for Top yields Left, and with
        /// Rotate270 it yields Right. Each branch ends in an else, so any edge value not matched
        /// earlier maps to that branch's last stored edge and there is no null result path. Any
        /// rotation other than the three named ones uses the identity mapping.
        /// </summary>
        public BlendEdge GetEdge(OutputEdge edge, RotationAngle rotation)
        {
            if (rotation == RotationAngle.Rotate90)
            {
                if (edge == OutputEdge.Top)
                {
                    return Left;
                }
                else if (edge == OutputEdge.Left)
                {
                    return Bottom;
                }
                else if (edge == OutputEdge.Bottom)
                {
                    return Right;
                }
                else
                {
                    return Top;
                }
            }

            if (rotation == RotationAngle.Rotate180)
            {
                if (edge == OutputEdge.Top)
                {
                    return Bottom;
                }
                else if (edge == OutputEdge.Left)
                {
                    return Right;
                }
                else if (edge == OutputEdge.Bottom)
                {
                    return Top;
                }
                else
                {
                    return Left;
                }
            }

            if (rotation == RotationAngle.Rotate270)
            {
                if (edge == OutputEdge.Top)
                {
                    return Right;
                }
                else if (edge == OutputEdge.Left)
                {
                    return Top;
                }
                else if (edge == OutputEdge.Bottom)
                {
                    return Left;
                }
                else
                {
                    return Bottom;
                }
            }

            if (edge == OutputEdge.Top)
            {
                return Top;
            }
            else if (edge == OutputEdge.Left)
            {
                return Left;
            }
            else if (edge == OutputEdge.Bottom)
            {
                return Bottom;
            }
            else
            {
                return Right;
            }
        }

        /// <summary>
        /// Sets parameters for a specified edge.
        /// </summary>
        /// <param name="edge">The edge to set parameters on</param>
        /// <param name="param1">The first parameter that matches blend control type (Bezier1/Gamma1/Velocity1)</param>
        /// <param name="param2">The second parameter that matches blend control type (Bezier2/Velocity2)</param>
        /// <param name="size">The number of rows affected by the blend control parameter</param>
        public void SetBlendParameters(OutputEdge edge, float param1, float param2, int size, bool setEnabled = false)
        {
            BlendEdge blend = GetEdge(edge);
            
            if (blend != null)
            {
                // Only the controls of the current calc type are written; for any other type none
                // are, but the enable flag and size below are still applied.
                if (this.BlendCalcType == BlendCalculations.Bezier)
                {
                    blend.BezierControl1 = param1;
                    blend.BezierControl2 = param2;
                }
                else if (this.BlendCalcType == BlendCalculations.Gamma)
                {
                    blend.GammaControl1 = param1;
                }
                else if (this.BlendCalcType == BlendCalculations.Velocity)
                {
                    blend.VelocityControl1 = param1;
                    blend.VelocityControl2 = param2;
                }

                // The enable flag is always overwritten: calling without setEnabled turns the
                // edge's blend off rather than leaving it unchanged.
                if (setEnabled) 
                {
                    blend.IsBlendEnabled = true;
                }
                else 
                {
                    blend.IsBlendEnabled = false;
                }
                
                // Size is stored as given, without checking it against the black-level ramp;
                // BlendEdge.ForceValid is what later lifts a positive ramp start to at least this
                // size.
                blend.BlendSize = size;
            }
        }

        public bool GetBlendParameters(OutputEdge edge, out float param1, out float param2, out int blendSize)
        {
            // Uses the unrotated mapping, matching SetBlendParameters, so a set followed by a get
            // on the same side reads back the same edge.
            BlendEdge blend = GetEdge(edge);

            if (blend != null)
            {
                // Assigned early but overwritten with 0 below if the calc type matches none of the
                // three branches.
                blendSize = blend.BlendSize;

                if (BlendCalcType == BlendCalculations.Bezier)
                {
                    param1 = blend.BezierControl1;
                    param2 = blend.BezierControl2;
                    return true;
                }
                else if (BlendCalcType == BlendCalculations.Gamma)
                {
                    // Gamma has one control, so param2 is reported as 0.
                    param1 = blend.GammaControl1;
                    param2 = 0;
                    return true;
                }
                else if (BlendCalcType == BlendCalculations.Velocity)
                {
                    param1 = blend.VelocityControl1;
                    param2 = blend.VelocityControl2;
                    return true;
                }
            }

            // Reached when no branch returned, so the caller gets false and all three outputs
            // zeroed, even when an edge exists.
            param1 = 0f;
            param2 = 0f;
            blendSize = 0;
            return false;
        }

        public void Serialize(byte[] buffer, ref int startIndex)
        {
            // Each helper advances startIndex past what it wrote; nothing here checks that the
            // buffer has room for the whole record.
            buffer.WriteInt(ref startIndex, BlackLevel);
            // The enum is stored as one byte, so only values that fit in a byte survive the round
            // trip.
            buffer[startIndex++] = (byte)blendCalcType;
            // The fields are read directly here; this edge order must match the read order in
            // Deserialize.
            BlendEdge[] edges = { top, bottom, left, right };
            foreach (var edge in edges)
            {
                edge.Serialize(buffer, ref startIndex);
            }
        }

        public void Deserialize(byte[] buffer, ref int startIndex)
        {
            BlackLevel = buffer.ReadInt(ref startIndex);
            BlendCalcType = (BlendCalculations)buffer[startIndex++];
            // A detached edge receives each record, and its values are then copied into the owned
            // edges, so the existing instances and their owner link are kept. One temp serves all
            // four because each Deserialize call overwrites every field it copies.
            BlendEdge temp = new BlendEdge();
            temp.Deserialize(buffer, ref startIndex);
            Top.CopyFrom(temp);
            temp.Deserialize(buffer, ref startIndex);
            Bottom.CopyFrom(temp);
            temp.Deserialize(buffer, ref startIndex);
            Left.CopyFrom(temp);
            temp.Deserialize(buffer, ref startIndex);
            Right.CopyFrom(temp);
        }
    }
}
