/*
 * Exposes a config, an edit entry whose callback returns true on change, and a change event.
 */
using System;

namespace Calrevel.Sys
{
    public interface IConfigManager<T>
    {
        event Action<T> ConfigChanged;
        T Config { get; }
        T EditConfig(Func<T, bool> editConfigHere);
    }
}
