using System;

namespace ValreTro.Net.Rtsp
{
    /// <summary>
    /// A session that was dropped because no request kept it alive within the session timeout.
    /// </summary>
    public class SessionDiedEventArgs : EventArgs
    {
        public SessionDiedEventArgs(int sourceIndex, string sessionId)
        {
            SourceIndex = sourceIndex;
            SessionId = sessionId;
        }

        public int SourceIndex { get; private set; }

        public string SessionId { get; private set; }
    }
}
