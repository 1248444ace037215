/*
 * Holds one meeting stream preset, its encoding bit rate, frame rate and maximum resolution width,
 * set together by the constructor and settable afterwards.
 */
namespace Fix.Jalvera.Quateza.Common
{
    public class MeetingPreset
    {
        public MeetingPreset(int bitRate, int frameRate, int resolutionMaxWidth)
        {
            this.EncodingBitRate = bitRate;
            this.FrameRate = frameRate;
            this.ResolutionMaxWidth = resolutionMaxWidth;
        }

        public int EncodingBitRate { get; set; }
        public int FrameRate { get; set; }
        public int ResolutionMaxWidth { get; set; }
    }
}
