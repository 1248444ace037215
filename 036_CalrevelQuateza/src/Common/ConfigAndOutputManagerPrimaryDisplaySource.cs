/*
 * Decides which display counts as primary. When the output manager reports one output or fewer, it
 * always answers A. Otherwise it returns the primary display stored in the configuration, asking
 * both managers again on every read.
 */
using FENVAVEL.Logging;
using Fix.Jalvera.Quateza;
using Calrevel.Quateza.Outputs;

namespace Calrevel.Quateza.Common
{
    public class ConfigAndOutputManagerPrimaryDisplaySource : IPrimaryDisplaySource
    {
        readonly IOutputManager _outputManager;
        readonly IConfigManager _configManager;

        public ConfigAndOutputManagerPrimaryDisplaySource(IOutputManager outputManager, IConfigManager configManager)
        {
            _outputManager = outputManager;
            _configManager = configManager;
        }

        public PrimaryDisplay Primary
        {
            get
            {
                // if there is only one output, we don't care what our config says.
                if (_outputManager.NumberOfOutputs <= 1)
                {
                    Log.Trace("Returning A because we only have one output.");
                    return PrimaryDisplay.A;
                }
                
                // The config is fetched on each access and never stored here, so the answer
                // follows whatever the config manager currently holds.
                var config = _configManager.Config;

                Log.Trace("Returning {0} from the config file.", config.PrimaryDisplayOuput);
                return config.PrimaryDisplayOuput;
            }
        }

        /// <summary>
        /// The trace logger is shared by all instances and records which branch produced the
        /// answer.
        /// </summary>
        private static readonly TraceQueue Log = new TraceQueue(typeof (ConfigAndOutputManagerPrimaryDisplaySource));
    }
}
