/*
 * Gathers host readings for diagnostics status. The units are carried in the method names:
 * temperature in Fahrenheit, and free disk space and memory per name in megabytes.
 */
using System;
using System.Collections.Generic;

namespace Calrevel.Quateza.Diagnostics.CurrentStatusBuilder
{
    public interface ISystemSource
    {
        string GetSoftwareVersion();
        int GetCpuTempInF();
        int GetCpuFanSpeed();
        int GetCpuUsage();
        int GetFreeDiskSpaceInMb();
        IEnumerable<KeyValuePair<string, int>> GetAllMemoryUsageByNameAndSizeInMb();
        DateTime GetCurrentTime();
        TimeSpan GetUptime();
    }
}
