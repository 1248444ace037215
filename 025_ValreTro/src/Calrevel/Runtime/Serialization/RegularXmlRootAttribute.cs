using System;

namespace Calrevel.Runtime.Serialization
{
	/// <summary>
	/// The element name a member (or every member of the marked type) is written under, in place
	/// of the member's name.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Field | AttributeTargets.Property, Inherited = true)]
	public class RegularXmlRootAttribute : Attribute
	{
		public RegularXmlRootAttribute(string element)
		{
			Element = element;
		}

		public string Element { get; set; }
	}
}
