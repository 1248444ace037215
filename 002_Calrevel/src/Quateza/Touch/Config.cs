using System;
using System.IO;
using Calrevel.Quateza.Touch.DataObjects;

namespace Calrevel.Quateza.Touch
{
    /// <summary>
    /// The touch UI's own settings, kept as XML in the file named by the ConfigFilename setting
    /// (through FileSerializingConfigManager, which hands out clones). A new config docks the menu
    /// top right. It sits in the namespace enclosing the views and view models, so there the name
    /// Config means this class and not Calrevel.Messaging.Config.
    /// </summary>
    public class Config : ICloneable
    {
        /// <summary>
        /// The folder that holds the config file; snapshots go to its Snapshots folder.
        /// </summary>
        public static string DataRoot
        {
            get { return Path.GetDirectoryName(Properties.Settings.Default.ConfigFilename); }
        }

        public DockLocations DockLocation { get; set; }

        public object Clone()
        {
            return MemberwiseClone();
        }

        public override string ToString()
        {
            return string.Format("DockLocation: {0}", DockLocation);
        }
    }
}
