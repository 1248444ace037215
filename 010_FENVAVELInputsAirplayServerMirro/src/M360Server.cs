/*
 * Drives the SDK's lifecycle and passes the connection manager's events on to its own subscribers.
 * Start registers the observer, then calls Init, Configure and Start, in that order. Stop calls
 * Stop and then UnInit. Name and password are normalised before use, and each change is pushed at
 * once through Configure. A DisconnectRequested from the manager becomes an SDK DropConnection.
 * SDK calls return a bool, and DoSdk only logs a failure, so later steps still run after an
 * earlier one fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using FENVAVEL.Logging;

namespace FENVAVEL.Inputs.Airplay.Server.Mirroring360
{
    public class M360Server : IServer
    {
        private readonly IM360Sdk _sdk;
        private readonly IConnectionManager _connectionManager;
        private readonly IM360Observer _m360Observer;

        private Name _name;
        private Password _password;

        public event Action<IConnection> ConnectionOpened = _ => { };
        public event Action<IConnection> ConnectionClosed = _ => { };

        public M360Server(IM360Sdk sdk, IConnectionManager connectionManager, IM360Observer m360Observer)
        {
            _sdk = sdk;
            _connectionManager = connectionManager;
            _m360Observer = m360Observer;

            // Empty defaults until Start, SetName or SetPassword supplies real values.
            _name = new Name("");
            _password = new Password("");

            // The lambdas read this server's event when it is raised, so subscribers added later
            // still receive the forwarded connections.
            _connectionManager.ConnectionOpened += c => ConnectionOpened(c);
            _connectionManager.ConnectionClosed += c => ConnectionClosed(c);
            _connectionManager.DisconnectRequested += ConnectionManagerOnDisconnectRequested;
        }

        public void SetName(Name name)
        {
            // Each setter reconfigures the SDK immediately, even before Start has run.
            _name = GetMaxName(name);
            Configure();
        }

        public void SetPassword(Password password)
        {
            _password = GetCleanPassword(password);
            Configure();
        }

        public void Start(Name name, Password password, MacAddress macAddress, Resolution resolution,
            AirplayPort airplayPort)
        {
            _name = GetMaxName(name);
            _password = GetCleanPassword(password);

            Log.Debug("Registering Observer");
            DoSdk(_sdk.RegisterObserver(_m360Observer), "Start");

            // The password is masked as *** in the log.
            Log.Debug("Doing Init with MAC '{0}', Name '{1}', Password '{2}', ResolutionType: {3}, Port: {4}", macAddress, _name, "***", resolution, airplayPort);
            DoSdk(_sdk.Init(macAddress, _name, _password, ConvertResolution(resolution), airplayPort), "Start");

            Configure();

            Log.Debug("Starting");
            DoSdk(_sdk.Start(), "Start");
        }

        public void Stop()
        {
            Log.Debug("Stopping");
            DoSdk(_sdk.Stop(), "Stop");

            Log.Debug("Doing UnInit");
            DoSdk(_sdk.UnInit(), "Stop");
        }

        public IEnumerable<IConnection> GetConnections()
        {
            return _connectionManager.GetConnections();
        }

        private void ConnectionManagerOnDisconnectRequested(DeviceId deviceId)
        {
            DoSdk(_sdk.DropConnection(deviceId), "ConnectionManagerOnDisconnectRequested");
        }

        private void Configure()
        {
            Log.Debug("Setting name to '{0}' and password to '{1}'", _name, "***");
            // Configure always passes RES_1080P, whatever resolution was given to Start.
            DoSdk(_sdk.Configure(M360Resolution.RES_1080P, _name, _password), "Configure");
        }

        private Name GetMaxName(Name name)
        {
            // Truncates to the SDK's limit, e.g. a limit of 10 turns "LivingRoomTV" into
            // "LivingRoom"; shorter names are returned unchanged.
            var maxLength = _sdk.MaxHostNameLength;
            return name.Value.Length > maxLength ? new Name(name.Value.Substring(0, maxLength)) : name;
        }

        private Password GetCleanPassword(Password password)
        {
            // A null password value becomes an empty Password.
            return password.Value == null ? new Password("") : password;
        }

        private M360Resolution ConvertResolution(Resolution res)
        {
            // Casts by numeric value, so Resolution and M360Resolution members must line up.
            return (M360Resolution)res;
        }

        [ExcludeFromCodeCoverage]
        private void DoSdk(bool result, [CallerMemberName] string callerName = null)
        {
            // On false, it logs callerName along with the SDK's GetLastError() and does not throw.
            if (result)
            {
                return;
            }

            Log.Error("'{0}' failed with error {1}", callerName, _sdk.GetLastError());
        }

        private static readonly TraceQueue Log = new TraceQueue(typeof(M360Server));
    }
}
