/*
 * Lists self-check results, each a string paired with a boolean.
 */
using System;
using System.Collections.Generic;

namespace Calrevel.Quateza.Diagnostics.CurrentStatusBuilder
{
    public interface ISelfCheckSource
    {
        IEnumerable<Tuple<string, bool>> GetSelfChecks();
    }
}
