/*
 * Builds a connection from the device details given at connect time and takes it back through
 * Release.
 */
using FENVAVEL.Inputs.Airplay.Server.Mirroring360.ConnectionManager.ExternallyControlledConnection;

namespace FENVAVEL.Inputs.Airplay.Server.Mirroring360.ConnectionManager
{
    public interface IExternallyControlledConnectionFactory
    {
        IExternallyControlledConnection Make(DeviceId deviceId, DeviceName name, string deviceModel, string deviceOSBuildVersion);
        void Release(IExternallyControlledConnection connection);
    }
}
