/*
 * Declares one call that runs a command string and returns text.
 */
namespace Calrevel.Updater
{
    public interface IPowershell
    {
        string Run(string command);
    }
}
