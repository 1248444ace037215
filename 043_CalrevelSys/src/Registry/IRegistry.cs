/*
 * Opens typed registry keys by name, root and path segments, and lists the names found under a
 * path.
 */
using System.Collections.Generic;

namespace Calrevel.Sys.Registry
{
    public interface IRegistry
    {
        IRegistryKey<T> GetKey<T>(string name, RegistryRoot root, params string[] path);
        IEnumerable<string> GetNames(RegistryRoot root, params string[] path);
    }
}
