/*
 * Hashes a string, optionally with a salt, returning the hash as a string.
 */
namespace Calrevel.Sys.Crypto
{
    public interface IHashAlgorithm
    {
        string Hash(string input, string salt = null);
    }
}
