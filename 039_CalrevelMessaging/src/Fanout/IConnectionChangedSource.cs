using System;

namespace Calrevel.Messaging.Fanout
{
    /// <summary>
    /// Unknown is the default value of this enum. ConnectionFailed and ConnectionLost are separate
    /// values.
    /// </summary>
    public enum ConnectionStatus
    {
        Unknown,
        Connected,
        Disconnected,
        ConnectionFailed,
        ConnectionLost,
        // The touch UI's name for the state before any connection result (nothing raises it).
        Connecting = Unknown
    }

    public interface IConnectionChangedSource
    {
        /// <summary>
        /// Raised with the new status and a text detail.
        /// </summary>
        event Action<ConnectionStatus, string> ConnectionChanged;
    }
}
