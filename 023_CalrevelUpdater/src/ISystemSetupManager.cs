/*
 * Declares a single Setup call with no arguments or result.
 */
namespace Calrevel.Updater
{
    public interface ISystemSetupManager
    {
        void Setup();
    }
}
