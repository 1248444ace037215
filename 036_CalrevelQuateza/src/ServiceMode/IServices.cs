/*
 * Lists the available services and runs one by ID, returning a boolean.
 */
using System.Collections.Generic;

namespace Calrevel.Quateza.ServiceMode
{
    public interface IServices
    {
        IEnumerable<IServiceItem> Services { get; }
        bool RunService(string id);
    }
}
