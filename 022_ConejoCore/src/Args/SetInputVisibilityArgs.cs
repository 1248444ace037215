/*
 * ToggleInputVisibility deserializes this from JSON to get an input's Guid and visibility flag.
 */
using System;
using Fix.Jalvera.Quateza;

namespace ConejoCore.Args
{
	public class SetInputVisibilityArgs
	{
		public Guid InputID
		{ 
			get;
			set; 
		}

		public bool IsVisible
		{
			get;
			set;
		}
	}
}
