/*
 * Symmetric encryption contract with string and byte-array overloads, each taking an optional key
 * and salt that may be left null.
 */
namespace Calrevel.Sys.Crypto
{
    public interface IEncryption
    {
        string Encrypt(string value, string key = null, string salt = null);
        byte[] Encrypt(byte[] data, byte[] key = null, byte[] salt = null);
        string Decrypt(string encryptedValue, string key = null, string salt = null);
        byte[] Decrypt(byte[] data, byte[] key = null, byte[] salt = null);
    }
}
