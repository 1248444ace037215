using System;

namespace Calrevel.Runtime.Serialization
{
	/// <summary>
	/// With StoreType set, a member's element carries the "typename" of the value it holds, so a
	/// subclass instance reads back as that subclass.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, Inherited = true)]
	public class RegularXmlInstanceAttribute : Attribute
	{
		public RegularXmlInstanceAttribute(bool storeType)
		{
			StoreType = storeType;
		}

		public bool StoreType { get; set; }
	}
}
