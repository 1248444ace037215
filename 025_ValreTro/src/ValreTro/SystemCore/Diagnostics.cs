/*
 * Collects a health snapshot of the host and its PCIe board, drives the board's fan and LED from
 * that snapshot, and turns snapshots into delimited log lines and averages. RunDiagnostics is the
 * entry point. Under a static lock it reuses the last result for ten seconds; otherwise it refills
 * one shared DiagnosticInfo from OpenHardwareMonitor sensors, the WMI memory total, Windows
 * performance counters and drive C. It then calls GetUvioBoardInfo, which reads the ident and
 * status packets and in turn calls SetFanSpeed and CheckForLEDChange. Those two read the host
 * fields filled earlier, so that order must hold. GetDataDelimited and ParseLogFileLine share one
 * field order, and GetRecordsFromLogFile and AverageTheList reduce parsed lines to averages with
 * minimums and maximums.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Xml.Serialization;
using FENVAVEL.Inputs;
using FENVAVEL.Logging;
using OpenHardwareMonitor.Hardware;
using Calrevel.Common;
using Calrevel.IO.PCIe;
using Calrevel.IO.Packets;
using Calrevel.IO.Packets.Ubi;
using ValreTro.Common;
using ValreTro.SystemCore;
using Calrevel.Net;
using WpfColor = System.Windows.Media.Color;
using DrawSysColor = System.Drawing.Color;
using SystemWindows = System.Windows;
namespace ValreTro.SystemCore
{
    public class Diagnostics
    {
        /// <summary>
        /// Temperature limits here are compared with values already converted by
        /// CelsiusToFahrenheit, so they are in degrees Fahrenheit. CheckForLEDChange turns the LED
        /// yellow at the warning value and red at the critical value, so a 185 F CPU reading gives
        /// yellow and 195 F gives red.
        /// </summary>
        public const float CPU_TEMP_WARNING = 180;
        public const float CPU_TEMP_CRITICAL = 195;
        public const float CPU_TEMP_MAX = 210;

        /// <summary>
        /// Percent limits for used RAM, checked as RamUsed * 100 / TotalRam. With 16384 MB total,
        /// 12288 MB used gives 75 and turns the LED yellow, and 14746 MB used gives about 90.002
        /// and turns it red.
        /// </summary>
        public const float RAM_USAGE_WARNING_PERCT = 75;
        public const float RAM_USAGE_CRITICAL_PERCT = 90;
        public const float RAM_USAGE_MAX_PERCT = 100;

        /// <summary>
        /// Board temperature limits, in Fahrenheit like the converted status packet values they are
        /// compared with. SetFanSpeed also uses the critical value, 155, as its FPGA threshold for
        /// the highest fan speed.
        /// </summary>
        public const float UVIO_TEMP_WARNING = 140;
        public const float UVIO_TEMP_CRITICAL = 155;
        public const float UVIO_TEMP_MAX = 170;

        /// <summary>
        /// Percent of drive C in use, computed as 100.0 * used / total so it keeps its fraction. A
        /// 500 GB drive with 490 GB used gives 98, which is yellow but not red.
        /// </summary>
        public const float USED_DISK_WARNING_PERCT = 97;
        public const float USED_DISK_CRITICAL_PERCT = 99;
        public const float USED_DISK_MAX_PERCT = 100;

        /// <summary>
        /// FPGA limits in Fahrenheit that only the LED check uses; fan speed has its own fixed FPGA
        /// steps of 120, 130 and 155.
        /// </summary>
        public const float FPGA_TEMP_WARNING = 150;
        public const float FPGA_TEMP_CRITICAL = 165;
        public const float FPGA_TEMP_MAX = 180;

        /// <summary>
        /// Limits for the overall load percent, which RunDiagnostics takes from the "_Total" entry
        /// of CpuUsage.
        /// </summary>
        public const float CPU_LOAD_WARNING_PERCT = 75;
        public const float CPU_LOAD_CRITICAL_PERCT = 90;
        public const float CPU_LOAD_MAX_PERCT = 100;

        /// <summary>
        /// Compared with the raw integer reading of the last mainboard fan sensor that
        /// GetCpuFanSpeed finds.
        /// </summary>
        public const float FAN_SPEED_WARNING = 13000;
        public const float FAN_SPEED_CRITICAL = 14000;
        public const float FAN_SPEED_MAX = 15000;

        private static readonly TraceQueue Log = new TraceQueue("ValreTro.SystemCore.Diagnostics");
        /// <summary>
        /// Static, so every instance shares it. RunDiagnostics holds it for a whole refresh, which
        /// stops two refreshes from using the CPU counter, the cached result and the board packet
        /// calls at the same time.
        /// </summary>
        private static readonly object _computerLock = new object();

        /// <summary>
        /// Static record of the last fan speed and LED severity, used only to log a change once.
        /// Because they start at Low and Normal, a first run that stays at those levels logs
        /// nothing, while the board is still written on every run.
        /// </summary>
        private static UbiFanSpeed _previousFanSpeed = UbiFanSpeed.Low;
        private static LedLightSeverities _previousLedLight = LedLightSeverities.Normal;

        private readonly PerformanceCounter ramCounter;
        private readonly PerformanceCounter cpuPerfMon;
        /// <summary>
        /// A single counter object serves every CPU instance by switching its InstanceName.
        /// cpuDictionary holds the previous raw sample for each instance name, which is the
        /// baseline for the next usage figure.
        /// </summary>
        private readonly PerformanceCounterCategory cpuCategory;
        private readonly string[] cpuInstances;
        private readonly Dictionary<string, CounterSample> cpuDictionary = new Dictionary<string,CounterSample>();

        private readonly UbiPCIInterface pciInterface;
        private const char DELIMITER = '|';
        private const string FILE_NAME_DATE_FORMAT = "yyyyMMdd";
        private const string FILE_ENTRY_DATETIME_FORMAT = "yyyy-MM-dd HH:mm:ss.fff";
        /// <summary>
        /// Total RAM in bytes, read once in the constructor. When that read fails it is 0, so
        /// TotalRam becomes 0 and RamUsed comes out as minus the available MB.
        /// </summary>
        private readonly long totalPhysicalMemory;
        private readonly bool simulateDevice;
        /// <summary>
        /// One DiagnosticInfo is created here and refilled in place by every refresh. All callers
        /// of RunDiagnostics get this same object and see it change on later refreshes, and any
        /// field a refresh does not reach keeps its earlier value.
        /// </summary>
        private readonly DiagnosticInfo lastDiagInfo;
        /// <summary>
        /// Local time of the last refresh attempt. MinValue makes the first RunDiagnostics call
        /// skip the ten second cache.
        /// </summary>
        private DateTime lastDiagInfoTime;

        /// <summary>
        /// LED values written when no limit is crossed, in the red, blue, green order that
        /// SetLEDLight takes.
        /// </summary>
        private readonly ushort defaultRedLight;
        private readonly ushort defaultBlueLight;
        private ushort defaultGreenLight;

        private readonly object lockObject = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="Diagnostics" /> class.
        /// </summary>
        /// <param name="PciInterface">The pci interface.</param>
        /// <param name="OutputConfig">output config.</param>
        /// <param name="SimulateDevice">if set to <c>true</c> [simulate device].</param>
        public Diagnostics(UbiPCIInterface PciInterface, OutputConfigUbi OutputConfig, bool SimulateDevice, ushort redlight, ushort bluelight, ushort greenlight)
        {
            lastDiagInfo = new DiagnosticInfo();
            lastDiagInfoTime = DateTime.MinValue;
            // If one of these constructors throws, the ones after it are not created. A missing
            // cpuCategory leaves cpuInstances null and CPU usage empty, and a missing ramCounter
            // makes every full refresh end in the catch block of RunDiagnostics.
            try
            {
                ramCounter = new PerformanceCounter("Memory", "Available MBytes");
                cpuPerfMon = new PerformanceCounter("Processor Information", "% Processor Time");
                cpuCategory = new PerformanceCounterCategory("Processor Information");
            }
            catch (Exception) { /* Do nothing. If the performance counters were not found.... chances are, they'll never be found. */ }

            pciInterface = PciInterface;
            this.OutputConfig = OutputConfig;
            simulateDevice = SimulateDevice;

            defaultRedLight = redlight;
            defaultBlueLight = bluelight;
            defaultGreenLight = greenlight;

            // Takes a first sample for each instance so that the first CpuUsage read already has a
            // baseline. Without it, the dictionary lookup in that read would throw for a missing
            // key.
            if (cpuCategory != null)
            {
                cpuInstances = cpuCategory.GetInstanceNames();
                foreach (string cpuInstance in cpuInstances)
                {
                    cpuPerfMon.InstanceName = cpuInstance;
                    cpuDictionary.Add(cpuInstance, cpuPerfMon.NextSample());
                }

            }

            // Stored in bytes. RAM figures elsewhere divide this by 1024 twice to get MB. Without
            // WMI (under Mono the query throws), it stays 0.
            try { totalPhysicalMemory = GetTotalPhysicalMemory(); }
            catch (Exception) { }
        }

        /// <summary>
        /// Gets or sets the output config.
        /// </summary>
        /// <value>The output config.</value>
        public OutputConfigUbi OutputConfig { get; private set; }

        /// <summary>
        /// Sets the output config.
        /// </summary>
        /// <param name="outputconfig">The outputconfig.</param>
        public void SetOutputConfig(OutputConfigUbi outputconfig)
        {
            // The new config is used from the next refresh that is not served from the ten second
            // cache.
            OutputConfig = outputconfig;
        }

        /// <summary>
        /// Gets the total physical memory in the server in bytes
        /// </summary>
        /// <returns></returns>
        private long GetTotalPhysicalMemory()
        {
            // Returns the first row's value, parsed from its string form. If the query yields no
            // rows the result is 0.
            var managementObjSearcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT TotalPhysicalMemory FROM Win32_ComputerSystem");
            var managementObjCollection = managementObjSearcher.Get();
            foreach (var managementObject in managementObjCollection)
            {
                return Int64.Parse(managementObject["TotalPhysicalMemory"].ToString());
            }
            return 0;
        }

        /// <summary>
        /// Usage per CPU instance, keyed by the full instance name such as "0,3", and "x,_Total"
        /// entries are dropped. Names with no comma, including a bare "_Total", are kept as they
        /// are.
        /// </summary>
        private Dictionary<string, double> CpuUsage
        {
            // Computes each kept instance's usage from its stored baseline and a fresh sample,
            // then stores another fresh sample as the next baseline, so each read covers only the
            // time since the previous read. Because it moves the single counter between instances,
            // it must not run on two threads at once.
            get
            {
                var usageCollection = new Dictionary<string, double>();
                if (cpuInstances != null)
                {
                    foreach (var instance in cpuInstances)
                    {
                        cpuPerfMon.InstanceName = instance;
                        if(instance.Contains(','))
                        {
                            // For "0,3" the part after the comma is "3" and the entry is kept. For
                            // "0,_Total" it is "_Total" and the entry is skipped, but its baseline
                            // below is still renewed.
                            var instanceToAdd = instance.Split(',')[1];
                            if (instanceToAdd != "_Total")
                                usageCollection.Add(instance, Calculate(cpuDictionary[instance], cpuPerfMon.NextSample()));
                        }
                        else
                            usageCollection.Add(instance, Calculate(cpuDictionary[instance], cpuPerfMon.NextSample()));
                        
                        cpuDictionary[instance] = cpuPerfMon.NextSample(); // reset the counter
                    }
                }
                return usageCollection;
            }
        }
        /// <summary>
        /// Turns two raw samples into a busy percent by treating the raw growth as the share of
        /// elapsed 100 ns ticks that were not busy. A raw rise of 3,000,000 over 10,000,000 ticks
        /// gives 100 * (1 - 0.3) = 70. Equal timestamps give 0 instead of dividing by zero.
        /// </summary>
        private double Calculate(CounterSample oldSample, CounterSample newSample)
        {
            double deltaValue = newSample.RawValue - oldSample.RawValue;
            double timeDelta = newSample.TimeStamp100nSec - oldSample.TimeStamp100nSec;
            if (timeDelta != 0)
                return 100 * (1 - deltaValue / timeDelta);
            return 0;
        }

        /// <summary>
        /// Fills the board part of a snapshot. In simulation it sets only the two temperatures and
        /// skips the fan and LED updates. Otherwise the temperatures start at 0. A failed ident or
        /// status read returns before HasUvioBoard and the firmware fields are set, so on the
        /// shared snapshot those fields keep what an earlier refresh stored.
        /// </summary>
        private void GetUvioBoardInfo(DiagnosticInfo diagInfo)
        {
            if (simulateDevice)
            {
                // Random.Next excludes its upper bound, so both simulated temperatures fall
                // between 100 and 249.
                var rand = new Random();
                diagInfo.FpgaTempature = rand.Next(100, 250);
                diagInfo.UvioBoardTempature = rand.Next(100, 250);
            }
            else
            {
                diagInfo.FpgaTempature = 0;
                diagInfo.UvioBoardTempature = 0;

                //Get the current software versions
                int majorVersion, minorVersion, buildNumber;
                // Software version is filled before the board checks, so it is present even when
                // no board answers.
                VersionPathUtility.GetLocalVersion(out majorVersion, out minorVersion, out buildNumber);
                diagInfo.SoftwareVersionMajor = majorVersion;
                diagInfo.SoftwareVersionMinor = minorVersion;
                diagInfo.SoftwareVersionBuild = buildNumber;

                var identPkt = new UbiIdentPacket();
                var statusPkt = new UbiStatusPacket();

                // With no interface the snapshot is marked as having no board and keeps the 0
                // temperatures set above.
                if (pciInterface == null)
                {
                    diagInfo.HasUvioBoard = false;
                    return;
                }

                // Both packets are read with the same 0, 0 arguments, and the status read is tried
                // only after the ident read succeeds.
                if (!pciInterface.GetPacket(identPkt, 0, 0, PacketType.Ident))
                {
                    Log.Warn("Failed to get ident packet for diagnostics");
                    return;
                }

                if (!pciInterface.GetPacket(statusPkt, 0, 0, PacketType.Status))
                {
                    Log.Warn("Failed to get status packet.");
                    return;
                }

                diagInfo.HasUvioBoard = true;
                diagInfo.FirmwareBuild = identPkt.FirmwareBuild;
                diagInfo.FirmwareVersion = identPkt.FirmwareVersion;
                diagInfo.FpgaFabricBuild = identPkt.FPGAFabricBuild;
                diagInfo.FpgaFabricRevision = identPkt.FPGAFabricRevision;
                diagInfo.CpldBuild = statusPkt.CPLDBuild;
                diagInfo.CpldRevision = statusPkt.CPLDRevision;

                // Both match flags are set to true whenever both packets were read; nothing here
                // compares versions.
                diagInfo.FirmwareMatch = true;
                diagInfo.SoftwareMatch = true;

                // Board temperatures go through the same integer conversion as the CPU value,
                // which keeps them on the Fahrenheit scale of every threshold they meet.
                diagInfo.FpgaTempature = CelsiusToFahrenheit(statusPkt.FPGATemperature);
                diagInfo.UvioBoardTempature = CelsiusToFahrenheit(statusPkt.BoardTemperature);

                diagInfo.Input1HActive = statusPkt.Input1DetectedHActive;
                diagInfo.Input1VActive = statusPkt.Input1DetectedVActive;
                // This converts the total period TimeSpan to a frequency in Hz. A zero period
                // reports 0.
                diagInfo.Input1RefreshRate = statusPkt.Input1DetectedVPeriod.TotalMilliseconds > 0 ? 1000.0 / statusPkt.Input1DetectedVPeriod.TotalMilliseconds : 0;

                // Input 2 uses the same period-to-frequency conversion as input 1, so a period of
                // 16.667 ms gives about 60 Hz.
                diagInfo.Input2HActive = statusPkt.Input2DetectedHActive;
                diagInfo.Input2VActive = statusPkt.Input2DetectedVActive;
                diagInfo.Input2RefreshRate = statusPkt.Input2DetectedVPeriod.TotalMilliseconds > 0 ? 1000.0 / statusPkt.Input2DetectedVPeriod.TotalMilliseconds : 0;

                diagInfo.Input1ConnectedDevice = statusPkt.Input1IsConnectionDetected;
                diagInfo.Input2ConnectedDevice = statusPkt.Input2IsConnectionDetected;

                // Outputs read 0 unless the current OutputConfig enables them. Both enabled
                // outputs take the same HActive, VActive and refresh rate from that one config.
                diagInfo.Output1HActive = 0;
                diagInfo.Output1VActive = 0;
                diagInfo.Output1RefreshRate = 0;
                diagInfo.Output2HActive = 0;
                diagInfo.Output2VActive = 0;
                diagInfo.Output2RefreshRate = 0;
                if(OutputConfig != null)
                {
                    if (OutputConfig.IsOutput1Enabled)
                    {
                        diagInfo.Output1HActive = OutputConfig.HActive;
                        diagInfo.Output1VActive = OutputConfig.VActive;
                        diagInfo.Output1RefreshRate = OutputConfig.RefreshRate.ToFloat();
                    }
                    if (OutputConfig.IsOutput2Enabled)
                    {
                        diagInfo.Output2HActive = OutputConfig.HActive;
                        diagInfo.Output2VActive = OutputConfig.VActive;
                        diagInfo.Output2RefreshRate = OutputConfig.RefreshRate.ToFloat();
                    }
                }


                // These two calls read the host figures that RunDiagnostics stored before calling
                // this method, together with the FPGA and board temperatures just set. They run
                // only when a board answered and the device is not simulated.
                SetFanSpeed(diagInfo);
                CheckForLEDChange(diagInfo);
            }
        }

        /// <summary>
        /// Sets the fan speed based on the CPU and FPGA temperatures.
        /// </summary>
        private void SetFanSpeed(DiagnosticInfo diagInfo)
        {
            // The checks run from the lowest step to the highest, and each match overwrites the
            // speed and the reason. The highest step reached wins, and within one step an FPGA
            // reason replaces a CPU reason. For example, a CPU at 165 F with an FPGA at 125 F
            // becomes Medium from the FPGA, then High from the CPU.
            var fanSpeed = UbiFanSpeed.Low;
            var reason = string.Empty;

            //Green
            if (diagInfo.CpuTempature >= 150)
            {
                fanSpeed = UbiFanSpeed.Medium;
                reason = "Cpu Temp is greater than warning threshold.";
            }
            if (diagInfo.FpgaTempature >= 120)
            {
                fanSpeed = UbiFanSpeed.Medium;
                reason = "Fpga temperature is greater than warning threshold.";

            }

            //Yellow
            if (diagInfo.CpuTempature >= 160)
            {
                fanSpeed = UbiFanSpeed.High;
                reason = "Cpu Temp is greater than warning threshold."; 
            }
            if (diagInfo.FpgaTempature >= 130)
            {
                fanSpeed = UbiFanSpeed.High;
                reason = "Fpga temperature is greater than warning threshold.";
            }

            //Red
            if (diagInfo.CpuTempature >= 185)
            {
                fanSpeed = UbiFanSpeed.Highest;
                reason = "Cpu Temp is greater than critical threshold.";
            }
            if (diagInfo.FpgaTempature >= UVIO_TEMP_CRITICAL)
            {
                fanSpeed = UbiFanSpeed.Highest;
                reason = "Fpga temperature is greater than critical threshold.";
            }

            // Only a change is logged: Low and Medium at trace level, High and Highest as a
            // warning that carries the reason.
            if(_previousFanSpeed != fanSpeed)
            {
                _previousFanSpeed = fanSpeed;
                if (fanSpeed == UbiFanSpeed.Low || fanSpeed == UbiFanSpeed.Medium)
                {
                    Log.Trace("Setting fan speed to " + fanSpeed);
                }
                else
                {
                    Log.Warn(reason + " Setting fan speed to " + fanSpeed);
                }
            }

            // The config packet is written on every call, even when the speed is unchanged, and
            // the delegate sets only the fan field.
            if (pciInterface != null)
            {
                pciInterface.ReadModifyWritePacket<UbiConfigPacket>(pkt =>
                {
                    pkt.FanSpeed = fanSpeed;
                });
            }
        }

        /// <summary>
        /// Severity levels for the LED, kept only to detect a change that is worth logging.
        /// </summary>
        private enum LedLightSeverities
        {
            Normal,
            Warn,
            Critical
        }

        /// <summary>
        /// Picks red if any critical limit is met, otherwise yellow if any warning limit is met,
        /// otherwise the default color, and writes that color to the board on every call. Reasons
        /// from every matching check are appended, so one log line can list several causes. A
        /// change of severity is logged once.
        /// </summary>
        private void CheckForLEDChange(DiagnosticInfo diagInfo)
        {
            var colorType = LedLightSeverities.Normal;
            var reason = string.Empty;

            //Check For Red
            if (diagInfo.CpuTempature >= CPU_TEMP_CRITICAL)
            {
                colorType = LedLightSeverities.Critical;
                reason += " Critical CPU Temp: " + diagInfo.CpuTempature;
            }
            if (diagInfo.RamUsed * 100 / diagInfo.TotalRam >= RAM_USAGE_CRITICAL_PERCT)
            {
                colorType = LedLightSeverities.Critical;
                reason += " Critical RAM Usage: " + (diagInfo.RamUsed * 100 / diagInfo.TotalRam);
            }
            if (diagInfo.UvioBoardTempature >= UVIO_TEMP_CRITICAL)
            {
                colorType = LedLightSeverities.Critical;
                reason += " Critical UVIO Temp: " + diagInfo.UvioBoardTempature;
            }
            // The 100.0 factor makes the division floating point, so 495 GB used of 500 GB gives
            // 99.0 and turns the LED red.
            if (100.0 * diagInfo.UsedDiskSpaceInBytes / diagInfo.TotalDiskSpaceInBytes >= USED_DISK_CRITICAL_PERCT)
            {
                colorType = LedLightSeverities.Critical;
                reason += " Critical Disk Usage: " + (100.0 * diagInfo.UsedDiskSpaceInBytes / diagInfo.TotalDiskSpaceInBytes);
            }
            if (diagInfo.FpgaTempature >= FPGA_TEMP_CRITICAL)
            {
                colorType = LedLightSeverities.Critical;
                reason += " Critical FPGA Temp: " + diagInfo.FpgaTempature;
            }
            if (diagInfo.TotalCpuUsage >= CPU_LOAD_CRITICAL_PERCT)
            {
                colorType = LedLightSeverities.Critical;
                reason += " Critical CPU Load: " + diagInfo.TotalCpuUsage;
            }
            if(diagInfo.CpuFan >= FAN_SPEED_CRITICAL)
            {
                colorType = LedLightSeverities.Critical;
                reason += " Critical Fan Speed: " + diagInfo.CpuFan;
            }
            // Red returns here, so the warning checks never run once any critical limit is met.
            if(colorType == LedLightSeverities.Critical)
            {
                if(_previousLedLight != colorType)
                {
                    Log.Warn("Setting LED light to red. " + reason);
                }
                _previousLedLight = colorType;
                // Color arguments are red, blue and green in that order; this sets red to full and
                // the others off.
                SetLEDLight(255, 0, 0);
                return;
            }
            
            //Check For Yellow
            if (diagInfo.CpuTempature >= CPU_TEMP_WARNING)
            {
                colorType = LedLightSeverities.Warn;
                reason += " CPU Temp: " + diagInfo.CpuTempature;
            }
            if (diagInfo.RamUsed * 100 / diagInfo.TotalRam >= RAM_USAGE_WARNING_PERCT)
            {
                colorType = LedLightSeverities.Warn;
                reason += " Ram Usage: " + (diagInfo.RamUsed * 100 / diagInfo.TotalRam);
            }
            if (diagInfo.UvioBoardTempature >= UVIO_TEMP_WARNING)
            {
                colorType = LedLightSeverities.Warn;
                reason += " Uvio Board Temp: " + diagInfo.UvioBoardTempature;
            }
            if (100.0 * diagInfo.UsedDiskSpaceInBytes / diagInfo.TotalDiskSpaceInBytes >= USED_DISK_WARNING_PERCT)
            {
                colorType = LedLightSeverities.Warn;
                reason += "Use disk space bytes: " + diagInfo.UsedDiskSpaceInBytes;
            }
            if (diagInfo.FpgaTempature >= FPGA_TEMP_WARNING)
            {
                colorType = LedLightSeverities.Warn;
                reason += "Use Fpga Temp: " + diagInfo.FpgaTempature;
            }
            if (diagInfo.TotalCpuUsage >= CPU_LOAD_WARNING_PERCT)
            {
                colorType = LedLightSeverities.Warn;
                reason += "Total Cpu Usage: " + diagInfo.TotalCpuUsage;
            }
            if (diagInfo.CpuFan >= FAN_SPEED_WARNING)
            {
                colorType = LedLightSeverities.Warn;
                reason += "Cpu Fan: " + diagInfo.CpuFan;
            }
            if (colorType == LedLightSeverities.Warn)
            {
                if (_previousLedLight != colorType)
                {
                    Log.Warn("Setting LED light to yellow. " + reason);
                }
                _previousLedLight = colorType;
                // In the red, blue, green order this sets red to 255, blue to 0 and green to 125
                // for the warning color.
                SetLEDLight(255, 0, 125);
                return;
            }

            // Normal writes the constructor's default values, and a return to normal is logged
            // only at trace level.
            if(_previousLedLight != colorType)
            {
                Log.Trace("Setting LED light to Normal.");
            }
            _previousLedLight = colorType;
            //Default Colors
            SetLEDLight(defaultRedLight, defaultBlueLight, defaultGreenLight);
        }

        /// <summary>
        /// Sets the three LED fields of the config packet in one read-modify-write call. Nothing
        /// happens without a PCI interface.
        /// </summary>
        private void SetLEDLight(ushort redlight, ushort bluelight, ushort greenlight)
        {
            if (pciInterface != null)
            {
                pciInterface.ReadModifyWritePacket<UbiConfigPacket>(pkt =>
                {
                    pkt.RedLEDLight = redlight;
                    pkt.BlueLEDLight = bluelight;
                    pkt.GreenLEDLight = greenlight;
                });
            }
        }

        /// <summary>
        /// Returns the value of the last "CPU Package" temperature sensor that has a value, across
        /// all CPU hardware. The caller treats this value as Celsius. No match, or any exception,
        /// gives 0.
        /// </summary>
        private double GetCpuTemp(Computer computer)
        {
            try
            {
                double cpuTemperature = 0;

                if (computer != null && computer.Hardware != null)
                {
                    foreach (var hw in computer.Hardware)
                    {
                        if (hw.HardwareType == HardwareType.CPU)
                        {
                            foreach (var sensor in hw.Sensors)
                            {
                                if (sensor.Name == "CPU Package" && sensor.SensorType == SensorType.Temperature)
                                {
                                    if (sensor.Value.HasValue)
                                    {
                                        cpuTemperature = sensor.Value.Value;
                                    }
                                }
                            }
                        }
                    }

                }

                return cpuTemperature;
            }
            catch (Exception) { return 0; }
        }

        /// <summary>
        /// Updates each mainboard sub-hardware item before reading it, then keeps the value of the
        /// last fan sensor that has one, truncated to int. With two fans reading 900 and 1200 in
        /// that order the result is 1200. No sensor, or any exception, gives 0.
        /// </summary>
        private int GetCpuFanSpeed(Computer computer)
        {
            try
            {
                int cpuFanSpeed = 0;

                if (computer != null && computer.Hardware != null)
                {
                    foreach (var hw in computer.Hardware)
                    {
                        if (hw.HardwareType == HardwareType.Mainboard)
                        {
                            foreach (var subhw in hw.SubHardware)
                            {
                                subhw.Update();

                                foreach (var sensor in subhw.Sensors)
                                {
                                    if (sensor.SensorType == SensorType.Fan)
                                    {
                                        if (sensor.Value.HasValue)
                                        {
                                            cpuFanSpeed = (int)sensor.Value.Value;
                                        }
                                    }
                                }
                            }
                        }

                    }

                }

                return cpuFanSpeed;
            }
            catch (Exception) { return 0; }
        }

        /// <summary>
        /// Used space is the total size minus the space available to the current user, so space
        /// held back by quotas counts as used.
        /// </summary>
        private long GetUsedDiskSpace()
        {
            var drive = new DriveInfo("C");
            return (drive.TotalSize - drive.AvailableFreeSpace);
        }

        /// <summary>
        /// Read live on each call, including the call from AverageTheList.
        /// </summary>
        private long GetTotalDiskSpace()
        {
            var drive = new DriveInfo("C");
            return (drive.TotalSize);
        }

        private List<double> GetCoresCpuUsage()
        {
            var usages = new List<double>();
            foreach (var c in CpuUsage.OrderBy(x => x.Key))
            {
                if (c.Key != "_Total")
                    usages.Add(c.Value);
            }
            return usages;
        }

        /// <summary>
        /// Returns the shared snapshot and refreshes it at most once per ten seconds for each
        /// instance, while the static lock keeps refreshes of all instances from overlapping.
        /// </summary>
        public DiagnosticInfo RunDiagnostics()
        {
            lock (_computerLock)
            {
                // When run in rapid succession, this method taxes the PC. 10 seconds is a balance of data & performance.
                if ((DateTime.Now - lastDiagInfoTime) < TimeSpan.FromSeconds(10))
                    return lastDiagInfo;

                try
                {
                    // A new OpenHardwareMonitor Computer is opened on each refresh and closed
                    // after the board data is read.
                    var computer = new Computer();
                    computer.Open();
                    computer.CPUEnabled = true;
                    computer.MainboardEnabled = true;
                    computer.FanControllerEnabled = true;
                    computer.RAMEnabled = true;

                    // The sensor reading is cast to int before conversion, so 45.9 C becomes 45
                    // and then 113 F.
                    lastDiagInfo.CpuTempature = CelsiusToFahrenheit((int)GetCpuTemp(computer));
                    lastDiagInfo.TotalDiskSpaceInBytes = GetTotalDiskSpace();
                    lastDiagInfo.UsedDiskSpaceInBytes = GetUsedDiskSpace();
                    // Both RAM figures are in MB. 17179869184 bytes gives a total of 16384, and
                    // with 4096 MB available that gives 12288 used.
                    lastDiagInfo.RamUsed = totalPhysicalMemory / 1024 / 1024 - ramCounter.NextValue();
                    lastDiagInfo.TotalRam = totalPhysicalMemory / 1024 / 1024;
                    var cpuUsage = CpuUsage;
                    // With no "_Total" key, FirstOrDefault yields a default pair and the load is
                    // 0.
                    lastDiagInfo.TotalCpuUsage = cpuUsage.FirstOrDefault(x => x.Key == "_Total").Value;
                    // Each CpuUsage read re-primes the baselines, so the total and per-core values
                    // are taken from the same single read.
                    lastDiagInfo.CpuCoreUsage = cpuUsage.Where(x => x.Key != "_Total").OrderBy(x => x.Key).Select(x => x.Value).ToList();
                    lastDiagInfo.CpuFan = GetCpuFanSpeed(computer);
                    // DateTimeTaken is stored in UTC, while the cache test above uses local time.
                    lastDiagInfo.DateTimeTaken = DateTime.UtcNow;

                    // Must follow the host readings above, because the fan and LED logic it
                    // triggers reads them.
                    GetUvioBoardInfo(lastDiagInfo);

                    computer.Close();

                    return lastDiagInfo;
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error reading computer info.");
                }
                finally
                {
                    // Runs on success and on failure, so a failed refresh also starts a ten second
                    // wait before the next attempt.
                    lastDiagInfoTime = DateTime.Now;
                }

                // Reached only after an exception. The snapshot returned holds the fields set
                // before the failure plus values from earlier refreshes.
                return lastDiagInfo;
            }
        }

        /// <summary>
        /// Writes 26 fields joined by '|' in the order that ParseLogFileLine reads them by index,
        /// so the two must change together. The first field is the UTC time of writing, not
        /// DateTimeTaken. Numbers use the current culture's formatting, which the parser's TryParse
        /// calls also use. Output refresh rates, totals and per-core usage are not written.
        /// </summary>
        private string GetDataDelimited(DiagnosticInfo diagInfo)
        {
            var sb = new StringBuilder();
            sb.Append(DateTime.UtcNow.ToString(FILE_ENTRY_DATETIME_FORMAT));
            sb.Append(DELIMITER);
            sb.Append(diagInfo.CpuTempature);
            sb.Append(DELIMITER);
            sb.Append(diagInfo.TotalCpuUsage);
            sb.Append(DELIMITER);
            sb.Append(diagInfo.RamUsed);
            sb.Append(DELIMITER);
            sb.Append(diagInfo.UsedDiskSpaceInBytes);
            sb.Append(DELIMITER);
            sb.Append(diagInfo.FpgaTempature);
            sb.Append(DELIMITER);
            sb.Append(diagInfo.UvioBoardTempature);
            sb.Append(DELIMITER);
            sb.Append(diagInfo.CpuFan);
            sb.Append(DELIMITER);
            sb.Append(diagInfo.FirmwareBuild);
            sb.Append(DELIMITER);
            sb.Append(diagInfo.FirmwareVersion);
            sb.Append(DELIMITER);
            sb.Append(diagInfo.FpgaFabricBuild);
            sb.Append(DELIMITER);
            sb.Append(diagInfo.FpgaFabricRevision);
            sb.Append(DELIMITER);
            sb.Append(diagInfo.Input1HActive);
            sb.Append(DELIMITER);
            sb.Append(diagInfo.Input1VActive);
            sb.Append(DELIMITER);
            sb.Append(diagInfo.Input1RefreshRate);
            sb.Append(DELIMITER);
            sb.Append(diagInfo.Input2HActive);
            sb.Append(DELIMITER);
            sb.Append(diagInfo.Input2VActive);
            sb.Append(DELIMITER);
            sb.Append(diagInfo.Input2RefreshRate);
            sb.Append(DELIMITER);
            sb.Append(diagInfo.Output1HActive);
            sb.Append(DELIMITER);
            sb.Append(diagInfo.Output1VActive);
            sb.Append(DELIMITER);
            sb.Append(diagInfo.Output2HActive);
            sb.Append(DELIMITER);
            sb.Append(diagInfo.Output2VActive);
            sb.Append(DELIMITER);
            sb.Append(diagInfo.SoftwareVersionMajor);
            sb.Append(DELIMITER);
            sb.Append(diagInfo.SoftwareVersionMinor);
            sb.Append(DELIMITER);
            sb.Append(diagInfo.SoftwareVersionBuild);
            sb.Append(DELIMITER);
            sb.Append(diagInfo.SoftwareVersionRevision);
            return sb.ToString();
        }

        /// <summary>
        /// Reads a line back by field index. A missing or unparsable field becomes 0 and a bad
        /// timestamp becomes 1 January 1900, so lines with fewer columns still load. An empty or
        /// null line returns a default DiagnosticInfo that this method leaves untouched.
        /// </summary>
        private DiagnosticInfo ParseLogFileLine(string line)
        {
            var diagInfo = new DiagnosticInfo();

            if(!string.IsNullOrEmpty(line))
            {
                var items = line.Split(DELIMITER);

                DateTime dt;
                // The written timestamp has no zone marker, so it parses back with an unspecified
                // kind while holding the UTC clock time.
                if(items.Length > 0 && DateTime.TryParse(items[0], out dt))
                {
                    diagInfo.DateTimeTaken = dt;
                }
                else
                {
                    diagInfo.DateTimeTaken = new DateTime(1900, 1, 1);
                }

                double temp;
                if(items.Length > 1 && double.TryParse(items[1], out temp))
                {
                    diagInfo.CpuTempature = temp;
                }
                else
                {
                    diagInfo.CpuTempature = 0;
                }

                if(items.Length > 2 && double.TryParse(items[2], out temp))
                {
                    diagInfo.TotalCpuUsage = temp;
                }
                else
                {
                    diagInfo.TotalCpuUsage = 0;
                }

                float ftemp;
                if(items.Length > 3 && float.TryParse(items[3], out ftemp))
                {
                    diagInfo.RamUsed = ftemp;
                }
                else
                {
                    diagInfo.RamUsed = 0;
                }

                long ltemp;
                if(items.Length > 4 && long.TryParse(items[4], out ltemp))
                {
                    diagInfo.UsedDiskSpaceInBytes = ltemp;
                }
                else
                {
                    diagInfo.UsedDiskSpaceInBytes = 0;
                }

                int itemp;
                if(items.Length > 5 && int.TryParse(items[5], out itemp))
                {
                    diagInfo.FpgaTempature = itemp;
                }
                else
                {
                    diagInfo.FpgaTempature = 0;
                }

                if(items.Length > 6 && int.TryParse(items[6], out itemp))
                {
                    diagInfo.UvioBoardTempature = itemp;
                }
                else
                {
                    diagInfo.UvioBoardTempature = 0;
                }

                if(items.Length > 7 && int.TryParse(items[7], out itemp))
                {
                    diagInfo.CpuFan = itemp;
                }
                else
                {
                    diagInfo.CpuFan = 0;
                }

                if(items.Length > 8 && int.TryParse(items[8], out itemp))
                {
                    diagInfo.FirmwareBuild = itemp;
                }
                else
                {
                    diagInfo.FirmwareBuild = 0;
                }

                if(items.Length > 9 && int.TryParse(items[9], out itemp))
                {
                    diagInfo.FirmwareVersion = itemp;
                }
                else
                {
                    diagInfo.FirmwareVersion = 0;
                }

                if(items.Length > 10 && int.TryParse(items[10], out itemp))
                {
                    diagInfo.FpgaFabricBuild = itemp;
                }
                else
                {
                    diagInfo.FpgaFabricBuild = 0;
                }

                if(items.Length > 11 && int.TryParse(items[11], out itemp))
                {
                    diagInfo.FpgaFabricRevision = itemp;
                }
                else
                {
                    diagInfo.FpgaFabricRevision = 0;
                }

                if(items.Length > 12 && int.TryParse(items[12], out itemp))
                {
                    diagInfo.Input1HActive = itemp;
                }
                else
                {
                    diagInfo.Input1HActive = 0;
                }

                if(items.Length > 13 && int.TryParse(items[13], out itemp))
                {
                    diagInfo.Input1VActive = itemp;
                }
                else
                {
                    diagInfo.Input1VActive = 0;
                }

                if(items.Length > 14 && double.TryParse(items[14], out temp))
                {
                    diagInfo.Input1RefreshRate = temp;
                }
                else
                {
                    diagInfo.Input1RefreshRate = 0;
                }

                if(items.Length > 15 && int.TryParse(items[15], out itemp))
                {
                    diagInfo.Input2HActive = itemp;
                }
                else
                {
                    diagInfo.Input2HActive = 0;
                }

                if(items.Length > 16 && int.TryParse(items[16], out itemp))
                {
                    diagInfo.Input2VActive = itemp;
                }
                else
                {
                    diagInfo.Input2VActive = 0;
                }

                if(items.Length > 17 && double.TryParse(items[17], out temp))
                {
                    diagInfo.Input2RefreshRate = temp;
                }
                else
                {
                    diagInfo.Input2RefreshRate = 0;
                }

                if(items.Length > 18 && int.TryParse(items[18], out itemp))
                {
                    diagInfo.Output1HActive = itemp;
                }
                else
                {
                    diagInfo.Output1HActive = 0;
                }

                if(items.Length > 19 && int.TryParse(items[19], out itemp))
                {
                    diagInfo.Output1VActive = itemp;
                }
                else
                {
                    diagInfo.Output1VActive = 0;
                }

                if(items.Length > 20 && int.TryParse(items[20], out itemp))
                {
                    diagInfo.Output2HActive = itemp;
                }
                else
                {
                    diagInfo.Output2HActive = 0;
                }

                if(items.Length > 21 && int.TryParse(items[21], out itemp))
                {
                    diagInfo.Output2VActive = itemp;
                }
                else
                {
                    diagInfo.Output2VActive = 0;
                }

                if(items.Length > 22 && int.TryParse(items[22], out itemp))
                {
                    diagInfo.SoftwareVersionMajor = itemp;
                }
                else
                {
                    diagInfo.SoftwareVersionMajor = 0;
                }

                if(items.Length > 23 && int.TryParse(items[23], out itemp))
                {
                    diagInfo.SoftwareVersionMinor = itemp;
                }
                else
                {
                    diagInfo.SoftwareVersionMinor = 0;
                }

                if(items.Length > 24 && int.TryParse(items[24], out itemp))
                {
                    diagInfo.SoftwareVersionBuild = itemp;
                }
                else
                {
                    diagInfo.SoftwareVersionBuild = 0;
                }

                if(items.Length > 25 && int.TryParse(items[25], out itemp))
                {
                    diagInfo.SoftwareVersionRevision = itemp;
                }
                else
                {
                    diagInfo.SoftwareVersionRevision = 0;
                }
            }

            return diagInfo;
        }

        /// <summary>
        /// Reads the whole file line by line and keeps entries whose time lies between startDate
        /// and endDate, both ends included. Lines with the 1900 fallback date drop out of any later
        /// range. File.ReadLines throws if the file does not exist. lockObject only stops reads
        /// through this one instance from overlapping. Each kept item comes from a second parse of
        /// the same line.
        /// </summary>
        private List<DiagnosticInfo> GetRecordsFromLogFile(string filePath, DateTime startDate, DateTime endDate)
        {
            var diagInfos = new List<DiagnosticInfo>();
            lock (lockObject)
            {
                foreach (var line in File.ReadLines(filePath))
                {
                    var diagInfo = ParseLogFileLine(line);
                    if (diagInfo.DateTimeTaken >= startDate && diagInfo.DateTimeTaken <= endDate)
                    {
                        diagInfos.Add(ParseLogFileLine(line));
                    }
                }
            }

            return diagInfos;
        }

        /// <summary>
        /// Averages the listed snapshots and, for each tracked value, records the maximum and
        /// minimum along with the time of the entry that held it. A null or empty list returns a
        /// fresh DiagnosticInfo with none of these fields set.
        /// </summary>
        public DiagnosticInfo AverageTheList(List<DiagnosticInfo> diagInfo)
        {
            var avgDiagInfo = new DiagnosticInfo();
            if (diagInfo != null && diagInfo.Count > 0)
            {
                avgDiagInfo.TotalCpuUsage = diagInfo.Average(x => x.TotalCpuUsage);
                // Integer fields are truncated after averaging, so FPGA readings of 120 and 121
                // average to 120.5 and are stored as 120.
                avgDiagInfo.UvioBoardTempature = (int)diagInfo.Average(x => x.UvioBoardTempature);
                avgDiagInfo.FpgaTempature = (int)diagInfo.Average(x => x.FpgaTempature);
                avgDiagInfo.RamUsed = diagInfo.Average(x => x.RamUsed);
                avgDiagInfo.CpuTempature = diagInfo.Average(x => x.CpuTempature);
                avgDiagInfo.UsedDiskSpaceInBytes = (long)diagInfo.Average(x => x.UsedDiskSpaceInBytes);
                avgDiagInfo.CpuFan = (int)diagInfo.Average(x => x.CpuFan);
                // The result's time is the first list entry's time, which is the earliest only
                // when the list is in time order.
                avgDiagInfo.DateTimeTaken = diagInfo[0].DateTimeTaken;

                // OrderBy and OrderByDescending are stable, so on ties the earliest list entry
                // supplies the value. Each value and its time sort by the same key, so both always
                // come from one entry.
                avgDiagInfo.TotalCpuUsageMinMax.Max = diagInfo.OrderByDescending(x => x.TotalCpuUsage).First().TotalCpuUsage;
                avgDiagInfo.TotalCpuUsageMinMax.MaxDateTime = diagInfo.OrderByDescending(x => x.TotalCpuUsage).First().DateTimeTaken;
                avgDiagInfo.TotalCpuUsageMinMax.Min = diagInfo.OrderBy(x => x.TotalCpuUsage).First().TotalCpuUsage;
                avgDiagInfo.TotalCpuUsageMinMax.MinDateTime = diagInfo.OrderBy(x => x.TotalCpuUsage).First().DateTimeTaken;

                avgDiagInfo.FpgaTempatureMinMax.Max = diagInfo.OrderByDescending(x => x.FpgaTempature).First().FpgaTempature;
                avgDiagInfo.FpgaTempatureMinMax.MaxDateTime = diagInfo.OrderByDescending(x => x.FpgaTempature).First().DateTimeTaken;
                avgDiagInfo.FpgaTempatureMinMax.Min = diagInfo.OrderBy(x => x.FpgaTempature).First().FpgaTempature;
                avgDiagInfo.FpgaTempatureMinMax.MinDateTime = diagInfo.OrderBy(x => x.FpgaTempature).First().DateTimeTaken;

                avgDiagInfo.UvioBoardTempatureMinMax.Max = diagInfo.OrderByDescending(x => x.UvioBoardTempature).First().UvioBoardTempature;
                avgDiagInfo.UvioBoardTempatureMinMax.MaxDateTime = diagInfo.OrderByDescending(x => x.UvioBoardTempature).First().DateTimeTaken;
                avgDiagInfo.UvioBoardTempatureMinMax.Min = diagInfo.OrderBy(x => x.UvioBoardTempature).First().UvioBoardTempature;
                avgDiagInfo.UvioBoardTempatureMinMax.MinDateTime = diagInfo.OrderBy(x => x.UvioBoardTempature).First().DateTimeTaken;

                avgDiagInfo.RamUsedMinMax.Max = diagInfo.OrderByDescending(x => x.RamUsed).First().RamUsed;
                avgDiagInfo.RamUsedMinMax.MaxDateTime = diagInfo.OrderByDescending(x => x.RamUsed).First().DateTimeTaken;
                avgDiagInfo.RamUsedMinMax.Min = diagInfo.OrderBy(x => x.RamUsed).First().RamUsed;
                avgDiagInfo.RamUsedMinMax.MinDateTime = diagInfo.OrderBy(x => x.RamUsed).First().DateTimeTaken;

                avgDiagInfo.CpuTempatureMinMax.Max = diagInfo.OrderByDescending(x => x.CpuTempature).First().CpuTempature;
                avgDiagInfo.CpuTempatureMinMax.MaxDateTime = diagInfo.OrderByDescending(x => x.CpuTempature).First().DateTimeTaken;
                avgDiagInfo.CpuTempatureMinMax.Min = diagInfo.OrderBy(x => x.CpuTempature).First().CpuTempature;
                avgDiagInfo.CpuTempatureMinMax.MinDateTime = diagInfo.OrderBy(x => x.CpuTempature).First().DateTimeTaken;

                avgDiagInfo.UsedDiskSpaceInBytesMinMax.Max = diagInfo.OrderByDescending(x => x.UsedDiskSpaceInBytes).First().UsedDiskSpaceInBytes;
                avgDiagInfo.UsedDiskSpaceInBytesMinMax.MaxDateTime = diagInfo.OrderByDescending(x => x.UsedDiskSpaceInBytes).First().DateTimeTaken;
                avgDiagInfo.UsedDiskSpaceInBytesMinMax.Min = diagInfo.OrderBy(x => x.UsedDiskSpaceInBytes).First().UsedDiskSpaceInBytes;
                avgDiagInfo.UsedDiskSpaceInBytesMinMax.MinDateTime = diagInfo.OrderBy(x => x.UsedDiskSpaceInBytes).First().DateTimeTaken;

                avgDiagInfo.CpuFanMinMax.Max = diagInfo.OrderByDescending(x => x.CpuFan).First().CpuFan;
                avgDiagInfo.CpuFanMinMax.MaxDateTime = diagInfo.OrderByDescending(x => x.CpuFan).First().DateTimeTaken;
                avgDiagInfo.CpuFanMinMax.Min = diagInfo.OrderBy(x => x.CpuFan).First().CpuFan;
                avgDiagInfo.CpuFanMinMax.MinDateTime = diagInfo.OrderBy(x => x.CpuFan).First().DateTimeTaken;

                // Totals are not averaged. The disk total is read live from drive C and the RAM
                // total comes from the constructor's WMI read, both at the time of this call.
                avgDiagInfo.TotalDiskSpaceInBytes = GetTotalDiskSpace();
                avgDiagInfo.TotalRam = totalPhysicalMemory / 1024 / 1024;
            }

            return avgDiagInfo;
        }

        /// <summary>
        /// Integer math truncates after multiplying. 100 C gives 900 / 5 + 32 = 212, while 37 C
        /// gives 333 / 5 = 66 and so 98.
        /// </summary>
        private int CelsiusToFahrenheit(int celsius)
        {
            return ((celsius * 9) / 5) + 32;
        }

        private double FahrenheitToCelsius(double fahrenheit)
        {
            return (((fahrenheit - 32) * 5) / 9);
        }
    }
}
