/*
 * Finds running processes by name, returning them as IProcess wrappers.
 */
using System.Collections.Generic;

namespace Calrevel.Sys.Processes
{
    public interface IProcessFinder
    {
        IEnumerable<IProcess> GetProcessByName(string name);
    }
}
