using System;

namespace Calrevel.Runtime.Serialization
{
	/// <summary>
	/// Describes how the items of an array, list or dictionary member are written: the element
	/// names of each item and of a dictionary entry's key and value, the item (value) and key
	/// types, and whether each item carries its own "typename" attribute (StoreType).
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Field | AttributeTargets.Property, Inherited = true)]
	public class RegularXmlArrayAttribute : Attribute
	{
		public RegularXmlArrayAttribute(Type valueType)
		{
			ItemElement = "Item";
			KeyElement = "Key";
			ValueElement = "Value";
			KeyType = typeof(string);
			ValueType = valueType;
		}

		public RegularXmlArrayAttribute(bool storeType)
		{
			ItemElement = "Item";
			KeyElement = "Key";
			ValueElement = "Value";
			StoreType = storeType;
		}

		public string ItemElement { get; set; }

		public string KeyElement { get; set; }

		public string ValueElement { get; set; }

		public Type KeyType { get; set; }

		public Type ValueType { get; set; }

		public bool StoreType { get; set; }
	}
}
