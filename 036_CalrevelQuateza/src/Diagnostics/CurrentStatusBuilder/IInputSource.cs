/*
 * Supplies the network input usage entries that go into a diagnostics CurrentStatus.
 */
using System.Collections.Generic;
using Calrevel.Messaging.DiagnosticExchange;

namespace Calrevel.Quateza.Diagnostics.CurrentStatusBuilder
{
    public interface IInputSource
    {
        List<CurrentStatus.NetworkInput> GetNetworkInputUsage();
    }
}
