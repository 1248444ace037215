/*
 * Implements startup registration on the Windows Run key. Each program is addressed by its name
 * under one fixed root and path, and it is written, deleted or read through the IRegistry
 * abstraction.
 */
using System.Collections.Generic;
using Calrevel.Sys.Registry;


namespace Calrevel.Sys.Config.Startup
{
    public class RegistryStartup : IStartup
    {
        /// <summary>
        /// Each method reads Registry when it runs, so replacing it after construction redirects
        /// all later calls.
        /// </summary>
        public IRegistry Registry { get; set; }

        private RegistryRoot Root { get; set; }
        private string[] Path { get; set; }

        public RegistryStartup()
        {
            Registry = new Calrevel.Sys.Registry.Registry.Win32Registry();
            Root = RegistryRoot.HKEY_LOCAL_MACHINE;
            // Root and Path together address
            // HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Run, the machine-wide
            // list of programs started at logon.
            Path = new[] { "SOFTWARE", "Microsoft", "Windows", "CurrentVersion", "Run" };
        }

        public void RegisterProgramForStartup(string fullProgramPath, string programName)
        {
            GetKey(programName).Write(fullProgramPath);
        }

        private IRegistryKey<string> GetKey(string programName)
        {
            return Registry.GetKey<string>(programName, Root, Path);
        }

        public void UnregisterProgramForStartup(string programName)
        {
            GetKey(programName).Delete();
        }

        public IEnumerable<KeyValuePair<string, string>> GetRegisteredStartupPrograms()
        {
            var output = new List<KeyValuePair<string, string>>();

            // The names are fetched once, then MakeNameValueItem does one more read for each name,
            // so N entries cost N+1 registry lookups.
            foreach (var name in Registry.GetNames(Root, Path))
            {
                output.Add(MakeNameValueItem(name));
            }

            return output;
        }

        private KeyValuePair<string, string> MakeNameValueItem(string name)
        {
            return new KeyValuePair<string, string>(name, GetKey(name).Read());
        }
    }
}
