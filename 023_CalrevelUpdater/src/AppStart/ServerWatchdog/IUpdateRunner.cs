/*
 * Declares one call that applies an update when one is available.
 */
namespace Calrevel.Updater.AppStart.ServerWatchdog
{
    public interface IUpdateRunner
    {
        void UpdateIfAvaliable();
    }
}
