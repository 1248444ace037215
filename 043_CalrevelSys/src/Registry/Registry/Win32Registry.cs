using System.Collections.Generic;
using Calrevel.Sys.Registry.RegistryKey;

namespace Calrevel.Sys.Registry.Registry
{
    /// <summary>
    /// IRegistry on Microsoft.Win32.Registry. The path segments are joined into one subkey path.
    /// </summary>
    public class Win32Registry : IRegistry
    {
        public IRegistryKey<T> GetKey<T>(string name, RegistryRoot root, params string[] path)
        {
            return new Win32RegistryKey<T>(name, root, path);
        }

        /// <summary>
        /// The value names under the key; none when the key does not exist.
        /// </summary>
        public IEnumerable<string> GetNames(RegistryRoot root, params string[] path)
        {
            using (var key = Win32RegistryKey<object>.GetRootKey(root).OpenSubKey(string.Join("\\", path)))
            {
                return key == null ? new string[0] : key.GetValueNames();
            }
        }
    }
}
