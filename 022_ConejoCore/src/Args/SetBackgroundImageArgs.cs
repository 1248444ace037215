/*
 * Holds a BackgroundOption, a file name and a flag to remove the file after copying.
 */
using Fix.Jalvera.Quateza.Common;

namespace ConejoCore.Args
{
	public class SetBackgroundImageArgs
	{
		public BackgroundOption Option
		{
			get;
			set;
		}

		public string FileName
		{ 
			get;
			set; 
		}

		public bool RemoveAfterCopy
		{
			get;
			set;
		}
	}
}
