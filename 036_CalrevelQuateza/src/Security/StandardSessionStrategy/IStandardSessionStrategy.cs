/*
 * Defines the three session modes that DefaultSecurity switches between. Each mode reports whether
 * it is secure, which stored encrypted password it uses, how a plain password is checked against
 * that stored one, and how many seconds remain. Persistent mode reads PersistentPassword and timed
 * mode reads SecurePassword, while disabled mode needs no password.
 */
using System;
using Fix.Jalvera.Quateza.Common;
using Calrevel.Sys.Crypto;

namespace Calrevel.Quateza.Security.StandardSessionStrategy
{
    internal interface IStandardSessionStrategy
    {
        bool IsSecure { get; }
        string GetPassword(SecuritySettings settings);
        bool DoPasswordsMatch(string password, SecuritySettings settings);
        string GetEncryptedPassword(SecuritySettings settings);
        int GetTimeLeft(DateTime now, SecuritySettings settings);
    }

    /// <summary>
    /// Used when no session is active. Every password matches, and both the plain and the encrypted
    /// password are empty strings, which DefaultSecurity compares to detect password changes.
    /// </summary>
    internal class DisabledSecurityStrategy : IStandardSessionStrategy
    {
        public bool IsSecure
        {
            get { return false; }
        }

        public string GetPassword(SecuritySettings settings)
        {
            return string.Empty;
        }

        public bool DoPasswordsMatch(string password, SecuritySettings settings)
        {
            return true;
        }

        public string GetEncryptedPassword(SecuritySettings settings)
        {
            return GetPassword(settings);
        }

        public int GetTimeLeft(DateTime now, SecuritySettings settings)
        {
            return 0;
        }
    }

    /// <summary>
    /// Has no end time, so time left is always 0. The password is decrypted from PersistentPassword
    /// each time it is requested or compared.
    /// </summary>
    internal class PersistentSecurityStrategy : IStandardSessionStrategy
    {
        private readonly IEncryption _encryption;

        public bool IsSecure
        {
            get { return true; }
        }

        public PersistentSecurityStrategy(IEncryption encryption)
        {
            _encryption = encryption;
        }

        public string GetPassword(SecuritySettings settings)
        {
            return _encryption.Decrypt(GetEncryptedPassword(settings), null, null);
        }

        public string GetEncryptedPassword(SecuritySettings settings)
        {
            return settings.PersistentPassword;
        }

        public bool DoPasswordsMatch(string password, SecuritySettings settings)
        {
            return password == GetPassword(settings);
        }

        public int GetTimeLeft(DateTime now, SecuritySettings settings)
        {
            return 0;
        }
    }

    /// <summary>
    /// The password comes from SecurePassword. Only SessionEndTime limits the session, and the
    /// timer in DefaultSecurity ends it.
    /// </summary>
    internal class TimedSecurityStrategy : IStandardSessionStrategy
    {
        private readonly IEncryption _encryption;

        public bool IsSecure
        {
            get { return true; }
        }

        public TimedSecurityStrategy(IEncryption encryption)
        {
            _encryption = encryption;
        }

        public string GetPassword(SecuritySettings settings)
        {
            return _encryption.Decrypt(GetEncryptedPassword(settings), null, null);
        }

        public string GetEncryptedPassword(SecuritySettings settings)
        {
            return settings.SecurePassword;
        }

        public bool DoPasswordsMatch(string password, SecuritySettings settings)
        {
            return password == GetPassword(settings);
        }

        /// <summary>
        /// The cast truncates toward zero, so 90.7 seconds gives 90. Once the end time has passed,
        /// the result is 0 or negative, for example -5.
        /// </summary>
        public int GetTimeLeft(DateTime now, SecuritySettings settings)
        {
            return (int)(settings.SessionEndTime - now).TotalSeconds;
        }
    }
}
