using System;
using System.Xml;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using FENVAVEL.Logging;

namespace Calrevel.Runtime.Serialization
{
	/// <summary>
	/// Utility Class for Base Serialization of Data Members into Xml using Reflection
	/// </summary>
	public class XmlSerializationUtility
	{
        /// <summary>static list of type name parameters that are removed when resolving stored type names </summary>
        private static readonly List<string> typeParameterRemoveList = new List<string> { "Version=", "PublicKeyToken=" };
        /// <summary>
        /// Default Binding Flags for Members
        /// </summary>
        public const BindingFlags DefaultMemberBinding = BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public | BindingFlags.SetField | BindingFlags.SetProperty;

		/// <summary>
		/// Read Instance Tree from XmlNode
		/// </summary>
		public static object ReadInstance(DeserializerState state, XmlNode Node, Type Instance, bool ThrowErrors)
		{
			object ReturnValue;

		    try
		    {
		        // Assembly.CreateInstance needs a public parameterless constructor and returns
		        // null when the name is not found in that assembly.
		        ReturnValue = Instance.Assembly.CreateInstance(Instance.FullName);
		    }
		    catch (Exception ex)
		    {
		        if (ThrowErrors)
		        {
		            throw ex;
		        }
		        return null;
		    }

		    // With ThrowErrors off, a partly filled instance is still returned when reading its
		    // members fails.
		    try
		    {
		        ReadInstance(state, Node, ReturnValue, ThrowErrors);
		    }
		    catch (Exception ex)
		    {
		        if (ThrowErrors)
		        {
		            throw ex;
		        }
		    }
			return ReturnValue;
		}

		/// <summary>
		/// Read Instance Tree from XmlNode
		/// </summary>
		public static void ReadInstance(DeserializerState state, XmlNode Node, object Instance, bool ThrowErrors)
		{
			try
			{
				Type T = Instance.GetType();
                var knownTypeInfo = state.GetKnownTypeInfo(T);
                // When knownTypeInfo is null or reports IsRegularXmlSerializable false, the
                // instance is returned unchanged.
                if (knownTypeInfo == null || !knownTypeInfo.IsRegularXmlSerializable)
                { 
                    // not serializable, so skip it
                    return;
                }

			    foreach(MemberInfo Member in knownTypeInfo.TypeMembers)
				{
					switch(Member.MemberType)
					{
						case MemberTypes.Property:
						case MemberTypes.Field:
							ReadMember(state, Node, Member, Instance, ThrowErrors);
							break;
					}
				}
			}
			catch (Exception ex)
			{
				if (ThrowErrors)
				{
					throw ex;
				}
			}
		}

