using System;
using System.Reflection;

namespace Calrevel.Common
{
    /// <summary>
    /// Where the running application lives and which version it is.
    /// </summary>
    public static class VersionPathUtility
    {
        /// <summary>
        /// The folder the application was started from (the application domain's base folder).
        /// </summary>
        public static string GetApplicationPath()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// Major, minor and build number of the application's entry assembly (of this library when
        /// there is no managed entry assembly).
        /// </summary>
        public static void GetLocalVersion(out int major, out int minor, out int build)
        {
            Assembly assembly = Assembly.GetEntryAssembly() ?? typeof(VersionPathUtility).Assembly;
            Version version = assembly.GetName().Version;
            major = version.Major;
            minor = version.Minor;
            build = version.Build;
        }
    }
}
