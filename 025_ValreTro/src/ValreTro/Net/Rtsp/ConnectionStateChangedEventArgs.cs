using System;

namespace ValreTro.Net.Rtsp
{
    /// <summary>
    /// Raised by RtspClient.ConnectionStateChanged when the connection to the video server
    /// changes.
    /// </summary>
    public class ConnectionStateChangedEventArgs : EventArgs
    {
    }
}