		/// <summary>
		/// Read Value according to MemberInfo without extended attribute information provided by RegularXmlArrayAttribute or RegularXmlSerializable
		/// </summary>
		public static void ReadMember(DeserializerState state, XmlNode Node, MemberInfo Member, object Instance, bool ThrowErrors)
		{
            if (Member.Name.StartsWith("."))
            {
                return; // there's no point in even trying to deserialize a compiler generated member
            }

			InstanceTypes MemberInstanceType = InstanceTypes.None;
			Type MemberType = null;
			object MemberInstance = null;

			switch(Member.MemberType)
			{
                #region Fields
			    case MemberTypes.Field:
					FieldInfo F = (FieldInfo) Member;
					if (F.IsInitOnly || F.IsLiteral)
					{ 
						// don't serialize ReadOnly objects (fields marked as readonly or constant)
						return;
					}
                    // Base-type and struct fields are read anew. Other fields keep their current
                    // object so it can be filled in place.
                    MemberType = F.FieldType;
                    MemberInstanceType = TypeConverter.InstanceType(F.FieldType);
                    switch (MemberInstanceType)
                    {
                        case InstanceTypes.BaseType:
                        case InstanceTypes.Struct:
                            // Always create new instances
                            break;
                        default:
                            MemberInstance = F.GetValue(Instance);
					        break;
					}
					break;
                #endregion

                #region Properties
			    case MemberTypes.Property:
					PropertyInfo P = (PropertyInfo) Member;
					// Read-only properties of class type are still read, since their existing
					// instance can be filled in place. Read-only value-type properties have
					// nothing to fill and are skipped.
					if (!P.CanWrite && !P.PropertyType.IsClass)
					{ 
						// don't serialize ReadOnly objects (properties marked as readonly or constant)
						return; // get it outta here!
					}
                    MemberType = P.PropertyType;
					MemberInstanceType = TypeConverter.InstanceType(P.PropertyType);
                    switch (MemberInstanceType)
                    {
                        case InstanceTypes.BaseType:
                        case InstanceTypes.Struct:
							// Always create new instances
                            break;

                        default:
							// We need to retrieve the current value of the ReferenceTypes because they are created in other than the required "default manner"
							//   (i.e., the normal behavior is to create and assign to a CLASS TYPE property automagically, but in our implementation, 
							//   the CLASS TYPE instance is created explicitly by the serializer wishing to hold the values)
							try
							{
                                // A property whose every accessor takes parameters is an indexer.
                                // GetValue with no index arguments cannot read it.
                                if (!P.GetAccessors().Any(accessor => accessor.GetParameters().Length == 0)) //is it indexed?
                                {
                                    return;
                                }

								MemberInstance = P.GetValue(Instance, null);
								if (!P.CanWrite && MemberInstance == null)
								{ 
									// then don't serialize; the property is not present in the instance to deserialize into.
                                    return; // get it outta here!
								}
							}
							catch (Exception ex)
							{
								// Failures while reading the current value are only traced, even
								// with ThrowErrors set. The member is then read with a null
								// MemberInstance and, if writable, assigned a new value.
								TraceQueue.TraceOld(string.Format( "{0} occurred while deserializing {1} property on {2}: {3}",ex.GetType().Name,P.Name,Instance.GetType().Name,ex.Message),TracingLevel.MEDIUM);
							}
							break;
                    }
					break;
                #endregion


                default:
                    return;
            }


			if(MemberType == null)
			{ 
				// then don't serialize unknown type!
				return; // get it outta here!
			}

			if(!IsSerializable(Member, MemberType, ThrowErrors))
			{ 
				// then don't serialize!
				return; // get it outta here!
			}


			// Only a direct child element is matched. A missing element leaves the member at its
			// current value.
			XmlNode ValueNode = Node.SelectSingleNode("./" + GetMemberElementName(Member, MemberType, ThrowErrors));

			if(ValueNode == null)
			{ // if this class type has not been serialized ever (as in... it doesn't really exist)...
				return;
			}

			XmlAttribute TypeNameAttribute = ValueNode.Attributes["typename"];
			if(TypeNameAttribute != null)
			{
				// With ThrowErrors off, an unresolvable name or a type not assignable to the
				// member yields null, and the member is skipped.
				Type TypeByName = ResolveStoredType(TypeNameAttribute.Value, MemberType, ThrowErrors);
				if(TypeByName == null)
				{ // then don't deserialize the value!
					return; // get it outta here!
				}
				else if(!TypeByName.Equals(MemberType))
				{ // using the representation of MemberType from the TypeName is... useful for child types
					// The stored subtype replaces the declared type for the rest of this read. The
					// new instance is assigned to the member before its contents are read, and
					// since MemberInstance is then non-null, the assignment at the end is skipped
					// unless the member is an array.
					MemberType = TypeByName;
					try
					{
						// We need to create a new one, because the stored type differs from the declared member type
						ConstructorInfo DefaultConstructor = MemberType.GetConstructor(new Type[0]);
						if(DefaultConstructor == null)
						{
							if(ThrowErrors)
							{
								throw new NotSupportedException("Type cannot be deserialized because no default constructor is available: " + MemberType.Name);
							}
							return;
						}
						else
						{
							// Call the constructor, and assign the member instance to the new one 
							MemberInstance = DefaultConstructor.Invoke(null);

							// make sure to set the member on the parent class
						    var fieldInfo = Member as FieldInfo;
						    if (fieldInfo != null)
						    {
						        fieldInfo.SetValue(Instance, MemberInstance);
						    }
						    else
							{
							    var propertyInfo = Member as PropertyInfo;
							    if (propertyInfo != null)
							    {
							        propertyInfo.SetValue(Instance, MemberInstance, null);
							    }
							}
						}
					}
					catch(Exception ex)
					{
						TraceQueue.TraceOld(String.Format("{0} generating type: {1}. {2}", ex.GetType().Name, MemberType.Name, ex.Message), TracingLevel.MEDIUM);
						if(ThrowErrors)
						{
							throw;
						}
					}
				}
			}

			object Value = null;
			try
			{
				Value = ReadValue(state, ValueNode, MemberType, Member, ref MemberInstance, ThrowErrors);
			}
			catch(Exception ex)
			{
				// Only a member carrying RegularXmlSerializableAttribute whose type is a base type
				// falls back to the attribute's Default text. With ThrowErrors the original
				// exception is still thrown afterwards; without it the default is assigned below,
				// and any other member kind is left unchanged.
				object[] Attributes = Member.GetCustomAttributes(typeof(RegularXmlSerializableAttribute), true);
				if(Attributes == null || Attributes.Length == 0)
				{ // there were no default attributes
					
					if(ThrowErrors)
					{
						throw ex;
					}
					else
					{
						return;
					}
				}

				RegularXmlSerializableAttribute AttributeObject = (RegularXmlSerializableAttribute) Attributes[0];

				if(MemberInstanceType == InstanceTypes.BaseType)
				{ // if there was a baseobject, and no value was there on deserialization
					try
					{
						Value = ReadBaseType(AttributeObject.Default, MemberType,  ThrowErrors);
					}
					catch(Exception ex2)
					{
						if(ThrowErrors)
						{
							throw ex2;
						}
						return;
					}
				}
				if(ThrowErrors)
				{
					throw ex;
				}
				if(MemberInstanceType != InstanceTypes.BaseType)
				{
					return;
				}
			}

			// Reference-type members that already held an instance were filled in place, so they
			// are only assigned when they started out null. Base-type and struct members leave
			// MemberInstance null above, so they are assigned here.
			switch(Member.MemberType)
			{
                #region Fields
			    case MemberTypes.Field:
					if(MemberInstance == null || MemberInstanceType == InstanceTypes.Array)
					{
						// We need to create assign it since it was null on input, or since arrays are always read anew...
						((FieldInfo)Member).SetValue(Instance, Value);
					}
					break;
                #endregion

                #region Properties
			    case MemberTypes.Property:
					PropertyInfo P = (PropertyInfo) Member;
					if((MemberInstance == null || MemberInstanceType == InstanceTypes.Array) && P.CanWrite)
					{ 
						// We need to create assign it since it was null on input, or since arrays are always read anew...
						P.SetValue(Instance, Value, null);
					}
					break;
                #endregion
            }
		}

