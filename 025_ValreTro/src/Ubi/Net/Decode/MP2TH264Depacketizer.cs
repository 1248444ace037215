using System;
using FENVAVEL.Inputs;
using ValreTro.Net.Decode;

namespace Ubi.Net.Decode
{
    /// <summary>
    /// Takes the H.264 stream of an MPEG-2 transport stream over UDP and raises each PES packet's
    /// payload (one access unit, Annex B) as a frame with its 90 kHz time stamp.
    /// </summary>
    public class MP2TH264Depacketizer : MP2TDepacketizerBase
    {
        private const byte StreamTypeH264 = 0x1B;

        private int _frameNumber;

        public event EventHandler<H264FrameEventArgs> H264FrameEvent = (s, e) => { };

        public MP2TH264Depacketizer(bool restartOnKeepAliveExpiration) : base(StreamTypeH264)
        {
            RestartOnKeepAliveExpiration = restartOnKeepAliveExpiration;
        }

        protected override void OnPesPacket(byte[] payload, long timeStamp, bool isComplete)
        {
            var frame = new H264Frame
                            {
                                Media = payload,
                                TimeStamp = timeStamp,
                                FrameNumber = _frameNumber++,
                                IsDataComplete = isComplete
                            };
            H264FrameEvent(this, new H264FrameEventArgs { h264Frame = frame });
        }
    }
}
