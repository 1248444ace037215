/*
 * Typed string identifier that connections are matched by on device callbacks.
 */
namespace FENVAVEL.Inputs.Airplay.Server.Mirroring360
{
    public class DeviceId : Kleinware.LikeType.LikeType<DeviceId, string>
    {
        public DeviceId(string id) : base(id)
        {
        }
    }
}
