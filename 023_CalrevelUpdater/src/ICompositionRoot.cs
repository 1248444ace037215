/*
 * Exposes the app start and the system state monitor. IAppStart runs either synchronously or as a
 * Task, both yielding ExitCodes.
 */
using System.Threading.Tasks;
using Calrevel.Updater.SystemStateMonitor;

namespace Calrevel.Updater
{
    public interface ICompositionRoot
    {
        IAppStart GetAppStart();
        ISystemStateMonitor GetSystemStateMonitor();
    }

    public interface IAppStart
    {
        ExitCodes Start();
        Task<ExitCodes> StartAsync();
    }
}
