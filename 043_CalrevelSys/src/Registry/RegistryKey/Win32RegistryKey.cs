using System;
using System.Globalization;

namespace Calrevel.Sys.Registry.RegistryKey
{
    /// <summary>
    /// One named value under a Windows registry key.
    /// </summary>
    public class Win32RegistryKey<T> : IRegistryKey<T>
    {
        private readonly string _name;
        private readonly RegistryRoot _root;
        private readonly string _path;

        public Win32RegistryKey(string name, RegistryRoot root, params string[] path)
        {
            _name = name;
            _root = root;
            _path = string.Join("\\", path);
        }

        public bool Exists()
        {
            using (var key = GetRootKey(_root).OpenSubKey(_path))
            {
                return key != null && key.GetValue(_name) != null;
            }
        }

        public T Read()
        {
            using (var key = GetRootKey(_root).OpenSubKey(_path))
            {
                var value = key.GetValue(_name);

                return value is T ? (T) value : (T) Convert.ChangeType(value, typeof (T), CultureInfo.InvariantCulture);
            }
        }

        public void Write(T value)
        {
            using (var key = GetRootKey(_root).CreateSubKey(_path))
            {
                key.SetValue(_name, value);
            }
        }

        public void Delete()
        {
            using (var key = GetRootKey(_root).OpenSubKey(_path, true))
            {
                if (key != null)
                {
                    key.DeleteValue(_name, false);
                }
            }
        }

        internal static Microsoft.Win32.RegistryKey GetRootKey(RegistryRoot root)
        {
            return root == RegistryRoot.CurrentUser ? Microsoft.Win32.Registry.CurrentUser : Microsoft.Win32.Registry.LocalMachine;
        }
    }
}
