/*
 * Selects a registry hive; HKEY_LOCAL_MACHINE aliases LocalMachine with the same value, 0.
 */
namespace Calrevel.Sys.Registry
{
    public enum RegistryRoot 
    {
        LocalMachine = 0,
        CurrentUser = 1,
        HKEY_LOCAL_MACHINE = LocalMachine
    }
}
