/*
 * Controls the mirroring SDK: observer registration, setup with host settings, start and stop,
 * dropping a device and reconfiguring. Operations report success as a bool, and GetLastError gives
 * the error code.
 */
namespace FENVAVEL.Inputs.Airplay.Server.Mirroring360
{
    public interface IM360Sdk
    {
        bool RegisterObserver(IM360Observer m360Observer);
        int MaxPasswordLength { get; }
        int MaxHostNameLength { get; }
        /// <summary>
        /// hostName and password lengths are bounded by MaxHostNameLength and MaxPasswordLength.
        /// </summary>
        bool Init(MacAddress macAddress, Name hostName, Password password, M360Resolution resolution, AirplayPort airplayPort);
        bool UnInit();
        bool Start();
        bool Stop();
        bool DropConnection(DeviceId deviceId);
        bool Configure(M360Resolution resolution, Name name, Password password);
        M360Error GetLastError();
    }
}
