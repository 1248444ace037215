/*
 * Lists network adapters as pairs of strings for diagnostics status.
 */
using System.Collections.Generic;

namespace Calrevel.Quateza.Diagnostics.CurrentStatusBuilder
{
    public interface INetworkSource
    {
        IEnumerable<System.Tuple<string, string>> GetNetworkAdapters();
    }
}
