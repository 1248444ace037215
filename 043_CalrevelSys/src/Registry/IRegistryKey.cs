/*
 * Checks, reads, writes and deletes a single registry value of type T.
 */
namespace Calrevel.Sys.Registry
{
    public interface IRegistryKey<T>
    {
        bool Exists();
        T Read();
        void Write(T value);
        void Delete();
    }
}
