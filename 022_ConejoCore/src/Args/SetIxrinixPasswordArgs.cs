/*
 * Holds an encrypted password string and an integer duration, both settable.
 */
using Fix.Jalvera.Quateza.Common;

namespace ConejoCore.Args
{
	public class SetIxrinixPasswordArgs
	{
		#region Properties
		public string EncryptedPassword
		{ 
			get;
			set;
		}

		public int Duration
		{
			get;
			set;
		}

		#endregion
	}
}
