/*
 * Runs a WMI query text, yielding string arrays for the requested property names.
 */
using System.Collections.Generic;

namespace Calrevel.Sys.Console
{
    public interface IWmiRunner
    {
        IEnumerable<string[]> ExecuteWMIQuery(string queryText, params string[] propertiesToReturn);
    }
}