		/// <summary>
		/// Read Value according to MemberInfo
		/// </summary>
		public static object ReadValue(DeserializerState state, XmlNode Node, Type ValueType, MemberInfo Member, ref object Instance, bool ThrowErrors)
		{
			switch(TypeConverter.InstanceType(ValueType))
			{
				case InstanceTypes.BaseType:
					return ReadBaseType(state, Node, ValueType, ThrowErrors);
				case InstanceTypes.Dictionary:
					return ReadDictionary(state, Node, ValueType, Member, ref Instance, ThrowErrors);
				case InstanceTypes.List:
					return ReadList(state,Node, ValueType,  Member, ref Instance, ThrowErrors);
				case InstanceTypes.Array:
					return ReadArray(state, Node, Member, ThrowErrors);
				case InstanceTypes.ReferenceType:
					if(Instance != null)
					{ 
						// if we have provided it, then populate it instead of creating...
						// its up to the callee to assign this to...
						ReadInstance(state, Node, Instance, ThrowErrors);
						return Instance;
					}
					else
					{
						return ReadInstance(state, Node, ValueType, ThrowErrors);
					}
				// A struct passed in is a boxed copy. It is filled and returned, and the caller
				// has to store it back.
				case InstanceTypes.Struct:
					if(Instance != null)
					{ 
						// if we have provided it, then populate it instead of creating...
						// its up to the callee to assign this to...
						ReadInstance(state, Node, Instance, ThrowErrors);
						return Instance;
					}
					else
					{
						return ReadInstance(state, Node, ValueType, ThrowErrors);
					}

				// Instance kinds not handled here read as null.
				default:
					return null;
			}
		}

		/// <summary>
		/// Read ScmXmlNode node value as Type (BaseType)
		/// </summary>
		public static object ReadBaseType(DeserializerState state,XmlNode Node, Type ValueType, bool ThrowErrors)
		{
			return ReadBaseType(Node.InnerText, ValueType, ThrowErrors);
		}

		/// <summary>
		/// Read ScmXmlNode node value as Type (BaseType)
		/// </summary>
		public static object ReadBaseType(string NodeValue, Type ValueType, bool ThrowErrors)
		{
			return TypeConverter.FromString(ValueType, NodeValue);
		}

		/// <summary>
		/// Read ScmXmlNode node value as Type Key,Value pairs (Dictionary of BaseType, Reference (Struct/Class), or List)
		/// </summary>
		public static object ReadDictionary(DeserializerState state, XmlNode Node, Type ValueType, MemberInfo Member, ref object Instance, bool ThrowErrors)
		{
			bool Defaulted = false;
			RegularXmlArrayAttribute ArrayAttribute = GetXmlArrayAttribute(ValueType, Member, ThrowErrors, ref Defaulted);

			IDictionary Values;
			if(Instance != null)
			{
				Values = (IDictionary) Instance;
			}
			else
			{
				Values = (IDictionary) ValueType.Assembly.CreateInstance(ValueType.FullName);
			}

			object temp = null;
			// Index 1 of IDictionary<TKey,TValue> is the value type, e.g. Dictionary<string, Foo>
			// gives Foo. Non-generic dictionaries give object, which accepts any stored type.
			Type expectedValueType = GetCollectionElementType(Values.GetType(), typeof(IDictionary<,>), 1);

			// Existing entries are dropped first, so the dictionary holds exactly what the XML
			// lists, even when an instance was passed in.
			Values.Clear();
			foreach(XmlNode SubNode in Node.ChildNodes)
			{
				XmlNode KeyNode = SubNode.SelectSingleNode(ArrayAttribute.KeyElement);
				XmlNode ValueNode = SubNode.SelectSingleNode(ArrayAttribute.ValueElement);
				try
				{
					Type EffectiveValueType = ArrayAttribute.ValueType;
					// The item's typename is consulted when the value type is abstract, when
					// neither the type nor the member has a RegularXmlArrayAttribute, or when
					// StoreType is set.
					if(EffectiveValueType.IsAbstract || Defaulted || ArrayAttribute.StoreType)
					{ // could be a subclass defined by the xml content... override the projected abstract object or unspecified type
						XmlAttribute TypeNameAttribute = SubNode.Attributes["typename"];
						if(TypeNameAttribute != null)
						{
						    // Resolution throws here regardless of ThrowErrors. The per-entry
						    // catch then drops only this entry when ThrowErrors is off.
						    EffectiveValueType = ResolveStoredType(stripTypeVersionData(TypeNameAttribute.Value), expectedValueType, true);
						}
					}

					// temp is never assigned by these calls, so every key and value is created
					// new.
					object K = ReadValue(state, KeyNode, ArrayAttribute.KeyType, null, ref temp, ThrowErrors);
					object V = ReadValue(state, ValueNode, EffectiveValueType, null, ref temp, ThrowErrors);

					// A repeated key keeps the value of its last occurrence instead of failing on
					// Add.
					if (Values.Contains(K))
					{
						Values.Remove(K);
					}

					Values.Add(K, V);
				}
				catch(Exception ex)
				{
					if(ThrowErrors)
					{
						throw ex;
					}
				}
			}
			return Values;
		}

