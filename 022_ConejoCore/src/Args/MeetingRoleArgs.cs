/*
 * Pairs an integer role type ID with a role type string.
 */
namespace ConejoCore.Args
{
	public class MeetingRoleArgs
	{
		#region Properties

		public int RoleTypeID
		{
			get;
			set;
		}

		public string RoleTypeString
		{ 
			get;
			set; 
		}
		
		#endregion
	}
}
