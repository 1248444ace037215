/*
 * Holds a name and an IP address string, both null until set.
 */
using Fix.Jalvera.Quateza.Common;


namespace ConejoCore.Args
{
	public class NoMultiSiteLicenseArgs
	{
		#region Properties

		public string Name
		{
			get;
			set;
		}

		public string IPAddress
		{
			get;
			set;
		}

		#endregion
	}
}