		private static string stripTypeVersionData(string typeName)
		{
		    if (String.IsNullOrEmpty(typeName))
		    {
		        return String.Empty;
		    }

		    foreach (var versionParameter in typeParameterRemoveList)
		    {
		        int typeIndex = typeName.IndexOf(versionParameter);
                if (typeIndex >= 0)
		        {
                    int typeParamIndex = typeName.IndexOf(',', typeIndex);
                    int nestedParamIndex = typeName.IndexOf(']', typeIndex);
                    // The parameter is followed by another one inside the same brackets, so it is
                    // cut together with its trailing comma.
                    if (typeParamIndex > 0 && typeParamIndex < nestedParamIndex)
                    {
                        int removeLength = typeParamIndex - typeIndex + 1;
                        typeName = typeName.Remove(typeIndex, removeLength);
                    }
                    else if (nestedParamIndex > 0)
                    {
                        // The parameter is last inside its brackets: walk back to the preceding
                        // ',' (or index 0) so that separator goes too and the closing ']' stays.
                        while (typeIndex > 0 && typeName[typeIndex] != ',' && typeName[typeIndex] != ']')
                        {
                            typeIndex--;
                        }
                        int removeLength = nestedParamIndex - typeIndex;
                        typeName = typeName.Remove(typeIndex, removeLength);
                    }
		        }
		    }
            return typeName;
		}

		private static Type ResolveStoredType(string typeName, Type expectedType, bool throwOnError)
		{
			Type storedType = Type.GetType(typeName, throwOnError);
			if (storedType != null && expectedType != null && !expectedType.IsAssignableFrom(storedType))
			{
				if (throwOnError)
				{
					throw new InvalidOperationException("Stored type " + storedType.FullName + " is not assignable to " + expectedType.FullName);
				}
				return null;
			}
			return storedType;
		}

		private static Type GetCollectionElementType(Type collectionType, Type genericDefinition, int argumentIndex)
		{
			foreach (Type candidate in new[] { collectionType }.Concat(collectionType.GetInterfaces()))
			{
				if (candidate.IsGenericType && candidate.GetGenericTypeDefinition() == genericDefinition)
				{
					return candidate.GetGenericArguments()[argumentIndex];
				}
			}
			return typeof(object);
		}

        /// <summary>
		/// Read ScmXmlNode node value as Type Key,Value pairs (Dictionary of BaseType, Reference (Struct/Class), or List)
		/// </summary>
		public static void ReadDictionary(DeserializerState state, XmlNode Node, RegularXmlArrayAttribute ArrayAttribute, ref IDictionary Instance, bool ThrowErrors)
		{
			// Entries are appended to what Instance already holds, and typename is resolved
			// without stripping. A duplicate key makes Add throw for the standard dictionaries, so
			// with ThrowErrors off the first value is kept.
			object temp = null;
			foreach(XmlNode SubNode in Node.ChildNodes)
			{
				XmlNode KeyNode = SubNode.SelectSingleNode(ArrayAttribute.KeyElement);
				XmlNode ValueNode = SubNode.SelectSingleNode(ArrayAttribute.ValueElement);
				try
				{
					Type EffectiveValueType = ArrayAttribute.ValueType;
					if(EffectiveValueType.IsAbstract || ArrayAttribute.StoreType)
					{ // could be a subclass defined by the xml content... override the projected type
						XmlAttribute TypeNameAttribute = SubNode.Attributes["typename"];
						if(TypeNameAttribute != null)
						{
							EffectiveValueType = ResolveStoredType(TypeNameAttribute.Value, GetCollectionElementType(Instance.GetType(), typeof(IDictionary<,>), 1), true);
						}
					}
					
					Instance.Add(ReadValue(state, KeyNode, ArrayAttribute.KeyType, null, ref temp, ThrowErrors), ReadValue(state, ValueNode, EffectiveValueType, null, ref temp, ThrowErrors));

				}
				catch(Exception ex)
				{
					if(ThrowErrors)
					{
						throw ex;
					}
				}
			}
		}

		/// <summary>
		/// Read ScmXmlNode node value as Type List (List of BaseType, Reference (Struct/Class), or List)
		/// </summary>
		public static object ReadList(DeserializerState state, XmlNode Node, Type ValueType, MemberInfo Member, ref object Instance, bool ThrowErrors)
		{
			bool Defaulted = false;
			RegularXmlArrayAttribute ArrayAttribute = GetXmlArrayAttribute(ValueType, Member, ThrowErrors, ref Defaulted);

