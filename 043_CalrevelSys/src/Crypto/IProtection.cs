/*
 * Protects an item to a file path; TryLoad reports whether loading it back succeeded.
 */
namespace Calrevel.Sys.Crypto
{

    public interface IProtection<T>
    {
        void Protect(T item, string itemFileLocation);
        bool TryLoad(string itemFileLocation, out T item);
    }
}
