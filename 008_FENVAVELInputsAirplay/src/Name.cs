using Kleinware.LikeType;

namespace FENVAVEL.Inputs.Airplay
{
    /// <summary>
    /// The name of this device to advertise, i.e. "Main Conference Room"
    /// </summary>
    public class Name : LikeType<Name, string>
    {
        /// <summary>
        /// Wrapper keeps the advertised name from being confused with DeviceName or Password
        /// strings.
        /// </summary>
        public Name(string value) 
            : base(value)
        { }
    }
}
