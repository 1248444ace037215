using Calrevel.Sys.Console;
using FENVAVEL.Logging;

namespace Calrevel.Sys.FirewallManager
{
    /// <summary>
    /// Adds and removes inbound Windows firewall rules with "netsh advfirewall", run through the
    /// console runner. netsh's answer is logged; a failure is not thrown.
    /// </summary>
    public class NetshFirewallManager : IFirewallManager
    {
        private static readonly TraceQueue Log = new TraceQueue(typeof (NetshFirewallManager));

        private readonly IConsoleRunner _consoleRunner;

        public NetshFirewallManager(IConsoleRunner consoleRunner)
        {
            _consoleRunner = consoleRunner;
        }

        public void AddRule(int port)
        {
            Netsh(string.Format("advfirewall firewall add rule name=\"Port {0}\" dir=in action=allow protocol=TCP localport={0}", port));
        }

        public void AddRule(string exePath)
        {
            Netsh(string.Format("advfirewall firewall add rule name=\"{0}\" dir=in action=allow program=\"{0}\" enable=yes", exePath));
        }

        public void RemoveRule(string exePath)
        {
            Netsh(string.Format("advfirewall firewall delete rule name=\"{0}\" program=\"{0}\"", exePath));
        }

        private void Netsh(string args)
        {
            Log.Info("netsh {0}", args);
            var output = _consoleRunner.Run("netsh", args);
            Log.Info("netsh answered: {0}", output);
        }
    }
}
