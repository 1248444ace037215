/*
 * Encrypts and decrypts with RijndaelManaged, taking key and IV from a KeyIV built from the
 * caller's key and salt. String overloads convert text to UTF-8 and ciphertext to Base64, while
 * byte overloads pass data straight through. Every operation creates and disposes its own cipher,
 * so the class holds no per-call state.
 */
using System;
using System.Security.Cryptography;
using FENVAVEL.Logging;
using Calrevel.Sys.Crypto.Encryption;

namespace Calrevel.Sys.Crypto.Encryption
{
    public class RijndaelManagedEncryption : IEncryption
    {
        private static TraceQueue Log = new TraceQueue(typeof (RijndaelManagedEncryption));

        public string Encrypt(string input, string key = null, string salt = null)
        {
            var keyIv = new KeyIV(key, salt);

            return Convert.ToBase64String(EncryptStringToBytes(input, keyIv));
        }

        public byte[] Encrypt(byte[] data, byte[] key = null, byte[] salt = null)
        {
            var keyIv = new KeyIV(key, salt);

            return EncryptBytes(data, keyIv);
        }

        /// <summary>
        /// Failures such as malformed Base64 or a padding error from a wrong key are logged and
        /// come back as text prefixed "error: " instead of an exception.
        /// </summary>
        public string Decrypt(string inputBase64, string key = null, string salt = null)
        {
            try
            {
                var keyIv = new KeyIV(key, salt);

                return DecryptStringFromBytes(Convert.FromBase64String(inputBase64), keyIv);
            }
            catch (Exception e)
            {
                Log.Warn(e, "Error during decryption");

                return "error: " + e.Message;
            }
        }

        /// <summary>
        /// Unlike the string overload, exceptions here propagate to the caller.
        /// </summary>
        public byte[] Decrypt(byte[] data, byte[] key = null, byte[] salt = null)
        {
            var keyIv = new KeyIV(key, salt);

            return DecryptBytes(data, keyIv);
        }
        
        private byte[] EncryptStringToBytes(string plainText, KeyIV keyIv)
        {
            var inputBytes = System.Text.Encoding.UTF8.GetBytes(plainText);

            return EncryptBytes(inputBytes, keyIv);
        }

        private byte[] EncryptBytes(byte[] data, KeyIV keyIv)
        {
            using (var cipher = new System.Security.Cryptography.RijndaelManaged())
            {
                cipher.Key = keyIv.Key;
                cipher.IV = keyIv.IV;

                ICryptoTransform transform = cipher.CreateEncryptor(cipher.Key, cipher.IV);

                // Uses the RijndaelManaged defaults of CBC mode, PKCS7 padding and a 16-byte
                // block, so output is padded up to the next whole block: 20 bytes in gives 32 out,
                // and 16 bytes in also gives 32.
                return transform.TransformFinalBlock(data, 0, data.Length);
            }
        }

        private string DecryptStringFromBytes(byte[] cipherText, KeyIV keyIv)
        {
            var decrypted = DecryptBytes(cipherText, keyIv);

            return System.Text.Encoding.UTF8.GetString(decrypted);
        }

        private byte[] DecryptBytes(byte[] data, KeyIV keyIv)
        {
            using (var cipher = new System.Security.Cryptography.RijndaelManaged())
            {
                cipher.Key = keyIv.Key;
                cipher.IV = keyIv.IV;

                ICryptoTransform transform = cipher.CreateDecryptor(cipher.Key, cipher.IV);

                // Reverses EncryptBytes; with a wrong key or IV the padding check usually fails
                // here and throws CryptographicException.
                return transform.TransformFinalBlock(data, 0, data.Length);
            }
        }
    }
}
