using System;

namespace Calrevel.Runtime.Serialization
{
	/// <summary>
	/// Marks a member or type as written (true) or skipped (false) by the RegularXmlSerializer.
	/// Default is the text a base-type member takes when its stored value cannot be read.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Field | AttributeTargets.Property, Inherited = true)]
	public class RegularXmlSerializableAttribute : Attribute
	{
		public RegularXmlSerializableAttribute(bool serializable)
		{
			Serializable = serializable;
		}

		public bool Serializable { get; set; }

		public string Default { get; set; }
	}
}
