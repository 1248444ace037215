/*
 * Reads and writes object graphs as XML and converts single values to and from strings. The
 * Serialize overloads wrap the target in an indented XmlTextWriter and pass it to
 * XmlSerializationUtility.WriteInstance. The Deserialize overloads load an XmlDocument and hand
 * its root element to ReadInstance. The static file helpers write to a temp file, copy any
 * existing target to a "-Backup" sibling, then copy the temp file over the target; reading falls
 * back to that sibling when the main file is missing or unreadable. TypeConverter supplies
 * invariant-culture string forms and sorts types into InstanceTypes categories.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using System.Reflection;
using System.Xml;
using FENVAVEL.Logging;

using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.Serialization;

using System.Security.Permissions;
using System.Security;

namespace Calrevel.Runtime.Serialization
{
  /// <summary>
  /// IFormatter built on XML; error handling depends on _throwErrors, which decides whether a
  /// failure propagates or yields a fallback result.
  /// </summary>
  public class RegularXmlSerializer : IFormatter
  {
    protected SerializationBinder       _binder;
    protected ISurrogateSelector        _surrogate;
    protected StreamingContext          _context;

    /// <summary>
    /// Type handed to ReadInstance by Deserialize(Stream), and the type instantiated when that call
    /// fails with errors suppressed.
    /// </summary>
    protected Type                      _rootType;
    protected bool                      _throwErrors;

    /// <summary>
    /// Defaults to throwing on errors.
    /// </summary>
    public RegularXmlSerializer(Type RootType) : this (RootType, true)
    {
    }

    public RegularXmlSerializer(Type RootType, bool ThrowErrors)
    {
      _throwErrors  = ThrowErrors;
      _rootType     = RootType;
    }

    #region IFormatter Members

    public SerializationBinder Binder
    {
      get { return _binder; }
      set { _binder = value; }
    }

    public StreamingContext Context
    {
      get { return _context; }
      set { _context = value; }
    }

    public Type RootType
    {
      get { return _rootType; }
      set { _rootType = value; }
    }

    public ISurrogateSelector SurrogateSelector
    {
      get { return _surrogate; }
      set { _surrogate = value; }
    }

    public bool ThrowErrors
    {
      get { return _throwErrors; }
      set { _throwErrors = value; }
    }

    /// <summary>
    /// Streams always get UTF-8; use the TextWriter overload to control encoding through the
    /// writer.
    /// </summary>
    public void Serialize(Stream SerializationStream, object Graph)
		{
			Serialize(SerializationStream, Graph, Encoding.UTF8);
		}

		private void Serialize(Stream SerializationStream, object Graph, Encoding XmlEncoding)
		{
			XmlTextWriter XmlStream = new XmlTextWriter(SerializationStream, XmlEncoding);
			XmlStream.Indentation = 2;
			XmlStream.Formatting = Formatting.Indented;

			Serialize(XmlStream, Graph);
			// The XML writer is flushed before the stream so its buffered output reaches the
			// stream before the stream itself flushes.
			XmlStream.Flush();
			SerializationStream.Flush();
		}

		public void Serialize(TextWriter SerializationStream, object Graph)
		{
			XmlTextWriter XmlStream = new XmlTextWriter(SerializationStream);
			XmlStream.Indentation = 2;
			XmlStream.Formatting = Formatting.Indented;
			
			Serialize(XmlStream, Graph);
			SerializationStream.Flush();
		}

		/// <summary>
		/// Each public and static write path ends here, and each call starts a new SerializerState.
		/// </summary>
		private void Serialize(XmlTextWriter SerializationStream, object Graph)
		{
			XmlSerializationUtility.WriteInstance(new SerializerState(SerializationStream), Graph, ThrowErrors);
			return;
		}

		/// <summary>
		/// Builds a new object from the root element; with errors suppressed, a failure yields a
		/// default instance of the root type instead.
		/// </summary>
		public object Deserialize(Stream SerializationStream)
		{
			try
			{
				XmlDocument Doc = new XmlDocument();
				// With no resolver, external DTDs and entities named in the input are not fetched.
				Doc.XmlResolver = null;
				Doc.Load(SerializationStream);

				return XmlSerializationUtility.ReadInstance(new DeserializerState(), Doc.DocumentElement, _rootType, _throwErrors);
			}
			catch (Exception e)
			{
				if (ThrowErrors)
					throw e;

				try
				{
					// Assembly.CreateInstance uses the public parameterless constructor and
					// returns null if the type name is not found; any exception falls through to
					// the null return below.
					return _rootType.Assembly.CreateInstance(_rootType.FullName);
				}
				catch { }

				return null;
			}
		}

		/// <summary>
		/// Fills an existing Instance rather than creating one; true means the document was read.
		/// </summary>
		public bool Deserialize(Stream SerializationStream, object Instance)
		{
			try
			{
				// A null or zero-length stream returns false even when ThrowErrors is set; reading
				// Length on a non-seekable stream throws, and that exception is handled by the
				// catch.
				if ((SerializationStream == null) || (SerializationStream.Length == 0))
					return false;

				XmlDocument Doc = new XmlDocument();
				Doc.XmlResolver = null;
				Doc.Load(SerializationStream);

				XmlSerializationUtility.ReadInstance(new DeserializerState(), Doc.DocumentElement, Instance, _throwErrors);

                return true;
            }
			catch
			{
				if (ThrowErrors)
					throw;

				return false;
			}
		}

		/// <summary>
		/// Never throws on failure and discards whether the load succeeded.
		/// </summary>
		public static void Deserialize(string fileName, Type type, object obj)
		{
			Deserialize(fileName, type, obj, false);
		}

		/// <summary>
		/// Falls back to the backup file when the file is missing, when reading it returns false,
		/// or when it throws.
		/// </summary>
		public static bool Deserialize(string fileName, Type type, object obj, bool throwErrors)
		{
			try
			{
				if (!File.Exists(fileName))
				{
					TraceQueue.TraceOld("Unable to deserialize, specified file does not exist: " + fileName, TracingLevel.High);

					if (DeserializeBackupFile(fileName, type, obj))
						return true;

					if (throwErrors)
						throw new FileNotFoundException("Specified file does not exist", fileName);
					else
						return false;
				}

				using (FileStream objInputStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					RegularXmlSerializer objSerializer = new RegularXmlSerializer(type, throwErrors);
					
					// With throwErrors false this returns false on an empty file or a swallowed
					// error; with it true, errors are thrown and reach the catch below.
					if (objSerializer.Deserialize(objInputStream, obj))
						return true;
				}

				return DeserializeBackupFile(fileName, type, obj);
			}
			catch (Exception e)
			{
				// The FileNotFoundException thrown above also lands here, so for a missing file
				// the backup is tried a second time before rethrowing.
				TraceQueue.TraceOld("Exception Deserialzing " + fileName + ": " + e.Message, TracingLevel.Critical);

				if (DeserializeBackupFile(fileName, type, obj))
					return true;

				if (throwErrors)
					throw;
				else
					return false;
			}
		}

		/// <summary>
		/// Backup name example: "config/settings.xml" gives "config/settings-Backup.xml".
		/// </summary>
		private static bool DeserializeBackupFile(string fileName, Type type, object obj)
		{
			string backupFile = Path.Combine(Path.GetDirectoryName(fileName), string.Format("{0}-Backup{1}", Path.GetFileNameWithoutExtension(fileName), Path.GetExtension(fileName)));

			if (File.Exists(backupFile))
				if (Deserialize(backupFile, type, obj, false))
				{
					TraceQueue.TraceOld(string.Format("{0} has been restored using a backup copy of the file.", Path.GetFileName(fileName)), TracingLevel.High);
					return true;
				}

			// Logged for every failed attempt, including when no backup file exists.
			TraceQueue.TraceOld(string.Format("Failed to restore {0} from a backup copy of the file.", Path.GetFileName(fileName)), TracingLevel.High);
			return false;
		}

		public static void Serialize(string fileName, Type type, object obj)
		{
			Serialize(fileName, type, obj, false);
		}


		/// <summary>
		/// Order: permission check, write to a temp file, copy the old target to its backup, copy
		/// the temp file over the target, delete the temp file.
		/// </summary>
		public static bool Serialize(string fileName, Type type, object obj, bool throwErrors)
		{
			FileIOPermission fiop = new FileIOPermission(FileIOPermissionAccess.AllAccess, fileName);
			
			try
			{
				// A SecurityException is logged and returned or rethrown before any file is
				// touched.
				fiop.Demand();
			}
			catch (SecurityException)
			{
				TraceQueue.TraceOld("Unable to obtain required permission to write file: " + fileName, TracingLevel.High);

				if (throwErrors)
					throw;
				else
					return false;
			}

			RegularXmlSerializer objSerializer = null;

			// GetTempFileName creates the file; it is deleted so only the name is reused.
			string tempFile = Path.GetTempFileName();

			if (File.Exists(tempFile))
				File.Delete(tempFile);

			try
			{
				objSerializer = new RegularXmlSerializer(type, throwErrors);

				using (XmlTextWriter objWriter = new XmlTextWriter(tempFile, Encoding.UTF8))
				{
					objWriter.Formatting = Formatting.Indented;
					objWriter.Indentation = 3;

					objWriter.WriteStartDocument();
					objWriter.WriteStartElement(type.Name);
					objWriter.WriteAttributeString("version", type.Assembly.GetName().Version.ToString(2));

					objSerializer.Serialize(objWriter, obj);

					objWriter.WriteFullEndElement();
					objWriter.WriteEndDocument();

					objWriter.Flush();
				}

				// Clearing attributes such as read-only lets the overwriting File.Copy calls below
				// succeed.
				if (File.Exists(fileName))
					File.SetAttributes(fileName, FileAttributes.Normal);

				string dirName = Path.GetDirectoryName(fileName);

				if (!Directory.Exists(dirName))
					Directory.CreateDirectory(dirName);

				// The previous contents are kept as the backup that DeserializeBackupFile restores
				// from.
				if (File.Exists(fileName))
				{
					string backupFile = Path.Combine(dirName, string.Format("{0}-Backup{1}", Path.GetFileNameWithoutExtension(fileName), Path.GetExtension(fileName)));

					File.Copy(fileName, backupFile, true);
				}

				// The target is replaced only after the temp file is fully written, so an
				// exception while writing leaves the existing file untouched.
				File.Copy(tempFile, fileName, true);

				return true;
			}
			catch (Exception ex)
			{
				TraceQueue.TraceOld("Exception serializing data: " + ex.Message, TracingLevel.Low);

				if (throwErrors)
					throw;
				else
					return false;
			}
			finally
			{
				// Runs on success and failure so no temp file is left behind.
				if (File.Exists(tempFile))
					File.Delete(tempFile);
			}
		}
    #endregion
  }

	/// <summary>
	/// For Color, Rectangle, Point, RectangleF, PointF, DateTime and IPAddress, ToString writes the
	/// comma-separated or ticks format that FromString parses.
	/// </summary>
	public class TypeConverter
	{


		public static object FromString(string ValueTypeName, string ValueToParse)
		{
			// Type.GetType here neither throws when the name is unknown nor ignores case.
			return FromString(Type.GetType(ValueTypeName, false, false), ValueToParse);			
		}


		public static object FromString(Type ValueType, string ValueToParse)
		{
			// String
			if (ValueType.Equals(typeof(string))) return ValueToParse;
			
			// Struct ----------------------------------------------------------------------------------
			if (ValueType.Equals(typeof(Color)))
			{
				// Expects "A,R,G,B"; for example, "255,0,128,64" gives alpha 255, red 0, green
				// 128, blue 64. Fewer than four parts throws IndexOutOfRangeException, and extra
				// parts are ignored.
				string[] Components = ValueToParse.Split(new char[]{','});
				int A = Int32.Parse(Components[0], System.Globalization.CultureInfo.InvariantCulture);
				int R = Int32.Parse(Components[1], System.Globalization.CultureInfo.InvariantCulture);
				int G = Int32.Parse(Components[2], System.Globalization.CultureInfo.InvariantCulture);
				int B = Int32.Parse(Components[3], System.Globalization.CultureInfo.InvariantCulture);
				return Color.FromArgb(A, R, G, B);
			}

			if (ValueType.Equals(typeof(Rectangle)))
			{
				string[] Components = ValueToParse.Split(new char[]{','});
				int X = Int32.Parse(Components[0], System.Globalization.CultureInfo.InvariantCulture);
				int Y = Int32.Parse(Components[1], System.Globalization.CultureInfo.InvariantCulture);
				int Width = Int32.Parse(Components[2], System.Globalization.CultureInfo.InvariantCulture);
				int Height = Int32.Parse(Components[3], System.Globalization.CultureInfo.InvariantCulture);
				return new Rectangle(X, Y, Width, Height);
			}

			if (ValueType.Equals(typeof(Point)))
			{
				string[] Components = ValueToParse.Split(new char[]{','});
				int X = Int32.Parse(Components[0], System.Globalization.CultureInfo.InvariantCulture);
				int Y = Int32.Parse(Components[1], System.Globalization.CultureInfo.InvariantCulture);
				return new Point(X, Y);
			}

			if (ValueType.Equals(typeof(RectangleF)))
			{
				string[] Components = ValueToParse.Split(new char[]{','});
				// Invariant culture means "1.5" parses the same on any machine locale.
				float X = Single.Parse(Components[0], System.Globalization.CultureInfo.InvariantCulture);
				float Y = Single.Parse(Components[1], System.Globalization.CultureInfo.InvariantCulture);
				float Width = Single.Parse(Components[2], System.Globalization.CultureInfo.InvariantCulture);
				float Height = Single.Parse(Components[3], System.Globalization.CultureInfo.InvariantCulture);
				return new RectangleF(X, Y, Width, Height);
			}

			if (ValueType.Equals(typeof(PointF)))
			{
				string[] Components = ValueToParse.Split(new char[]{','});
				float X = Single.Parse(Components[0], System.Globalization.CultureInfo.InvariantCulture);
				float Y = Single.Parse(Components[1], System.Globalization.CultureInfo.InvariantCulture);
				return new PointF(X, Y);
			}


			if (ValueType.Equals(typeof(DateTime)))
			{
				// The value is a tick count, matching ToString; the resulting DateTime has Kind
				// Unspecified.
				return new DateTime(Int64.Parse(ValueToParse, System.Globalization.CultureInfo.InvariantCulture));
			}

			if (ValueType.Equals(typeof(IPAddress)))
			{
				// Empty text maps back to null, the inverse of ToString writing "" for null.
				if (string.IsNullOrEmpty(ValueToParse))
				{
					return null;
				}
				return IPAddress.Parse(ValueToParse);
			}

			if (ValueType.Equals(typeof(Guid)))
			{
				return new Guid(ValueToParse);
			}

			// Enum ------------------------------------------------------------------------------------
			if (ValueType.IsEnum) return Enum.Parse(ValueType, ValueToParse, true);

			// Value -----------------------------------------------------------------------------------
			Type ConversionType = ValueType;
			// Remaining types are parsed by reflection: a public static Parse(string,
			// IFormatProvider) is preferred and called with the invariant culture, so int resolves
			// to Int32.Parse(string, IFormatProvider). Enums, handled just above, parse ignoring
			// case.
			BindingFlags BindingAttr = BindingFlags.Public | BindingFlags.Static | BindingFlags.InvokeMethod;

			foreach (MethodInfo Method in ConversionType.GetMethods(BindingAttr))
			{
				if (String.Compare("Parse", Method.Name) == 0)
				{
					ParameterInfo[] Parameters = Method.GetParameters();

					if ((Parameters.Length == 2) && (Parameters[0].ParameterType == typeof(string)) &&
						(Parameters[1].ParameterType == typeof(IFormatProvider)))
					{
						return ConversionType.InvokeMember("Parse", BindingAttr, null, null, new object[] { ValueToParse, System.Globalization.CultureInfo.InvariantCulture });
					}
				}
			}

			// Fallback Parse(string) uses the current culture; a type with no public static Parse
			// makes InvokeMember throw MissingMethodException.
			return ConversionType.InvokeMember("Parse", BindingAttr, null, null, new object[] { ValueToParse });
		}

		/// <summary>
		/// Null becomes an empty string; types not matched below are formatted with the invariant
		/// culture through string.Format.
		/// </summary>
		public static string ToString(object value)
		{
			if (value == null)
			{
				return string.Empty;
			}

			Type ValueType = value.GetType();

			// Struct ----------------------------------------------------------------------------------
			if (ValueType.Equals(typeof(Color)))
			{
				Color Clr = (Color)value;
				return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0},{1},{2},{3}", Clr.A, Clr.R, Clr.G, Clr.B);
			}

			if (ValueType.Equals(typeof(Rectangle)))
			{
				Rectangle R = (Rectangle)value;
				return String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0},{1},{2},{3}", R.X, R.Y, R.Width, R.Height);
			}

			if (ValueType.Equals(typeof(Point)))
			{
				Point P = (Point)value;
				return String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0},{1}", P.X, P.Y);
			}

			if (ValueType.Equals(typeof(RectangleF)))
			{
				RectangleF R = (RectangleF)value;
				return String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0},{1},{2},{3}", R.X, R.Y, R.Width, R.Height);
			}

			if (ValueType.Equals(typeof(PointF)))
			{
				PointF P = (PointF)value;
				return String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0},{1}", P.X, P.Y);
			}

			if (ValueType.Equals(typeof(DateTime)))
			{
				// Written as ticks; for example, one second after DateTime.MinValue writes
				// "10000000".
				return ((DateTime)value).Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture);
			}

			if (ValueType.Equals(typeof(IPAddress)))
			{
				return ((IPAddress)value).ToString();
			}

			// Primitive -------------------------------------------------------------------------------
			return String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}", value);
		}

		/// <summary>
		/// Checks run in order and the first match wins, so a type implementing both IDictionary
		/// and IList is classified as Dictionary.
		/// </summary>
		public static InstanceTypes InstanceType(Type Type)
		{
			// Base Type -------------------------------------------------------------------------------
			if (Type.IsPrimitive || Type.Equals(typeof(string)) || Type.IsEnum ||
                Type.Equals(typeof(DateTime)) || Type.Equals(typeof(decimal)) || Type.Equals(typeof(Guid)))
			{
				if (!Type.IsArray)
					return InstanceTypes.BaseType;
			}

			// IPAddress is a reference type but is classed as BaseType, so it is stored as one
			// string.
			if (Type.Equals(typeof(Color)) || Type.Equals(typeof(Rectangle)) || Type.Equals(typeof(RectangleF)) ||
				Type.Equals(typeof(Point)) || Type.Equals(typeof(PointF)) || Type.Equals(typeof(IPAddress)))
				return InstanceTypes.BaseType;

			// Array -----------------------------------------------------------------------------------
			if (Type.IsArray) return InstanceTypes.Array;

			// Dictionary ------------------------------------------------------------------------------
			if (Type.GetInterface("IDictionary") != null) return InstanceTypes.Dictionary;

			// List ------------------------------------------------------------------------------------
			if (Type.GetInterface("IList") != null) return InstanceTypes.List;
			// GetInterface matches by simple name, so this catches generic collections lacking
			// non-generic IList, such as HashSet<T>. It also catches types implementing only the
			// generic IDictionary<TKey,TValue>, whose name "IDictionary`2" misses the check above.
			if (Type.GetInterface("ICollection`1") != null) return InstanceTypes.List;

			// Struct ----------------------------------------------------------------------------------
			if (Type.IsValueType) return InstanceTypes.Struct;

			// Reference -------------------------------------------------------------------------------
			return InstanceTypes.ReferenceType;
		}
	}
}
