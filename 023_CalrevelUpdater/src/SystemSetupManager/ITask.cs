/*
 * Setup task contract: a check whether to run, the task body, and write-filter disable and enable
 * hooks that receive the filter.
 */
namespace Calrevel.Updater.SystemSetupManager
{
    public interface ITask
    {
        bool DoesTaskNeedToRun();
        void DisableWriteFilter(IWriteFilter writeFilter);
        void RunTask();
        void EnableWriteFilter(IWriteFilter writeFilter);
    }
}
