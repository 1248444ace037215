/*
 * Describes a Miracast connection: connected flag, interface address, port and device name.
 */
namespace ConejoCore.Args
{
	public class MiracastConnectionArgs
	{
		public bool IsConnected
		{
			get;
			set;
		}

		public string InterfaceAddress
		{
			get;
			set;
		}

		public int Port
		{
			get;
			set;
		}

		public string DeviceName
		{
			get;
			set;
		}
	}
}
