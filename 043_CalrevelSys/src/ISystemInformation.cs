/*
 * Queries network adapters, all of them or one found by name substring, plus the current time,
 * uptime and memory usage per name in megabytes.
 */
using System;
using System.Collections.Generic;
using Calrevel.Sys.Information;

namespace Calrevel.Sys
{
    public interface ISystemInformation
    {
        NetworkAdapterInfo GetNetworkAdapterInfoByNameSubstring(string subString);
        IEnumerable<NetworkAdapterInfo> GetNetworkAdapters();
        DateTime GetCurrentTime();
        TimeSpan GetUptime();
        IEnumerable<KeyValuePair<string, int>> GetAllMemoryUsageByNameAndSizeInMb();
    }
}
