/*
 * Holds the current Config and raises ConfigChanged. Edits go through a delegate that returns a
 * boolean, and node and security settings are copied into the config or built from it.
 */
using System;
using Fix.Jalvera.Quateza.Common;

namespace Calrevel.Quateza
{
    public interface IConfigManager
    {
        event Action<Config> ConfigChanged;
        Config Config { get; }
        Config EditConfig(Func<Config, bool> editConfigHere);
        void CopyInSettings(NodeSettings nodeSettings);
        void CopyInSettings(SecuritySettings securitySettings);
        SecuritySettings MakeSecuritySettingsFromConfig();
    }
}
