/*
 * Declares one operation that runs and reports its outcome as ExitCodes.
 */
namespace Calrevel.Updater.AppStart
{
    public interface IServerWatchdog
    {
        ExitCodes Run();
    }
}
