/*
 * Supplies the text messages gathered for diagnostics status.
 */
using System.Collections.Generic;

namespace Calrevel.Quateza.Diagnostics.CurrentStatusBuilder
{
    public interface IMessageSource
    {
        IEnumerable<string> GetMessages();
    }
}
