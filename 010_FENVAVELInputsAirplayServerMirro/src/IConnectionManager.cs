/*
 * Exposes notifications for connections opening and closing, disconnect requests, and the list of
 * current connections.
 */
using System; 
using System.Collections.Generic;
using FENVAVEL.Inputs.Airplay.Server.Mirroring360.ConnectionManager;

namespace FENVAVEL.Inputs.Airplay.Server.Mirroring360
{
    public interface IConnectionManager
    {
        event Action<IConnection> ConnectionOpened;
        event Action<IConnection> ConnectionClosed;
        /// <summary>
        /// Unlike the other two events, this one carries only the DeviceId rather than the
        /// connection.
        /// </summary>
        event Action<DeviceId> DisconnectRequested;
        IEnumerable<IConnection> GetConnections();
    }
}
