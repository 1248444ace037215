using System;
using System.IO;

namespace Calrevel
{
    /// <summary>
    /// The unit's data folders. The root comes from application settings (relative to the
    /// program's folder unless rooted); the other folders lie inside it. The broker user and
    /// password are those of Calrevel.Messaging.Config, so code in a Calrevel.* namespace that
    /// names Config.MessageUser keeps reading them.
    /// </summary>
    public static class Config
    {
        public static string DataRoot
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Properties.Settings.Default.DataRoot); }
        }

        public static string LicenseFolder { get { return Path.Combine(DataRoot, "License"); } }

        public static string RegistryFolder { get { return Path.Combine(DataRoot, "Registry"); } }

        public static string LogoFolder { get { return Path.Combine(DataRoot, "Logos"); } }

        public static string SnapshotsFolder { get { return Path.Combine(DataRoot, "Snapshots"); } }

        public static string MessageUser { get { return Messaging.Config.MessageUser; } }

        public static string MessagePassword { get { return Messaging.Config.MessagePassword; } }
    }
}
