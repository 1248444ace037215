/*
 * Carries a duration, a SecuritySessionState reason and an encrypted password string for a session
 * change.
 */
using Fix.Jalvera.Quateza.Common;

namespace ConejoCore.Args
{
	public class SecureSessionStateChangedArgs
	{
		#region Properties
		public int Duration
		{
			get;
			set;
		}

		public SecuritySessionState Reason
		{
			get;
			set;
		}

		public string EncryptedPassword
		{ 
			get;
			set;
		}

		#endregion
	}
}
