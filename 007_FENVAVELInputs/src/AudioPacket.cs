/*
 * Audio media data with the sample rate, sample width, channel count and encoding needed to read
 * it.
 */
namespace FENVAVEL.Inputs
{
	public class AudioPacket : MediaData
	{
		public int SampleRate { get; set; }
		public int BitsPerSample { get; set; }
		public int NumChannels { get; set; }
		public AudioFormat Format { get; set; }

		public enum AudioFormat
		{
			PCM = 0,	// Pulse-code Modulation (16-bit signed integer)
			IEEEFloat,
			Aac,
			MP2H_AAC,
		}
	}
}
