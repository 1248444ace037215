/*
 * Base holder for one chunk of audio or video bytes and the flags and timing that travel with it.
 * AudioPacket and H264Frame extend it, and H264Frame reads the protected buffer directly. Every
 * member is a plain get/set pair except MediaDataLength and IsHeader, which derive their values
 * from other fields.
 */
using System;

namespace FENVAVEL.Inputs
{
	public class MediaData
	{
		protected byte[] media;
		public byte[] Media
		{
			get { return this.media; }
			set { this.media = value; }
		}

		/// <summary>
		/// A value of -1 means no length was set, so the getter falls back to the buffer size.
		/// </summary>
		protected int mediaDataLength = -1;
		public int MediaDataLength
		{
			// Unset with a 500-byte array gives 500, and unset with a null array gives 0. Set to
			// 300, it gives 300 whatever the array holds.
			get { return (this.mediaDataLength == -1) ? ((this.media != null) ? this.media.Length : 0) : this.mediaDataLength; }
			set { this.mediaDataLength = value; }
		}

		protected int frameNumber;
		public int FrameNumber
		{
			get { return this.frameNumber; }
			set { this.frameNumber = value; }
		}

		/// <summary>
		/// Any negative frame number marks the data as a header, and 0 and above are ordinary
		/// frames.
		/// </summary>
		public bool IsHeader
		{
			get { return this.frameNumber < 0; }
		}


		protected bool isDataComplete;
		public bool IsDataComplete
		{
			get { return this.isDataComplete; }
			set { this.isDataComplete = value; }
		}

		protected bool containsNewSettings;
		public bool ContainsNewSettings
		{
			get { return containsNewSettings; }
			set { containsNewSettings = value; }
		}

		protected bool timestampsValid;
		public bool TimestampsValid
		{
			get { return timestampsValid; }
			set { timestampsValid = value; }
		}

		protected bool baseTimingOnAudio;
		public bool BaseTimingOnAudio
		{
			get { return baseTimingOnAudio; }
			set { baseTimingOnAudio = value; }
		}

		protected bool advanceBufferMode;
		/// <summary>
		/// Should the decoder use a larger amount of data before it begins playback?
		/// </summary>
		public bool AdvanceBufferMode
		{
			get { return advanceBufferMode; }
			set { advanceBufferMode = value; }
		}

		protected bool formatUnsupported;
		public bool FormatUnsupported
		{
			get { return formatUnsupported; }
			set { formatUnsupported = value; }
		}

		protected uint bitRate;
		/// <summary>
		/// Bit rate of the media (units: bits/second)
		/// </summary>
		public uint BitRate
		{
			get { return bitRate; }
			set { bitRate = value; }
		}

		protected double duration;
		public double Duration
		{
			get { return duration; }
			set { duration = value; }
		}

		protected Int64 timeStamp;
		public Int64 TimeStamp
		{
			get { return timeStamp; }
			set { timeStamp = value; }
		}

		protected DateTime ntpTimeStamp;
		public DateTime NTPTimeStamp
		{
			get { return ntpTimeStamp; }
			set { ntpTimeStamp = value; }
		}
	}
}
