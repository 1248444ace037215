/*
 * Keeps one IAirplayInput per open server connection. When the server opens a connection, the
 * factory makes an input, the provider subscribes to its Disconnected, lists it and raises
 * InputAdded. The input leaves the list either when the server closes its connection or when it
 * reports a disconnect, whichever comes first; both paths go through
 * RemoveInput_CallWithLockedInputs. Every access to the list happens under a lock on _inputs, and
 * InputAdded and InputRemoved are raised while that lock is held. Startup starts the server with
 * the MAC address from the provider and marks it running.
 */
using System.Collections.Generic;
using System.Linq;
using FENVAVEL.Logging;

namespace FENVAVEL.Inputs.Airplay
{
    public class AirplayInputProvider : IInputProvider
    {
        private static readonly TraceQueue Log = new TraceQueue(typeof(AirplayInputProvider));

        private readonly IServer _server;
        private readonly IAirplayInputFactory _airplayInputFactory;
        private readonly IMacAddressProvider _macAddressProvider;
        private readonly List<IAirplayInput> _inputs;

        public bool IsRunning { get; private set; }
        public bool AllowNewInputs { get; set; }

        public event InputAddedHandler InputAdded = (a, b) => { };
        public event InputRemovedHandler InputRemoved = (a, b) => { };

        public AirplayInputProvider(IServer server, IAirplayInputFactory airplayInputFactory, IMacAddressProvider macAddressProvider)
        {
            _server = server;
            _airplayInputFactory = airplayInputFactory;
            _macAddressProvider = macAddressProvider;
            _inputs = new List<IAirplayInput>();
            _server.ConnectionOpened += ServerOnConnectionOpened;
            _server.ConnectionClosed += ServerOnConnectionClosed;
        }

        public bool Startup()
        {
            MacAddress macAddress = _macAddressProvider.GetMacAddress();
            // The server starts under fixed defaults with automatic resolution; SetName and
            // SetPassword can change the name and password afterwards.
            _server.Start(new Name("Ixrinix"), new Password(""), macAddress, Resolution.Automatic, new AirplayPort(47000));
            IsRunning = true;
            return true;
        }

        public void Shutdown()
        {
            _server.Stop();
            IsRunning = false;
        }

        public void SetName(string name)
        {
            _server.SetName(new Name(name));
        }

        public void SetPassword(string password)
        {
            _server.SetPassword(new Password(password));
        }

        /// <summary>
        /// Returns a copy of the list taken under the lock, so callers can enumerate it while a
        /// connection opens or closes on another thread.
        /// </summary>
        public IEnumerable<IInput> GetCurrentInputs()
        {
            lock (_inputs)
            {
                return _inputs.ToList();
            }
        }

        public void AddMembershipIntoMGrp(System.Net.IPAddress groupAddress)
        {
        }

        public void DropMembershipFromMGrp(System.Net.IPAddress groupAddress)
        {
        }

        private void ServerOnConnectionOpened(IConnection connection)
        {
            lock (_inputs)
            {
                // Creation, subscription and listing happen in one locked step, so a close for
                // this connection cannot be handled before the input is listed.
                IAirplayInput input = _airplayInputFactory.Make(connection);
                input.Disconnected += InputOnDisconnected;
                _inputs.Add(input);
                InputAdded(this, input);
            }
        }

        /// <summary>
        /// The close of the same connection may have removed the input while this event waited for
        /// the lock; then there is nothing left to remove.
        /// </summary>
        private void InputOnDisconnected(IAirplayInput airplayInput)
        {
            lock (_inputs)
            {
                if (_inputs.Contains(airplayInput))
                {
                    RemoveInput_CallWithLockedInputs(airplayInput);
                }
            }
        }

        private void ServerOnConnectionClosed(IConnection connection)
        {
            lock (_inputs)
            {
                // Finds the input by asking each one whether it uses the connection; the first
                // that says yes is removed.
                IAirplayInput input = _inputs.FirstOrDefault(i => i.IsUsingConnection(connection));
                if (input == null)
                {
                    // This can happen when the input already left through its own Disconnected
                    // event.
                    Log.Warn("Unknown connection closed: {0}", connection);
                    return;
                }

                RemoveInput_CallWithLockedInputs(input);
            }
        }

        private void RemoveInput_CallWithLockedInputs(IAirplayInput input)
        {
            // Releases through the factory, then unlists and unsubscribes, so a later Disconnected
            // from this input is no longer handled; callers must hold the lock.
            _airplayInputFactory.Release(input);
            _inputs.Remove(input);
            input.Disconnected -= InputOnDisconnected;
            InputRemoved(this, input);
        }
    }
}
