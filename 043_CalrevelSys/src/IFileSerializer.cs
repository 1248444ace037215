/*
 * Saves and loads typed objects to files, plus a file existence check.
 */
namespace Calrevel.Sys
{
    public interface IFileSerializer
    {
        bool DoesFileExist(string filename);
        void Save<T>(string filename, T item);
        T Load<T>(string filename);
    }
}
