/*
 * Updater settings that can be read, changed and saved. GetExecPath gives the server path used by
 * DefaultServerRunner and the firewall configurator, while BuildRoot and CurBuild form the Node
 * build folder.
 */
namespace Calrevel.Updater
{
    public interface ISettings
    {
        string AppExecutable { get; set; }
        string AppStartDirectory { get; set; }
        string BuildRoot { get; set; }
        string CurBuild { get; set; }
        string GetExecPath();
        string RequiredLocalUserName { get; set; }
        bool RunExecutableAsAdministrator { get; set; }
        bool Save();
        string UpdateDirectory { get; set; }
        string UpdateRoot { get; set; }
        string UpdatesProcessedDirectory { get; set; }
    }
}
