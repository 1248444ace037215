using System;

namespace FENVAVEL.Inputs
{
	/// <summary>
	/// A class that can be attached to an input to report general status (general statuses are described below). Indicates whether there are any significant changes in the status, or only numbers have changed.
	/// </summary>
	public class InputStatus
	{
		/// <summary>
		/// Did we successfully establish a connection with the input? (If true, the following statuses are checked)
		/// </summary>
		public Boolean connected;

		/// <summary>
		/// Have we received any video/audio for this input? (If true, the following statuses are checked)
		/// </summary>
		public Boolean initialized;

		/// <summary>
		/// If using timestamps, is the input currently playing back any video/audio from its source?
		/// </summary>
		public Boolean playing;

		/// <summary>
		/// Is the video/audio volatility (standard deviation of playback jitter) higher than expected?
		/// </summary>
		public Boolean ExperiencingVolatility;
		/// <summary>
		/// Average volatility (in microseconds)
		/// </summary>
		public int avgVolatility_us;

		/// <summary>
		/// Has the input had to delay playback because it's been too big or too small?
		/// </summary>
		public Boolean ExperiencingDelay;
		/// <summary>
		/// The amount we're currently delaying playback (in milliseconds)
		/// </summary>
		public int currentDelay_ms;

		/// <summary>
		/// Has the input experienced high recent packet loss?
		/// </summary>
		public Boolean ExperiencingPacketLoss;
		/// <summary>
		/// The packet loss (as a percentage between 0 and 100) over recent frames
		/// </summary>
		public double packetLossPercent;

		/// <summary>
		/// True if too much time has passed since the last video/audio buffer arrived.
		/// </summary>
		public Boolean SourceStale;
		/// <summary>
		/// When did the structure last change (set with VallaraLib.DateTime.getCurrentDateTime_us())
		/// </summary>
		public UInt64 lastUpdate_us;

		/// <summary>
		/// Any difference in a flag counts as Significant, even when the numbers differ too.
		/// Numbers alone give NumbersOnly. A null other counts as Significant so that a first
		/// status is always reported.
		/// </summary>
		public ChangeType GetChangeFrom(InputStatus otherStatus)
		{
			if (otherStatus == null) return ChangeType.Significant;

			if(connected != otherStatus.connected ||
				initialized != otherStatus.initialized ||
				playing != otherStatus.playing ||
				ExperiencingVolatility != otherStatus.ExperiencingVolatility ||
				ExperiencingDelay != otherStatus.ExperiencingDelay ||
				ExperiencingPacketLoss != otherStatus.ExperiencingPacketLoss ||
				SourceStale != otherStatus.SourceStale)
			{
				return ChangeType.Significant;
			}
			else if (avgVolatility_us != otherStatus.avgVolatility_us ||
				currentDelay_ms != otherStatus.currentDelay_ms ||
				packetLossPercent != otherStatus.packetLossPercent ||
				lastUpdate_us != otherStatus.lastUpdate_us)
			{
				return ChangeType.NumbersOnly;
			}
			return ChangeType.None;
		}
		/// <summary>
		/// Every field is a value type, so the copy shares no state with the original. A new field
		/// must be added both here and in GetChangeFrom.
		/// </summary>
		public InputStatus Copy()
		{
			return new InputStatus
			{
				avgVolatility_us = this.avgVolatility_us,
				connected = this.connected,
				currentDelay_ms = this.currentDelay_ms,
				ExperiencingDelay = this.ExperiencingDelay,
				ExperiencingPacketLoss = this.ExperiencingPacketLoss,
				ExperiencingVolatility = this.ExperiencingVolatility,
				initialized = this.initialized,
				lastUpdate_us = this.lastUpdate_us,
				packetLossPercent = this.packetLossPercent,
				playing = this.playing,
				SourceStale = this.SourceStale
			};
		}

		public enum ChangeType
		{
			/// <summary>
			/// No change whatsoever
			/// </summary>
			None,

			/// <summary>
			/// Status Numbers changed, but the rest is the same
			/// </summary>
			NumbersOnly,

			/// <summary>
			/// A status change has changed
			/// </summary>
			Significant
		}
	}
}
