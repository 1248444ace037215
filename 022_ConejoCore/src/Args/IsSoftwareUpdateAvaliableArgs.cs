/*
 * Reports whether an update is available, the new version string and an error resource string.
 */
namespace ConejoCore.Args
{
	public class IsSoftwareUpdateAvaliableArgs
	{
		#region Properties

		public bool IsUpdateAvaliable
		{ 
			get; 
			set; 
		}

		public string NewVersion
		{ 
			get; 
			set; 
		}

		public string ErrorResource
		{ 
			get; 
			set; 
		}

		#endregion
	}
}
