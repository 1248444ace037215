/*
 * Holds an integer response type plus ID and IP strings for a received message.
 */
namespace ConejoCore.Args
{
	public class GenericMessageReceivedArgs
	{
		#region Properties

		public int ResponseType 
		{ 
			get; 
			set; 
		}

		public string ID
		{ 
			get; 
			set; 
		}

		public string IP
		{ 
			get; 
			set; 
		}

		#endregion
	}
}
