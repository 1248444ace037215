/*
 * Adds firewall rules by port or executable path, and removes executable rules.
 */
namespace Calrevel.Sys
{
    public interface IFirewallManager
    {
        void AddRule(int port);
        void AddRule(string exePath);
        void RemoveRule(string exePath);
    }
}
