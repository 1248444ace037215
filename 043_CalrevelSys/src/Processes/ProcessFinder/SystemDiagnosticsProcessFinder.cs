using System.Collections.Generic;
using System.Linq;
using Calrevel.Sys.Processes.Process;

namespace Calrevel.Sys.Processes.ProcessFinder
{
    public class SystemDiagnosticsProcessFinder : IProcessFinder
    {
        /// <summary>
        /// The name has no path and no ".exe", as in System.Diagnostics.Process.GetProcessesByName.
        /// </summary>
        public IEnumerable<IProcess> GetProcessByName(string name)
        {
            return System.Diagnostics.Process.GetProcessesByName(name)
                .Select(p => (IProcess) new SystemDiagnosticProcess(p))
                .ToList();
        }
    }
}
