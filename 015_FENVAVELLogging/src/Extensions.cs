/*
 * Turns any reference-type object into readable text by reflecting over its instance properties,
 * public and non-public, and rendering each value as a string. GetAllPropertiesAndValues builds
 * the name-to-value map that both report formats share, and GetPropertyValue decides how each
 * single value is shown. Collections are rendered item by item through the single-line format, so
 * nested objects appear as bracketed name:value lists. An optional converter is tried first for
 * every non-null value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace FENVAVEL.Logging
{
	public static class Extensions
	{
      /// <summary>
      /// Shown for null property values and null collection items.
      /// </summary>
      private static string _nullString = "<null>";

      [Obsolete("Use 'ReportAllPropertiesMultiline' or 'ReportAllPropertiesSingleLine'")]
	   public static string ReportAllProperties<T>(this T instance, Func<object, string> customConverter = null) where T : class
	   {
         return ReportAllPropertiesMultiline(instance, customConverter);
	   }

      /** Call ReportAllPropertiesSingleLine rather than ReportAllPropertiesMultiline when it is an object embedded in another object **/
	   public static string ReportAllPropertiesMultiline<T>(this T instance, Func<object, string> customConverter = null) where T : class
		{
			// A null instance yields an empty string, not a header.
			if (instance == null) return string.Empty;

			var list = (from pv in GetPropertiesList(instance, customConverter) select pv).ToArray();
		   var retVal = string.Join(Environment.NewLine, list);
		   // Example: properties Id=5 and Name="a" give a header line ">---- " plus the type name,
		   // then "Id   : 5" and "Name : 'a'", then a footer line "----< " plus the type name.
		   return string.Format("{0}>---- {1}{0}{2}{0}----< {1}{0}", Environment.NewLine, instance.GetType(), retVal);
		}

      /// <summary>
      /// Unlike the multiline form there is no null check here, so the instance must not be null;
      /// output looks like [Id:5, Name:'a'].
      /// </summary>
      public static string ReportAllPropertiesSingleLine<T>(this T instance, Func<object, string> customConverter = null) where T : class 
      {
         return string.Format("[{0}]", string.Join(", ", GetAllPropertiesAndValues(instance, customConverter).Select(kvp => string.Format("{0}:{1}", kvp.Key, kvp.Value)).ToArray()));
      }

      public static IDictionary<string, string> GetAllPropertiesAndValues<T>(this T instance, Func<object, string> customConverter = null) where T : class 
      {
         return instance.GetType()
            .GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .ToList()
            .ToDictionary(validProperty => validProperty.Name,
                          validProperty => GetPropertyValue(validProperty, instance, customConverter));
      }


      #region Private

      private static IEnumerable<string> GetPropertiesList<T>(T instance, Func<object, string> customConverter) where T : class
      {
         var nameValuePairs = GetAllPropertiesAndValues(instance, customConverter);
         if (nameValuePairs.Count <= 0) return Enumerable.Empty<string>();

         var maxLength = nameValuePairs.Keys.Max(name => name.Length);
         // Pads names to the longest one so the colons line up: for Id and Name, maxLength is 4
         // and the format becomes {0,-4} : {1}.
         var format = string.Format("{{0,-{0}}} : {{1}}", maxLength);

         return (from kvp in nameValuePairs let val = kvp let show = string.Format(format, val.Key, val.Value) select show);
      }

      private static string GetPropertyValue<T>(PropertyInfo prop, T instance, Func<object, string> customConverter) where T : class
		{
			// Indexed properties cannot be read without arguments, so only a marker is shown.
			if (prop.GetIndexParameters().Length > 0) return "IndexedProperty";

		   var val = prop.GetValue(instance, null);
			if (val == null) return _nullString;

         if (customConverter != null)
         {
            var customVal = customConverter(val);
            // A converter that returns null falls through to the default rules.
            if (customVal != null)
            {
               return customVal;
            }
         }

			// Strings are tested before IEnumerable because a string is itself a character
			// sequence; they are wrapped in single quotes.
			if (val is string) return GetStringValue(val);

			var enumerator = val as IEnumerable;
			if (enumerator == null) return val.ToString();

			// hack to avoid System.Byte logging for now...
			var byteArr = val as IEnumerable<byte>;
			// Byte sequences become dashed hex, e.g. bytes 1 and 255 give 01-FF.
			if (byteArr != null) return BitConverter.ToString(byteArr.ToArray());

			// Each collection item is dumped on a single line; null items are shown as the null marker.
			var nestedProps = (from object item in enumerator select item == null ? _nullString : ReportAllPropertiesSingleLine(item, customConverter)).ToArray();
		   return string.Join(", ", nestedProps);
		}

      private static string GetStringValue(object val)
      {
         return string.Format("'{0}'", val);
      }

      #endregion
   }
}
