using Kleinware.LikeType;

namespace FENVAVEL.Inputs.Airplay
{
    /// <summary>
    /// The MAC Address of this device, in string format without colons i.e. 222222222222
    /// </summary>
    public class MacAddress : LikeType<MacAddress,string>
    {
        /// <summary>
        /// Value must be the MAC in string form with no colons; the wrapper does not check the
        /// format.
        /// </summary>
        public MacAddress(string value) : base(value)
        { }
    }
}
