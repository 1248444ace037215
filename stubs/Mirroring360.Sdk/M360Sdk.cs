// STAND-IN: the native screen-mirroring receiver SDK (the Mirroring360 host program with its Bonjour
// advertisement and the mirroring protocol) behind FENVAVEL.Inputs.Airplay.Server.Mirroring360.IM360Sdk. Nothing
// is advertised and no sender can reach it: it keeps what the adapter hands it (observer, MAC, name, password,
// resolution, port, started or not) and the Observer that a caller raises the SDK's callbacks on. Calls before
// Init fail with M360_E_NOTINITIALIZED, as the SDK's error codes describe; dropping a connection reports the
// device disconnected to the observer, as the SDK does once it has closed it.
using FENVAVEL.Inputs.Airplay;
using FENVAVEL.Inputs.Airplay.Server.Mirroring360;

namespace Mirroring360.Sdk
{
    public class M360Sdk : IM360Sdk
    {
        private M360Error _lastError = M360Error.M360_E_SUCCESS;

        /// <summary>
        /// The observer the adapter registered; the SDK's callbacks are raised on it.
        /// </summary>
        public IM360Observer Observer { get; private set; }

        public bool IsInitialized { get; private set; }
        public bool IsStarted { get; private set; }
        public MacAddress MacAddress { get; private set; }
        public Name Name { get; private set; }
        public Password Password { get; private set; }
        public M360Resolution Resolution { get; private set; }
        public AirplayPort Port { get; private set; }

        /// <summary>
        /// The advertised name is one DNS label (at most 63 bytes); the password is held to the
        /// same length.
        /// </summary>
        public int MaxPasswordLength
        {
            get { return 63; }
        }

        public int MaxHostNameLength
        {
            get { return 63; }
        }

        public bool RegisterObserver(IM360Observer m360Observer)
        {
            Observer = m360Observer;
            return Succeed();
        }

        public bool Init(MacAddress macAddress, Name hostName, Password password, M360Resolution resolution, AirplayPort airplayPort)
        {
            MacAddress = macAddress;
            Name = hostName;
            Password = password;
            Resolution = resolution;
            Port = airplayPort;
            IsInitialized = true;
            return Succeed();
        }

        public bool UnInit()
        {
            if (!IsInitialized)
            {
                return Fail(M360Error.M360_E_NOTINITIALIZED);
            }
            IsInitialized = false;
            return Succeed();
        }

        public bool Start()
        {
            if (!IsInitialized)
            {
                return Fail(M360Error.M360_E_NOTINITIALIZED);
            }
            IsStarted = true;
            return Succeed();
        }

        public bool Stop()
        {
            if (!IsInitialized)
            {
                return Fail(M360Error.M360_E_NOTINITIALIZED);
            }
            IsStarted = false;
            return Succeed();
        }

        public bool DropConnection(DeviceId deviceId)
        {
            if (!IsStarted)
            {
                return Fail(M360Error.M360_E_NOTINITIALIZED);
            }
            Observer.OnDeviceDisconnected(deviceId);
            return Succeed();
        }

        public bool Configure(M360Resolution resolution, Name name, Password password)
        {
            if (!IsInitialized)
            {
                return Fail(M360Error.M360_E_NOTINITIALIZED);
            }
            Resolution = resolution;
            Name = name;
            Password = password;
            return Succeed();
        }

        public M360Error GetLastError()
        {
            return _lastError;
        }

        private bool Succeed()
        {
            _lastError = M360Error.M360_E_SUCCESS;
            return true;
        }

        private bool Fail(M360Error error)
        {
            _lastError = error;
            return false;
        }
    }
}
