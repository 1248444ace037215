/*
 * Holds two Guid lists, AddList and DropList; both stay null unless set.
 */
using System;

using System.Collections.Generic;

namespace ConejoCore.Args
{
	public class ManageMeetingArgs
	{
		#region Properties

		public List<Guid> AddList
		{ 
			get; 
			set; 
		}

		public List<Guid> DropList
		{ 
			get; 
			set; 
		}
		
		#endregion
	}
}
