using System;
using ValreTro.Net.Rtsp.Request;
using ValreTro.Net.Rtsp.Response;

namespace ValreTro.Net.Rtsp
{
    /// <summary>
    /// A parsed request and the reply of the matching type for the handler to fill. The source
    /// index, the A/V/U query flags and the URI are the request's own.
    /// </summary>
    public class ReceivedRtspRequestEventArgs : EventArgs
    {
        public ReceivedRtspRequestEventArgs(RtspRequest request, RtspResponse response)
        {
            Request = request;
            Response = response;
        }

        public RtspRequest Request { get; private set; }

        public RtspResponse Response { get; private set; }

        public int SourceIndex { get { return Request.SourceIndex; } }

        public bool VideoOn { get { return Request.VideoOn; } }

        public bool AudioOn { get { return Request.AudioOn; } }

        public bool Unicast { get { return Request.Unicast; } }

        /// <summary>
        /// The request URI without its query string.
        /// </summary>
        public string Uri { get { return Request.Uri; } }
    }
}
