using System;
using System.Security.Cryptography;
using System.Text;

namespace Calrevel.Sys.Crypto.HashAlgorithm
{
    /// <summary>
    /// SHA-512 of the UTF-8 text of input followed by salt, given as Base64.
    /// </summary>
    public class Sha512HashAlgorithm : IHashAlgorithm
    {
        public string Hash(string input, string salt = null)
        {
            using (var sha = SHA512.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(input + salt)));
            }
        }
    }
}
