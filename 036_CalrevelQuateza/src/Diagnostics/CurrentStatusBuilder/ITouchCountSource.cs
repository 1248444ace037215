/*
 * Reports how many touch devices are present, for diagnostics status.
 */
namespace Calrevel.Quateza.Diagnostics.CurrentStatusBuilder
{
    public interface ITouchCountSource
    {
        int GetNumberOfTouchDevices();
    }
}
