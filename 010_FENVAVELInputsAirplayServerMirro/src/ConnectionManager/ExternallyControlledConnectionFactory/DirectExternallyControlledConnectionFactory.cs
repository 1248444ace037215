/*
 * Creates DirectExternallyControlledConnection objects numbered from a counter kept by each
 * factory instance, and Release does nothing with what it is given.
 */
using FENVAVEL.Inputs.Airplay.Server.Mirroring360.ConnectionManager;
using FENVAVEL.Inputs.Airplay.Server.Mirroring360.ConnectionManager.ExternallyControlledConnection;

namespace FENVAVEL.Inputs.Airplay.Server.Mirroring360.ConnectionManager.ExternallyControlledConnectionFactory
{
    public class DirectExternallyControlledConnectionFactory : IExternallyControlledConnectionFactory
    {
        private int _id;

        public DirectExternallyControlledConnectionFactory()
        {
            _id = 1;
        }

        public IExternallyControlledConnection Make(DeviceId deviceId, DeviceName name, string deviceModel, string deviceOSBuildVersion)
        {
            // Post-increment hands out the current value before raising it, so the first Make gets
            // ObjectId 1, the second 2, and so on.
            return new DirectExternallyControlledConnection(deviceId, name, deviceModel, deviceOSBuildVersion, _id++);
        }

        public void Release(IExternallyControlledConnection connection)
        {
        }
    }
}
