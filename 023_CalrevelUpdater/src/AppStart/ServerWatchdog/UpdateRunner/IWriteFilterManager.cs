/*
 * Declares paired calls to unprotect and re-protect folders under a write filter.
 */
namespace Calrevel.Updater.AppStart.ServerWatchdog.UpdateRunner
{
    public interface IWriteFilterManager
    {
        void UnprotectFolders();
        void ProtectFolders();
    }
}
