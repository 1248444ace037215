/*
 * Produces a CurrentStatus for diagnostics each time it is called.
 */
using Calrevel.Messaging.DiagnosticExchange;

namespace Calrevel.Quateza.Diagnostics
{
    public interface ICurrentStatusBuilder
    {
        CurrentStatus GetCurrentStatus();
    }
}
