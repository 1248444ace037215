/*
 * Gives implementers one read-only PrimaryDisplay value, the kind LayoutBuilder uses to mirror
 * layouts.
 */
using Fix.Jalvera.Quateza;

namespace Calrevel.Quateza.Common
{
    public interface IPrimaryDisplaySource
    {
        PrimaryDisplay Primary { get; }
    }
}