			IList Values;
			if(Instance != null)
			{
				Values = (IList) Instance;
			}
			else
			{
				Values = (IList) ValueType.Assembly.CreateInstance(ValueType.FullName);
			}

			// As with dictionaries, a passed-in list is emptied so it holds only the XML content.
			Values.Clear();

			Type genericType = null;

			Type t = Values.GetType();
			Type expectedElementType = GetCollectionElementType(t, typeof(IList<>), 0);

			
			// If we have a generic type, then we can determine the underlying data to create
			// if the object being deserialized is null (i.e., known Generic subtype) Eg.. List<String> will give us type information about a concrete string
			// but if you have "List<BaseClass> SomeProperty", then you will need to specify the type name in the Xml to deserialize into the correct concrete implementation

			// get the internal type parameter of the IList.. hold it, so that if the object type is null, we can use the type information from the list readoff.
			if(t.IsGenericType)
			{
				// Takes the first generic argument from the full name, e.g. List`1[[System.String,
				// mscorlib, ...]] gives "System.String, mscorlib, ...". Type.GetType returns null
				// when it cannot resolve that, leaving genericType null.
				var type = t.FullName;
				int typeStartIndex = type.IndexOf("[[");
				if (typeStartIndex != -1)
				{
					int typeEndIndex = type.IndexOf("]]", typeStartIndex);
					if (typeEndIndex != -1)
					{
						genericType = Type.GetType(type.Substring(typeStartIndex + 2, typeEndIndex - typeStartIndex - 2));
                    }
				}
			}

			foreach(XmlNode SubNode in Node.ChildNodes)
			{
				object Value = null;
				try
				{
					Type EffectiveValueType = ArrayAttribute.ValueType;
					if(EffectiveValueType.IsAbstract || Defaulted || ArrayAttribute.StoreType)
					{ // could be a subclass defined by the xml content... override the projected abstract object or unspecified type
						// Without a typename, the list's own generic argument stands in for the
						// abstract or defaulted element type.
						XmlAttribute TypeNameAttribute = SubNode.Attributes["typename"];
						if(TypeNameAttribute != null)
                        {
                            EffectiveValueType = ResolveStoredType(TypeNameAttribute.Value, expectedElementType, true);
                        }
						else if(genericType != null)
						{
							// if there was no type information, and this was a generic type (IList<owningtype_att_instance>)
							//   then we can use the type information from the generic type info.
							EffectiveValueType = genericType;
						}
					}
					
					// Value is a fresh null per item, so each element is created new. An item
					// whose read fails is skipped, making the list shorter than the child count.
					Values.Add(ReadValue(state, SubNode, EffectiveValueType, null, ref Value, ThrowErrors));
				}
				catch(Exception ex)
				{
					if(ThrowErrors)
					{
						throw ex;
					}
				}
			}
			return Values;
		}

		/// <summary>
		/// Read ScmXmlNode node value as Type List (List of BaseType, Reference (Struct/Class), or List)
		/// </summary>
        public static void ReadList(DeserializerState state, XmlNode Node, RegularXmlArrayAttribute ArrayAttribute ,ref IList Instance, bool ThrowErrors)
		{
			Type expectedElementType = GetCollectionElementType(Instance.GetType(), typeof(IList<>), 0);
			foreach(XmlNode SubNode in Node.ChildNodes)
			{
				object Value = null;
				try
				{
					Type EffectiveValueType = ArrayAttribute.ValueType;
					if(EffectiveValueType.IsAbstract || ArrayAttribute.StoreType)
					{ // could be a subclass defined by the xml content... override the projected abstract object or unspecified type
						XmlAttribute TypeNameAttribute = SubNode.Attributes["typename"];
						if(TypeNameAttribute != null)
						{
							EffectiveValueType = ResolveStoredType(TypeNameAttribute.Value, expectedElementType, true);
						}
					}
					Instance.Add(ReadValue(state, SubNode, EffectiveValueType, null, ref Value, ThrowErrors));
				}
				catch(Exception ex)
				{
					if(ThrowErrors)
					{
						throw ex;
					}
				}
			}
		}

		/// <summary>
		/// Read ScmXmlNode node value as Type Array (Array of BaseType, Reference (Struct/Class), or List)
		/// </summary>
		public static object ReadArray(DeserializerState state, XmlNode Node, MemberInfo Member, bool ThrowErrors)
		{
			bool Defaulted = false;
			// Passing null for the type means only the member's RegularXmlArrayAttribute counts.
			// Without one, the element type is the default built from typeof(String).
			RegularXmlArrayAttribute ArrayAttribute = GetXmlArrayAttribute(null, Member, ThrowErrors, ref Defaulted);

			ArrayList Values = new ArrayList();
			object temp = null;
			foreach(XmlNode SubNode in Node.ChildNodes)
			{
				try
				{
					Type EffectiveValueType = ArrayAttribute.ValueType;
					if(EffectiveValueType.IsAbstract || Defaulted || ArrayAttribute.StoreType)
					{ // could be a subclass defined by the xml content... override the projected abstract object or unspecified type
						XmlAttribute TypeNameAttribute = SubNode.Attributes["typename"];
						if(TypeNameAttribute != null)
						{
							EffectiveValueType = ResolveStoredType(TypeNameAttribute.Value, ArrayAttribute.ValueType, true);
						}
					}
					Values.Add(ReadValue(state, SubNode, EffectiveValueType, null, ref temp, ThrowErrors));
				}
				catch(Exception ex)
				{
					if(ThrowErrors)
					{
						throw ex;
					}
				}
			}
			// Every element has to be assignable to ArrayAttribute.ValueType or ToArray throws
			// InvalidCastException. Skipped items shorten the array.
			return Values.ToArray(ArrayAttribute.ValueType);
		}


