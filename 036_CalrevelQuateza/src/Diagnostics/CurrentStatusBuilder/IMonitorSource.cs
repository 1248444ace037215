/*
 * Reports the monitor count and the resolution, as text, for diagnostics status.
 */
namespace Calrevel.Quateza.Diagnostics.CurrentStatusBuilder
{
    public interface IMonitorSource
    {
        int GetMonitorCount();
        string GetMonitorResolution();
    }
}
