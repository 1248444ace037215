/*
 * Implements IThread by blocking the calling thread with Thread.Sleep for the given milliseconds.
 */
using System.Threading;

namespace FENVAVEL.Concurrency.Thread
{
    [IgnoreCodeCoverage]
    public class SystemThreadingThread : IThread
    {
        public void Sleep(int milliseconds)
        {
            System.Threading.Thread.Sleep(milliseconds);
        }
    }
}
