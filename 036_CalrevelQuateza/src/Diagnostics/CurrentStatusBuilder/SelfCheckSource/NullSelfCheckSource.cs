using System;
using System.Collections.Generic;
using System.Linq;

namespace Calrevel.Quateza.Diagnostics.CurrentStatusBuilder.SelfCheckSource
{
    /// <summary>
    /// No self checks.
    /// </summary>
    public class NullSelfCheckSource : ISelfCheckSource
    {
        public IEnumerable<Tuple<string, bool>> GetSelfChecks()
        {
            return Enumerable.Empty<Tuple<string, bool>>();
        }
    }
}
