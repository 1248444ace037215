/*
 * Distinct LikeType over an int; the constructor passes the value to the base.
 */
using Kleinware.LikeType;

namespace FENVAVEL.Inputs.Airplay.AirplayInput
{
    public class RotationAngle : LikeType<RotationAngle, int>
    {
        public RotationAngle(int value) : base(value)
        {
        }
    }
}
