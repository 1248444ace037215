/*
 * ValidatePassword deserializes this to get the encrypted password and the session type to check.
 */
using Fix.Jalvera.Quateza.Common;

namespace ConejoCore.Args
{
	public class ValidatePasswordArgs
	{
		public string EncryptedPassword
		{
			get;
			set;
		}

		public SecuritySessionType sessionType
		{
			get;
			set;
		}
	}
}
