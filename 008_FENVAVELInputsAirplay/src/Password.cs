/*
 * Gives the password string, passed to IServer's SetPassword and Start, its own type.
 */
using Kleinware.LikeType;

namespace FENVAVEL.Inputs.Airplay
{
	public class Password : LikeType<Password, string>
    {
        public Password(string value)
            : base(value)
        { }
    }
}
