/*
 * Returns logs as text keyed by name, and can clear them.
 */
using System.Collections.Generic;

namespace Calrevel.Quateza.Diagnostics
{
    internal interface ILogSource
    {
        IDictionary<string, string> GetLogs();
        void ClearLogs();
    }
}
