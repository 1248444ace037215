using System;
using System.Collections.Generic;

namespace FENVAVEL.Inputs.Airplay
{
    /// <summary>
    /// The receiving endpoint that advertises itself and produces IConnection instances.
    /// </summary>
    public interface IServer
    {
        /// <summary>
        /// Raised on a new connection. See <c>IConnection</c> for connection events.
        /// A connection may close (with the <c>ConnectionClosed</c> event) for any reason,
        /// after which a new connection is needed for further actions.
        /// </summary>
	    event Action<IConnection> ConnectionOpened;

        /// <summary>
        /// Raised when a connection closes
        /// </summary>
        event Action<IConnection> ConnectionClosed;

        /// <summary>
        /// Changes the advertised name after Start; Start also takes a name.
        /// </summary>
        void SetName(Name name);

        /// <summary>
        /// Changes the password after Start; Start also takes a password.
        /// </summary>
        void SetPassword(Password password);

        /// <summary>
        /// Starts the sink for incoming source connections. Name, password are sent to advertise.
        /// </summary>
        void Start(Name name, Password password, MacAddress macAddress, Resolution resolution, AirplayPort airplayPort);
        /// <summary>
        /// Stops accepting source connections.
        /// </summary>
        void Stop();

        /// <summary>
        /// Gets existing connections.  Over Time you can expect connections "come and go" as
        /// new sources connect and old sources disconnect.
        /// </summary>
        IEnumerable<IConnection> GetConnections();
    }
}
