using System;
using System.Linq;
using System.Reflection;

namespace Calrevel.Runtime.Serialization
{
	/// <summary>
	/// What the serializer needs to know about a type, worked out once per type: whether the type
	/// is written at all (not marked [RegularXmlSerializable(false)]) and the public instance fields
	/// and non-indexed properties that are written and read as its child elements.
	/// </summary>
	public class KnownTypeInfo
	{
		public KnownTypeInfo(Type type)
		{
			Type = type;
			IsRegularXmlSerializable = XmlSerializationUtility.IsSerializable(null, type, false);
			TypeMembers = type.GetMembers(XmlSerializationUtility.DefaultMemberBinding)
				.Where(m => m.MemberType == MemberTypes.Field
					|| (m.MemberType == MemberTypes.Property && ((PropertyInfo)m).GetIndexParameters().Length == 0))
				.ToArray();
		}

		public Type Type { get; private set; }

		public bool IsRegularXmlSerializable { get; private set; }

		public MemberInfo[] TypeMembers { get; private set; }
	}
}