		public static void WriteInstance(SerializerState state, object Instance, bool ThrowErrors)
		{
			Type InstanceType = Instance.GetType();
		    var memberInfo = state.GetKnownTypeInfo(InstanceType);
            if (memberInfo == null || !memberInfo.IsRegularXmlSerializable)
            {
                return;
            }

            foreach (MemberInfo Member in memberInfo.TypeMembers)
            {
                {
                    WriteMember(state, Member, Instance, ThrowErrors);
                }
            }
        }

		public static bool IsSerializable(MemberInfo Member, Type Instance, bool ThrowErrors)
		{
			object[] Attributes = null;

			// A member-level attribute wins over one on the type. With neither, the member is
			// serialized.
			if(Member != null)
			{
				Attributes = Member.GetCustomAttributes(typeof(RegularXmlSerializableAttribute), true);
				if(Attributes.Length != 0)
				{
					return ((RegularXmlSerializableAttribute) Attributes[0]).Serializable;
				}
			}

			if(Instance != null)
			{
				Attributes = Instance.GetCustomAttributes(typeof(RegularXmlSerializableAttribute), true);
				if(Attributes.Length != 0)
				{
					return ((RegularXmlSerializableAttribute) Attributes[0]).Serializable;
				}
			}
			return true;
		}

		public static bool StoreTypeForMemberInstance(MemberInfo member, bool throwErrors)
		{
			object[] Attributes = null;

			if(member != null)
			{
				Attributes = member.GetCustomAttributes(typeof(RegularXmlInstanceAttribute), true);
				if(Attributes.Length != 0)
				{
					return ((RegularXmlInstanceAttribute) Attributes[0]).StoreType;
				}
			}
			return false;
		}


		public static string GetMemberElementName(MemberInfo Member, Type ValueType, bool ThrowErrors)
		{
			string ReturnValue = null;

			// Precedence: the member's RegularXmlRootAttribute element, then the declared type's,
			// then the member name. Whitespace-only element names are ignored.
			object[] Attributes = Member.GetCustomAttributes(typeof(RegularXmlRootAttribute), true);
			if(Attributes.Length != 0)
			{
				RegularXmlRootAttribute XmlAttribute = (RegularXmlRootAttribute) Attributes[0];
				if(XmlAttribute.Element != null && XmlAttribute.Element.Trim().Length != 0)
				{ 
					// use explicit Xml representation (if available)!
					ReturnValue = XmlAttribute.Element;
				}
			}

			if(ReturnValue == null)
			{
				Attributes = ValueType.GetCustomAttributes(typeof(RegularXmlRootAttribute), true);
				if(Attributes.Length != 0)
				{
					RegularXmlRootAttribute XmlAttribute = (RegularXmlRootAttribute) Attributes[0];
					if(XmlAttribute.Element != null && XmlAttribute.Element.Trim().Length != 0)
					{ 
						// use explicit Xml representation (if available)!
						ReturnValue = XmlAttribute.Element;
					}
				}
			}

			if(ReturnValue == null)
			{
				ReturnValue = Member.Name;
			}

			return ReturnValue;
		}


		public static void WriteMember(SerializerState state, MemberInfo Member, object Instance, bool ThrowErrors)
		{
			XmlTextWriter Writer = state.Writer;

			switch(Member.MemberType)
			{
				case MemberTypes.Field:
					FieldInfo F = (FieldInfo) Member;

					if(!IsSerializable(Member, F.FieldType, ThrowErrors))
					{ // don't serialize members that return false for isserializable
						return;
					}

					if(!F.IsInitOnly && !F.IsLiteral)
					{ 
						// don't serialize on read-only fields...
						Writer.WriteStartElement(GetMemberElementName(Member, F.FieldType, ThrowErrors));
						
						// typename is written only when the member asks for StoreType and its
						// value is non-null. A null value produces an empty element.
						if(StoreTypeForMemberInstance(Member, ThrowErrors) && F.GetValue(Instance) != null)
						{
							Type MemberInstanceType = F.GetValue(Instance).GetType();
							// Only FullName plus the assembly's simple name are written. Generic
							// arguments inside FullName still carry their full assembly names.
							Writer.WriteAttributeString("typename", MemberInstanceType.FullName + "," + MemberInstanceType.Assembly.GetName().Name);
						}
						
						WriteValue(state, F.GetValue(Instance), Member, ThrowErrors);
						// WriteFullEndElement always emits a separate end tag, never the
						// self-closing form.
						Writer.WriteFullEndElement();
					}
					break;

				case MemberTypes.Property:
					PropertyInfo P = (PropertyInfo) Member;

					if(!IsSerializable(Member, P.PropertyType, ThrowErrors))
					{ // don't serialize members that return false for isserializable
						return;
					}

					object MemberValue = P.GetValue(Instance, null);
					Type MemberType = P.PropertyType;

					// Mirrors the read side: read-only properties are written only when they hold
					// a non-base-type class, which reading can fill in place.
					if(P.CanWrite || 
						(TypeConverter.InstanceType(MemberType) != InstanceTypes.BaseType
							&& MemberType.IsClass)
							// note: does not serialize non class members that cannot be written
						) 
					{ 
						Writer.WriteStartElement(GetMemberElementName(Member, MemberType, ThrowErrors));

						if(StoreTypeForMemberInstance(Member, ThrowErrors) && MemberValue != null)
						{
							Type MemberInstanceType = MemberValue.GetType();
							Writer.WriteAttributeString("typename", MemberInstanceType.FullName + "," + MemberInstanceType.Assembly.GetName().Name);
						}

						WriteValue(state, MemberValue, Member, ThrowErrors);
						Writer.WriteFullEndElement();
					}

					break;
			}
		}



