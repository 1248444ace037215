/*
 * Contract for registering, unregistering and listing programs launched at startup, keyed by
 * program name.
 */
using System.Collections.Generic;


namespace Calrevel.Sys.Config
{
    public interface IStartup
    {
        void RegisterProgramForStartup(string fullProgramPath, string programName);

        void UnregisterProgramForStartup(string programName);

        IEnumerable<KeyValuePair<string, string>> GetRegisteredStartupPrograms();
    }
}
