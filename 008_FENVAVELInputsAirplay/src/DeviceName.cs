/*
 * Gives the IConnection name string its own type, distinct from Name.
 */
using Kleinware.LikeType;
namespace FENVAVEL.Inputs.Airplay
{
    public class DeviceName : LikeType<DeviceName, string>
    {
        public DeviceName(string value)
            : base(value)
        { }
    }
}