		public static RegularXmlArrayAttribute GetXmlArrayAttribute(Type ValueType, MemberInfo Member, bool ThrowErrors)
		{
			bool Defaulted = false;
			return GetXmlArrayAttribute(ValueType, Member, ThrowErrors, ref Defaulted);
		}

		public static RegularXmlArrayAttribute GetXmlArrayAttribute(Type ValueType, MemberInfo Member, bool ThrowErrors, ref bool Defaulted)
		{
			// Starts from a default built with typeof(String); a type-level attribute overrides
			// it, then a member-level one overrides that. Blank element names and null types never
			// override.
			RegularXmlArrayAttribute ArrayAttribute = new RegularXmlArrayAttribute(typeof(System.String));
			// Defaulted stays true only when neither the type nor the member carries the
			// attribute.
			Defaulted = true;

			object[] Attributes = null;

			if(ValueType != null)
			{
				Attributes = ValueType.GetCustomAttributes(typeof(RegularXmlArrayAttribute), true);
				// get any type attributes first... undoubtedly slower to do it this way, but is safer...

				if(Attributes.Length != 0)
				{ // if there's a rootattribute defined
					Defaulted = false;

					RegularXmlArrayAttribute ArrayTypeAttribute = (RegularXmlArrayAttribute) Attributes[0];
					if(ArrayTypeAttribute.ItemElement != null && ArrayTypeAttribute.ItemElement.Trim().Length != 0)
					{ 
						// use explicit Xml representation (if available)!
						ArrayAttribute.ItemElement = ArrayTypeAttribute.ItemElement;
					}
					
					if(ArrayTypeAttribute.KeyElement != null && ArrayTypeAttribute.KeyElement.Trim().Length != 0)
					{ 
						// use explicit Xml representation (if available)!
						ArrayAttribute.KeyElement = ArrayTypeAttribute.KeyElement;
					}
					
					if(ArrayTypeAttribute.ValueElement != null && ArrayTypeAttribute.ValueElement.Trim().Length != 0)
					{ 
						// use explicit Xml representation (if available)!
						ArrayAttribute.ValueElement = ArrayTypeAttribute.ValueElement;
					}

					if(ArrayTypeAttribute.KeyType != null)
					{ 
						// use explicit Xml representation (if available)!
						ArrayAttribute.KeyType = ArrayTypeAttribute.KeyType;
					}
					if(ArrayTypeAttribute.ValueType != null)
					{ 
						// use explicit Xml representation (if available)!
						ArrayAttribute.ValueType = ArrayTypeAttribute.ValueType;
					}
				}
			}

			if(Member != null)
			{
				Attributes = Member.GetCustomAttributes(typeof(RegularXmlArrayAttribute), true);
				if(Attributes.Length != 0)
				{ 
					// if there's a MemberInfo Attribute Defined
					Defaulted = false;
					RegularXmlArrayAttribute ArrayTypeAttribute = (RegularXmlArrayAttribute) Attributes[0];
					if(ArrayTypeAttribute.ItemElement != null && ArrayTypeAttribute.ItemElement.Trim().Length != 0)
					{ 
						// use explicit Xml representation (if available)!
						ArrayAttribute.ItemElement = ArrayTypeAttribute.ItemElement;
					}
					if(ArrayTypeAttribute.KeyElement != null && ArrayTypeAttribute.KeyElement.Trim().Length != 0)
					{ 
						// use explicit Xml representation (if available)!
						ArrayAttribute.KeyElement = ArrayTypeAttribute.KeyElement;
					}
					
					if(ArrayTypeAttribute.ValueElement != null && ArrayTypeAttribute.ValueElement.Trim().Length != 0)
					{ 
						// use explicit Xml representation (if available)!
						ArrayAttribute.ValueElement = ArrayTypeAttribute.ValueElement;
					}
					
					if(ArrayTypeAttribute.KeyType != null)
					{ 
						// use explicit Xml representation (if available)!
						ArrayAttribute.KeyType = ArrayTypeAttribute.KeyType;
					}
					
					if(ArrayTypeAttribute.ValueType != null)
					{ 
						// use explicit Xml representation (if available)!
						ArrayAttribute.ValueType = ArrayTypeAttribute.ValueType;
					}
					// StoreType comes only from the member attribute; a type-level StoreType is
					// not copied.
					ArrayAttribute.StoreType = ArrayTypeAttribute.StoreType;
				}
			}
			return ArrayAttribute;
		}


