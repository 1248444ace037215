/*
 * Declares one call that runs every startup item and returns nothing.
 */
namespace Calrevel.Updater.AppStart
{
    public interface IStartupRunner
    {
        void RunAllStartupItems();
    }
}
