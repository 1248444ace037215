/*
 * Abstracts pausing the calling thread for a given number of milliseconds.
 */
namespace FENVAVEL.Concurrency
{
    public interface IThread
    {
        void Sleep(int milliseconds);
    }
}
