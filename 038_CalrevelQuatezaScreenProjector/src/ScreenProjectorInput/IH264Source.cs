/*
 * Contract for an H.264 frame source that starts on an address and port, raising frames and a stop
 * notification.
 */
namespace Calrevel.Quateza.ScreenProjector.ScreenProjectorInput
{
    using System;
    using System.Net;

    using FENVAVEL.Inputs;

    public interface IH264Source
    {
        event Action Stopped;

        event Action<H264FrameEventArgs> FrameAvaliable;

        void Start(IPAddress address, int port);

        void Stop();
    }
}
