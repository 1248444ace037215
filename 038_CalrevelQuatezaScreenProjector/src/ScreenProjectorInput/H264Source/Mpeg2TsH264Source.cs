/*
 * Wraps an MPEG-2 TS depacketizer that listens on an address and port and passes its H.264 frames
 * on unchanged. Each frame resets a retry counter. Keep-alive expiries without frames raise
 * Stopped from the fifth one in a row onward. Stop only shuts the depacketizer down and does not
 * raise Stopped.
 */
namespace Calrevel.Quateza.ScreenProjector.ScreenProjectorInput.H264Source
{
    using System;
    using System.Net;

    using FENVAVEL.Logging;

    using Ubi.Net.Decode;

    using H264FrameEvent = FENVAVEL.Inputs.H264FrameEventArgs;

    public class Mpeg2TsH264Source : IH264Source
    {
        private static readonly TraceQueue Log = new TraceQueue(typeof(Mpeg2TsH264Source));
        private readonly MP2TH264Depacketizer _depacketizer;
        private int _keepAliveRetryCount;
        private string _name;

        public event Action Stopped = () => { };

        public event Action<H264FrameEvent> FrameAvaliable = c => { };

        public Mpeg2TsH264Source()
        {
            _depacketizer = new MP2TH264Depacketizer(false)
                                {
                                    KeepAliveInterval = 5
                                };
            _depacketizer.H264FrameEvent += _depacketizer_H264FrameEvent;
            _depacketizer.KeepAliveExpired += _depacketizer_KeepAliveExpired;
            _keepAliveRetryCount = 0;
        }

        private void _depacketizer_KeepAliveExpired(object sender, EventArgs e)
        {
            // Counter goes 0→1→2→3→4 over four expiries, each returning early; on the fifth, 4<4
            // fails and Stopped fires.
            if (_keepAliveRetryCount++ < 4)
            {
                return;
            }
            Log.Warn("Dropping '{0}' because we havn't received a frame reciently.", _name);
            Stopped();
        }

        private void _depacketizer_H264FrameEvent(object sender, H264FrameEvent e)
        {
            _keepAliveRetryCount = 0;
            FrameAvaliable(e);
        }

        public void Start(IPAddress address, int port)
        {
            _name = string.Format("{0}:{1}", address, port);
            _depacketizer.Startup(address, port, true);
        }

        public void Stop()
        {
            _depacketizer.Shutdown();
        }
    }
}
