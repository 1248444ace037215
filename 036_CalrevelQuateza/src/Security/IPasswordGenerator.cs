/*
 * Produces a password string each time it is called.
 */
using System;

namespace Calrevel.Quateza.Security
{
    public interface IPasswordGenerator
    {
        String GeneratePassword();
    }
}
