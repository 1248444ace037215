using System;
using System.Collections.Generic;

namespace Calrevel.Runtime.Serialization
{
	/// <summary>
	/// State kept for one serialize or deserialize pass: the type information of every type met so
	/// far, so the reflection for a type is done once per pass.
	/// </summary>
	public abstract class SerializationState
	{
		private readonly Dictionary<Type, KnownTypeInfo> _knownTypes = new Dictionary<Type, KnownTypeInfo>();

		public KnownTypeInfo GetKnownTypeInfo(Type type)
		{
			if (type == null)
				return null;

			KnownTypeInfo info;
			if (!_knownTypes.TryGetValue(type, out info))
			{
				info = new KnownTypeInfo(type);
				_knownTypes.Add(type, info);
			}
			return info;
		}
	}
}
