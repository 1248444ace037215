/*
 * Declares a runner whose single Run call yields an ExitCodes value.
 */
namespace Calrevel.Updater.AppStart.ServerWatchdog
{
    public interface IServerRunner
    {
        ExitCodes Run();
    }
}
