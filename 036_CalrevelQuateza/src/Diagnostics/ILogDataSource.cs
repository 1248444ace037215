/*
 * Returns log contents as bytes keyed by name, and can clear them.
 */
using System.Collections.Generic;

namespace Calrevel.Quateza.Diagnostics
{
    public interface ILogDataSource
    {
        IDictionary<string, byte[]> GetLogData();
        void ClearLogData();
    }
}
