/*
 * Implements restart and shutdown as no-ops; both calls return at once without effect.
 */
namespace Calrevel.Sys.ComputerRestarter
{
    public class NullComputerRestarter : IComputerRestarter
    {
        public void Restart()
        {
        }

        public void Shutdown()
        {
        }
    }
}
