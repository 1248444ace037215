using System;
using System.Collections.Generic;
using System.Linq;
using FENVAVEL.Logging;
using Calrevel.Messaging.DiagnosticExchange;

namespace Calrevel.Quateza.Diagnostics.CurrentStatusBuilder
{
    /// <summary>
    /// Builds the current status from its sources. The memory list keeps the programs using the
    /// most memory, as many as given. A source that fails leaves its part empty.
    /// </summary>
    public class CompoundCurrentStatusBuilder : ICurrentStatusBuilder
    {
        private static readonly TraceQueue Log = new TraceQueue(typeof(CompoundCurrentStatusBuilder));

        private readonly int _topMemoryUsersCount;
        private readonly ISystemSource _systemSource;
        private readonly INetworkSource _networkSource;
        private readonly IMonitorSource _monitorSource;
        private readonly IMessageSource _messageSource;
        private readonly ITouchCountSource _touchCountSource;
        private readonly ISelfCheckSource _selfCheckSource;
        private readonly IUvioSource _uvioSource;
        private readonly IInputSource _inputSource;

        public CompoundCurrentStatusBuilder(int topMemoryUsersCount, ISystemSource systemSource, INetworkSource networkSource, IMonitorSource monitorSource,
            IMessageSource messageSource, ITouchCountSource touchCountSource, ISelfCheckSource selfCheckSource, IUvioSource uvioSource, IInputSource inputSource)
        {
            _topMemoryUsersCount = topMemoryUsersCount;
            _systemSource = systemSource;
            _networkSource = networkSource;
            _monitorSource = monitorSource;
            _messageSource = messageSource;
            _touchCountSource = touchCountSource;
            _selfCheckSource = selfCheckSource;
            _uvioSource = uvioSource;
            _inputSource = inputSource;
        }

        public CurrentStatus GetCurrentStatus()
        {
            var status = new CurrentStatus
            {
                Connections = new List<CurrentStatus.Connection>(),
                Messages = new List<string>(),
                Checks = new List<CurrentStatus.SelfCheck>(),
                NetworkInputs = new List<CurrentStatus.NetworkInput>()
            };

            Try("system", () =>
            {
                status.SoftwareVersion = _systemSource.GetSoftwareVersion();
                var memoryUsage = _systemSource.GetAllMemoryUsageByNameAndSizeInMb().ToList();
                var uptime = _systemSource.GetUptime();
                var now = _systemSource.GetCurrentTime();
                status.SystemInformation = new CurrentStatus.System
                {
                    Uptime = new CurrentStatus.System.TimeSpan { Days = uptime.Days, Hours = uptime.Hours, Minutes = uptime.Minutes },
                    CpuTempInF = _systemSource.GetCpuTempInF(),
                    CpuFanSpeed = _systemSource.GetCpuFanSpeed(),
                    CpuUsage = _systemSource.GetCpuUsage(),
                    FreeDiskSpaceInMb = _systemSource.GetFreeDiskSpaceInMb(),
                    TotalMemoryUsedInMb = memoryUsage.Sum(m => m.Value),
                    TopMemoryUsers = memoryUsage.OrderByDescending(m => m.Value)
                        .Take(_topMemoryUsersCount)
                        .Select(m => new CurrentStatus.System.Program { Name = m.Key, MemoryUsedInMb = m.Value })
                        .ToList()
                };
                status.CurrentTime = new CurrentStatus.Time { Hour = now.Hour, Minute = now.Minute };
            });

            Try("network", () => status.Connections = _networkSource.GetNetworkAdapters()
                .Select(a => new CurrentStatus.Connection { Name = a.Item1, Info = a.Item2 })
                .ToList());

            Try("monitors", () =>
            {
                status.MonitorCount = _monitorSource.GetMonitorCount();
                status.MonitorResolution = _monitorSource.GetMonitorResolution();
            });

            Try("messages", () => status.Messages = _messageSource.GetMessages().ToList());

            Try("touch", () => status.NumberOfTouchDevices = _touchCountSource.GetNumberOfTouchDevices());

            Try("self checks", () => status.Checks = _selfCheckSource.GetSelfChecks()
                .Select(c => new CurrentStatus.SelfCheck { Name = c.Item1, Successful = c.Item2 })
                .ToList());

            Try("uvio", () =>
            {
                var hasUvioBoard = _uvioSource.HasUvioBoard();
                status.Uvio = new CurrentStatus.UvioStatus { HasUvioBoard = hasUvioBoard };
                if (hasUvioBoard)
                {
                    status.Uvio.FirmwareVersion = _uvioSource.GetFirmwareVersion();
                    status.Uvio.CpldVersion = _uvioSource.GetCpldVersion();
                    status.Uvio.FpgaTempInF = _uvioSource.GetFpgaTempInF();
                    status.Uvio.UvioBoardTempInF = _uvioSource.GetUvioBoardTempInF();
                    status.Uvio.Input1Info = _uvioSource.GetInput1Info();
                    status.Uvio.Input2Info = _uvioSource.GetInput2Info();
                }
            });

            Try("inputs", () => status.NetworkInputs = _inputSource.GetNetworkInputUsage());

            return status;
        }

        private static void Try(string part, Action build)
        {
            try
            {
                build();
            }
            catch (Exception e)
            {
                Log.Warn(e, "Unable to get the {0} part of the current status", part);
            }
        }
    }
}
