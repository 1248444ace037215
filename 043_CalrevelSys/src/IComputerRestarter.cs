/*
 * Contract for restarting or shutting down the machine; implementations may block or do nothing.
 */
namespace Calrevel.Sys
{
    public interface IComputerRestarter
    {
        void Restart();
        void Shutdown();
    }
}
