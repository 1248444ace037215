/*
 * Holds an effect's key frames and its motion, speed, loop and hold-off settings. It computes
 * frame indexes for stepping through the frames: at each end it wraps when IsLoop is set and
 * otherwise stays put. Equals compares every field, including each key frame.
 */
using System;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using Calrevel.Runtime.Serialization;
using ValreTro.Calculation;

namespace ValreTro.Common
{
	/// <summary>
	/// Container for all effect properties
	/// </summary>
	[Serializable]
	[SuppressMessage("Microsoft.Usage", "CA2237:MarkISerializableTypesWithSerializable")]
	public class Effect : IDisposable
	{
		/// <summary>
		/// -1 is the value kept when the parameterless constructor is used.
		/// </summary>
		private int ID = -1;
		public string Name = string.Empty;
		[RegularXmlArray(typeof(KeyFrame))]
		public readonly ArrayList KeyFrames = new ArrayList();
		public CalcType MotionType = CalcType.Ellipse;
		public CalcType SpeedType = CalcType.Linear;
		public bool IsLoop = false;
		public int Holdoff = 0;
		private CalcType ParamType = CalcType.Dblfix;

		public Effect()
		{
		}

		public Effect(int id)
		{
			ID = id;
		}

		/// <summary>
		/// Sums the Duration of each key frame. Each ArrayList element is cast to KeyFrame, so any
		/// other element type throws.
		/// </summary>
		private int TotalDuration
		{
			get
			{
				int nDuration = 0;
				foreach (KeyFrame kf in KeyFrames)
					nDuration += kf.Duration;
				return nDuration;
			}
		}

		/// <summary>
		/// With 4 frames, frame 3 returns 0 when looping and 3 otherwise.
		/// </summary>
		public int NextFrame(int nCur)
		{
			if (nCur < KeyFrames.Count - 1)
				return nCur + 1;
			else if (IsLoop)
				return 0;
			return nCur;
		}

		/// <summary>
		/// With 4 frames, frame 2 returns 0 when looping and 3 otherwise, and frame 3 returns 1
		/// when looping and 3 otherwise.
		/// </summary>
		public int NextNextFrame(int nCur)
		{
			if (nCur + 2 <= KeyFrames.Count - 1)
				return nCur + 2;
			// If frame after next overflows
			else if (nCur + 1 == KeyFrames.Count - 1)
			{
				if (IsLoop)
					return 0;
				return nCur + 1;
			}
			// if frame after next is current
			else if (nCur == KeyFrames.Count - 1)
			{
				if (IsLoop)
					return 1;
				return nCur;
			}
			return nCur;
		}

		/// <summary>
		/// Frame 0 wraps to the last index when looping and stays at 0 otherwise.
		/// </summary>
		public int PrevFrame(int nCur)
		{
			if (nCur == 0)
			{
				if (IsLoop)
					return KeyFrames.Count - 1;
				return nCur;
			}
			return nCur - 1;
		}

		public override string ToString()
		{
			return Name;
		}

		public void Dispose()
		{
		}

		/// <summary>
		/// Two effects are equal only if their exact runtime types match, so a derived instance
		/// never equals a base Effect.
		/// </summary>
		public override bool Equals(object obj)
		{
			// If parameter is null or of another type return false.
			if (obj == null || GetType() != obj.GetType())
			{
				return false;
			}

			Effect p = (Effect)obj;

			if (Holdoff != p.Holdoff)
				return false;
			if (ID != p.ID)
				return false;
			if (IsLoop != p.IsLoop)
				return false;

			// loop through the key frames
			if (KeyFrames.Count != p.KeyFrames.Count)
				return false;
			for (int i = 0; i < KeyFrames.Count; i++)
			{
				if (!((KeyFrame)KeyFrames[i]).Equals((KeyFrame)p.KeyFrames[i]))
					return false;
			}

			if (MotionType != p.MotionType)
				return false;
			if (Name != p.Name)
				return false;
			if (ParamType != p.ParamType)
				return false;
			if (SpeedType != p.SpeedType)
				return false;
			if (TotalDuration != p.TotalDuration)
				return false;

			return true;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
	}
}
