using System.Security.Cryptography;
using System.Text;

namespace Calrevel.Sys.Crypto.Encryption
{
    /// <summary>
    /// Derives a 256-bit key and a 128-bit IV from a key and a salt (PBKDF2). A null key or salt
    /// uses this class's default.
    /// </summary>
    public class KeyIV
    {
        private const string DefaultKey = "Calrevel.Sys.Crypto.Encryption.KeyIV";
        private const string DefaultSalt = "Calrevel.Sys.Salt";

        public byte[] Key { get; private set; }
        public byte[] IV { get; private set; }

        public KeyIV(string key, string salt)
            : this(key == null ? null : Encoding.UTF8.GetBytes(key), salt == null ? null : Encoding.UTF8.GetBytes(salt))
        {
        }

        public KeyIV(byte[] key, byte[] salt)
        {
            // Rfc2898DeriveBytes needs a salt of at least 8 bytes, so the salt is hashed first.
            byte[] saltBytes;
            using (var sha = SHA256.Create())
            {
                saltBytes = sha.ComputeHash(salt ?? Encoding.UTF8.GetBytes(DefaultSalt));
            }

            using (var derive = new Rfc2898DeriveBytes(key ?? Encoding.UTF8.GetBytes(DefaultKey), saltBytes, 1000))
            {
                Key = derive.GetBytes(32);
                IV = derive.GetBytes(16);
            }
        }
    }
}
