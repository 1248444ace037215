/*
 * Declares a check of whether two files, given by path, are the same.
 */
namespace Calrevel.Updater.SystemSetupManager.Task
{
    public interface IFileComparer
    {
        bool AreFilesSame(string file1, string file2);
    }
}
