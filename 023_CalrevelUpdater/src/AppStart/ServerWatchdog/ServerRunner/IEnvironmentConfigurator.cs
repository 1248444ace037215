/*
 * Paired setup and teardown calls that wrap one server process run.
 */
namespace Calrevel.Updater.AppStart.ServerWatchdog.ServerRunner
{
    public interface IEnvironmentConfigurator
    {
        void SetupEnvironment();
        void TearDownEnvironment();
    }
}
