/*
 * A session policy over SecuritySettings. It says whether it is secure, gives the plain and the
 * encrypted password, and checks a password. It works out the time left from a current time that
 * the caller passes in.
 */
using System;
using Fix.Jalvera.Quateza.Common;

namespace Calrevel.Quateza.Security
{
    internal interface IStandardSessionStrategy
    {
        bool IsSecure { get; }
        String GetPassword(SecuritySettings settings);
        String GetEncryptedPassword(SecuritySettings settings);
        bool DoPasswordsMatch(String password, SecuritySettings settings);
        Int32 GetTimeLeft(DateTime now, SecuritySettings settings);
    }
}
