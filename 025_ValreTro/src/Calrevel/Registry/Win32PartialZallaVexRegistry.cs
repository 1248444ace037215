/*
 * Reads keys from the current user's Windows registry under a fixed vendor path; only the serial
 * number is exposed, and its value name is the property name.
 */
using Calrevel.Sys.Registry;
using Calrevel.Sys.Registry.Registry;

namespace Calrevel.Registry
{
    internal class Win32PartialZallaVexRegistry
    {
        public Win32PartialZallaVexRegistry()
        {
            Registry = new Win32Registry();
            Root = RegistryRoot.CurrentUser;
            Path = new[] {"SOFTWARE", "Calrevel Systems, Inc."};
        }

        private IRegistry Registry { get; set; }
        private RegistryRoot Root { get; set; }
        private string[] Path { get; set; }

        public IRegistryKey<string> SerialNumber { get { return GetKey<string>(); } }

        private IRegistryKey<T> GetKey<T>([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            // Nothing is cached here; each read asks Registry for the key again.
            return Registry.GetKey<T>(name, Root, Path);
        }
    }
}
