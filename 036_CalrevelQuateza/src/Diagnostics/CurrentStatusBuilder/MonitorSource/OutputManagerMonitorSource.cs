using Calrevel.Quateza.Outputs;

namespace Calrevel.Quateza.Diagnostics.CurrentStatusBuilder.MonitorSource
{
    /// <summary>
    /// The outputs as the output manager reports them.
    /// </summary>
    public class OutputManagerMonitorSource : IMonitorSource
    {
        private readonly IOutputManager _outputManager;

        public OutputManagerMonitorSource(IOutputManager outputManager)
        {
            _outputManager = outputManager;
        }

        public int GetMonitorCount()
        {
            return _outputManager.NumberOfOutputsForDiagnostics;
        }

        public string GetMonitorResolution()
        {
            return string.Format("{0}x{1} {2}Hz", _outputManager.OutputAResolutionWidth, _outputManager.OutputAResolutionHeight, _outputManager.OutputARefreshRate);
        }
    }
}
