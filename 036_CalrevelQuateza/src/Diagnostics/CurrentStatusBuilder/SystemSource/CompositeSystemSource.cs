using System;
using System.Collections.Generic;
using Calrevel.Sys;

namespace Calrevel.Quateza.Diagnostics.CurrentStatusBuilder.SystemSource
{
    /// <summary>
    /// Version, temperatures, fan, load and disk from the unit's diagnostics; time, uptime and
    /// memory by process from the system information.
    /// </summary>
    public class CompositeSystemSource : ISystemSource
    {
        private readonly ISystemInformation _systemInformation;
        private readonly ValreTro.SystemCore.Diagnostics _diagnostics;

        public CompositeSystemSource(ISystemInformation systemInformation, ValreTro.SystemCore.Diagnostics diagnostics)
        {
            _systemInformation = systemInformation;
            _diagnostics = diagnostics;
        }

        public string GetSoftwareVersion()
        {
            var info = _diagnostics.RunDiagnostics();
            return string.Format("{0}.{1}.{2}", info.SoftwareVersionMajor, info.SoftwareVersionMinor, info.SoftwareVersionBuild);
        }

        public int GetCpuTempInF()
        {
            return (int)_diagnostics.RunDiagnostics().CpuTempature;
        }

        public int GetCpuFanSpeed()
        {
            return _diagnostics.RunDiagnostics().CpuFan;
        }

        public int GetCpuUsage()
        {
            return (int)_diagnostics.RunDiagnostics().TotalCpuUsage;
        }

        public int GetFreeDiskSpaceInMb()
        {
            var info = _diagnostics.RunDiagnostics();
            return (int)((info.TotalDiskSpaceInBytes - info.UsedDiskSpaceInBytes) / 1024 / 1024);
        }

        public IEnumerable<KeyValuePair<string, int>> GetAllMemoryUsageByNameAndSizeInMb()
        {
            return _systemInformation.GetAllMemoryUsageByNameAndSizeInMb();
        }

        public DateTime GetCurrentTime()
        {
            return _systemInformation.GetCurrentTime();
        }

        public TimeSpan GetUptime()
        {
            return _systemInformation.GetUptime();
        }
    }
}