		public static void WriteValue(SerializerState state, object Value, MemberInfo Member, bool ThrowErrors)
		{
			// Null writes no content, so the caller's element stays empty.
			if(Value == null)
			{ 
				return;
			}
			

			XmlTextWriter Writer = state.Writer;

			Type ValueType = Value.GetType();
			InstanceTypes ValueInstanceType = TypeConverter.InstanceType(ValueType);

			switch(ValueInstanceType)
			{
				case InstanceTypes.BaseType:
					try
					{
						Writer.WriteString(TypeConverter.ToString(Value));
					}
					catch
					{
						if(ThrowErrors)
						{
							throw;
						}
					}
					break;

				case InstanceTypes.Dictionary:
					RegularXmlArrayAttribute ArrayAttribute = GetXmlArrayAttribute(ValueType, Member, ThrowErrors);
					foreach(DictionaryEntry Entry in (IDictionary) Value)
					{
						Writer.WriteStartElement(ArrayAttribute.ItemElement);
						if(ArrayAttribute.StoreType)
						{
							// The typename on the item element describes the entry's value, which
							// is where the dictionary readers look for it.
							Writer.WriteAttributeString("typename", Entry.Value.GetType().FullName + "," + Entry.Value.GetType().Assembly.GetName().Name);
						}
						Writer.WriteStartElement(ArrayAttribute.KeyElement);
						WriteValue(state, Entry.Key, null, ThrowErrors);
						Writer.WriteFullEndElement();
						
						Writer.WriteStartElement(ArrayAttribute.ValueElement);
						WriteValue(state, Entry.Value, null, ThrowErrors);
						Writer.WriteFullEndElement();
						Writer.WriteFullEndElement();
					}
					break;

				case InstanceTypes.Array:
					RegularXmlArrayAttribute ArrayAttribute1 = GetXmlArrayAttribute(ValueType, Member, ThrowErrors);
					foreach(object o in (IList)Value)
					{
						Writer.WriteStartElement(ArrayAttribute1.ItemElement);
						if(ArrayAttribute1.StoreType)
						{
							Writer.WriteAttributeString("typename", o.GetType().FullName + "," + o.GetType().Assembly.GetName().Name);
						}
						WriteValue(state, o, null, ThrowErrors);
						Writer.WriteFullEndElement();
					}
					break;

				case InstanceTypes.List:
					bool Defaulted = false;
					RegularXmlArrayAttribute ArrayAttribute2 = GetXmlArrayAttribute(ValueType, Member, ThrowErrors, ref Defaulted);
					foreach(object o in (IList)Value)
					{
						Writer.WriteStartElement(ArrayAttribute2.ItemElement);
						if(ArrayAttribute2.StoreType)
						{
							Writer.WriteAttributeString("typename", o.GetType().FullName + "," + o.GetType().Assembly.GetName().Name);
						}
						WriteValue(state, o, null, ThrowErrors);
						Writer.WriteFullEndElement();
					}
					break;

				default:
					// Reference types and structs recurse through WriteInstance, which writes
					// nothing for types the state does not know.
					WriteInstance(state, Value, ThrowErrors);
					break;
			}
		}


		public static void WriteList(SerializerState state, IList list, RegularXmlArrayAttribute arrayAttribute, bool ThrowErrors)
		{
			XmlTextWriter Writer = state.Writer;

			RegularXmlArrayAttribute ArrayAttribute = arrayAttribute;
			foreach(object o in list)
			{
				Writer.WriteStartElement(ArrayAttribute.ItemElement);
				if(ArrayAttribute.StoreType)
				{
					Writer.WriteAttributeString("typename", o.GetType().FullName + "," + o.GetType().Assembly.GetName().Name);
				}
				WriteValue(state, o, null, ThrowErrors);
				Writer.WriteFullEndElement();
			}
		}

		public static void WriteDictionary(SerializerState state, IDictionary list, RegularXmlArrayAttribute arrayAttribute, bool ThrowErrors)
		{
			XmlTextWriter Writer = state.Writer;

			RegularXmlArrayAttribute ArrayAttribute = arrayAttribute;
			foreach(DictionaryEntry Entry in list)
			{
				Writer.WriteStartElement(ArrayAttribute.ItemElement);
				if(ArrayAttribute.StoreType)
				{
					Writer.WriteAttributeString("typename", Entry.Value.GetType().FullName + "," + Entry.Value.GetType().Assembly.GetName().Name);
				}
				Writer.WriteStartElement(ArrayAttribute.KeyElement);
				WriteValue(state, Entry.Key, null, ThrowErrors);
				Writer.WriteFullEndElement();
				
				Writer.WriteStartElement(ArrayAttribute.ValueElement);
				WriteValue(state, Entry.Value, null, ThrowErrors);
				Writer.WriteFullEndElement();
				Writer.WriteFullEndElement();
			}
		}
	}
}
