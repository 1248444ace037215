using System;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using FENVAVEL.Logging;

namespace FENVAVEL.Inputs.Xml
{
    /// <summary>
    /// A settings object kept as an XML file, in the layout XmlSerializer gives the derived type.
    /// </summary>
    public abstract class SettingsFile
    {
        /// <summary>
        /// Name the settings file has when it sits in its usual place, e.g. "Versions.xml".
        /// </summary>
        public abstract string DefaultFileName { get; }

        /// <summary>
        /// Reads fileName and copies every public read/write property it holds onto this object.
        /// Returns false, leaving the object as it was, when the file is missing or does not parse.
        /// </summary>
        public virtual bool Load(string fileName)
        {
            object loaded;
            try
            {
                using (FileStream stream = File.OpenRead(fileName))
                {
                    loaded = new XmlSerializer(GetType()).Deserialize(stream);
                }
            }
            catch (Exception e)
            {
                TraceQueue.TraceOld(this, TracingLevel.Error, "{0} occurred while loading settings file {1}: {2}", e.GetType().Name, fileName, e.Message);
                return false;
            }

            foreach (PropertyInfo property in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0)
                {
                    property.SetValue(this, property.GetValue(loaded));
                }
            }
            return true;
        }
    }
}
