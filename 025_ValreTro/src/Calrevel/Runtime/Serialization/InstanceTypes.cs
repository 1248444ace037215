namespace Calrevel.Runtime.Serialization
{
	/// <summary>
	/// How a value is written: as text (BaseType), as the members of a struct or class, or as the
	/// items of an array, list or dictionary (see TypeConverter.InstanceType).
	/// </summary>
	public enum InstanceTypes
	{
		None,
		BaseType,
		Struct,
		ReferenceType,
		Array,
		List,
		Dictionary
	}
}
