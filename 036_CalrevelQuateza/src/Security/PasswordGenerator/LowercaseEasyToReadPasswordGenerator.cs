/*
 * Builds short random passwords from a fixed lowercase alphabet. The characters are shuffled by
 * sorting them on cryptographically random keys, and the first few are taken. Because characters
 * are only reordered, no character repeats, and a password can never be longer than the 19
 * characters in Valid.
 */
using System;
using System.Linq;
using System.Security.Cryptography;

namespace Calrevel.Quateza.Security.PasswordGenerator
{
    public class LowercaseEasyToReadPasswordGenerator : IPasswordGenerator
    {
        private readonly int _generatedPasswordLength;
        private readonly RandomNumberGenerator _random;
        private readonly object _lockForRandom;

        /// <summary>
        /// Every generated password uses only these 19 letters, each at most once.
        /// </summary>
        private const string Valid = "abcdefghjkmnrstwxyz";

        public LowercaseEasyToReadPasswordGenerator(int generatedPasswordLength)
        {
            _generatedPasswordLength = generatedPasswordLength;
            _random = RandomNumberGenerator.Create();
            _lockForRandom = new object();
        }

        /// <summary>
        /// OrderBy computes one random Int32 key per character and sorts by those keys, which
        /// shuffles the letters; Take then keeps the first _generatedPasswordLength of them. For
        /// example, a length of 6 gives 6 distinct letters, 25 gives all 19, and 0 or less gives an
        /// empty string. The lock serialises use of the shared generator.
        /// </summary>
        public string GeneratePassword()
        {
            lock (_lockForRandom)
            {
                return new string(Valid.ToCharArray().OrderBy(c => NextRandom()).Take(_generatedPasswordLength).ToArray());
            }
        }

        /// <summary>
        /// Turns 4 random bytes into a signed Int32, so sort keys can be negative. Only their
        /// relative order matters.
        /// </summary>
        private int NextRandom()
        {
            var bytes = new byte[4];
            _random.GetBytes(bytes);
            return BitConverter.ToInt32(bytes, 0);
        }
    }
}
