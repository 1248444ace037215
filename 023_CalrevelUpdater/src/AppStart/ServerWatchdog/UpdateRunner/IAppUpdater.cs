/*
 * Declares an update check, the update itself and clearing the new-update folder.
 */
namespace Calrevel.Updater.AppStart.ServerWatchdog.UpdateRunner
{
    public interface IAppUpdater
    {
        void ClearFilesFromNewUpdateFolder();
        bool IsUpdateAvail();
        bool Update();
    }
}
