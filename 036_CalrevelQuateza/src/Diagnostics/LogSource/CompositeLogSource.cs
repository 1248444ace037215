using System.Collections.Generic;

namespace Calrevel.Quateza.Diagnostics.LogSource
{
    /// <summary>
    /// The logs of several sources together; clearing clears each source.
    /// </summary>
    internal class CompositeLogSource : ILogSource
    {
        private readonly ILogSource[] _logSources;

        public CompositeLogSource(params ILogSource[] logSources)
        {
            _logSources = logSources;
        }

        public IDictionary<string, string> GetLogs()
        {
            var logs = new Dictionary<string, string>();
            foreach (var logSource in _logSources)
            {
                foreach (var log in logSource.GetLogs())
                    logs[log.Key] = log.Value;
            }
            return logs;
        }

        public void ClearLogs()
        {
            foreach (var logSource in _logSources)
                logSource.ClearLogs();
        }
    }
}
