/*
 * Offers two separate steps: start monitoring, and enter service mode.
 */
namespace Calrevel.Quateza.ServiceMode
{
    public interface IServiceModeLauncher
    {
        void StartMonitoring();
        void EnterServiceMode();
    }
}
