using System;
using System.Collections.Generic;

namespace ValreTro.Common
{
    /// <summary>
    /// One health reading of the server and its I/O board (ValreTro.SystemCore.Diagnostics).
    /// Temperatures are in degrees Fahrenheit, RAM in MB, disk space in bytes, CPU usage in
    /// percent. The *MinMax members are filled only by Diagnostics.AverageTheList.
    /// </summary>
    public class DiagnosticInfo
    {
        public DateTime DateTimeTaken { get; set; }

        public double CpuTempature { get; set; }
        public DiagnosticMinMax<double> CpuTempatureMinMax { get; private set; }

        public double TotalCpuUsage { get; set; }
        public DiagnosticMinMax<double> TotalCpuUsageMinMax { get; private set; }

        /// <summary>
        /// Usage of each core, in core order.
        /// </summary>
        public List<double> CpuCoreUsage { get; set; }

        public int CpuFan { get; set; }
        public DiagnosticMinMax<int> CpuFanMinMax { get; private set; }

        public float RamUsed { get; set; }
        public DiagnosticMinMax<float> RamUsedMinMax { get; private set; }
        public long TotalRam { get; set; }

        public long UsedDiskSpaceInBytes { get; set; }
        public DiagnosticMinMax<long> UsedDiskSpaceInBytesMinMax { get; private set; }
        public long TotalDiskSpaceInBytes { get; set; }

        public int FpgaTempature { get; set; }
        public DiagnosticMinMax<int> FpgaTempatureMinMax { get; private set; }

        public int UvioBoardTempature { get; set; }
        public DiagnosticMinMax<int> UvioBoardTempatureMinMax { get; private set; }

        public bool HasUvioBoard { get; set; }
        public int FirmwareVersion { get; set; }
        public int FirmwareBuild { get; set; }
        public int FpgaFabricRevision { get; set; }
        public int FpgaFabricBuild { get; set; }
        public int CpldRevision { get; set; }
        public int CpldBuild { get; set; }
        public bool FirmwareMatch { get; set; }

        public int SoftwareVersionMajor { get; set; }
        public int SoftwareVersionMinor { get; set; }
        public int SoftwareVersionBuild { get; set; }
        public int SoftwareVersionRevision { get; set; }
        public bool SoftwareMatch { get; set; }

        public int Input1HActive { get; set; }
        public int Input1VActive { get; set; }
        public double Input1RefreshRate { get; set; }
        public bool Input1ConnectedDevice { get; set; }

        public int Input2HActive { get; set; }
        public int Input2VActive { get; set; }
        public double Input2RefreshRate { get; set; }
        public bool Input2ConnectedDevice { get; set; }

        public int Output1HActive { get; set; }
        public int Output1VActive { get; set; }
        public float Output1RefreshRate { get; set; }

        public int Output2HActive { get; set; }
        public int Output2VActive { get; set; }
        public float Output2RefreshRate { get; set; }

        public DiagnosticInfo()
        {
            CpuCoreUsage = new List<double>();
            CpuTempatureMinMax = new DiagnosticMinMax<double>();
            TotalCpuUsageMinMax = new DiagnosticMinMax<double>();
            CpuFanMinMax = new DiagnosticMinMax<int>();
            RamUsedMinMax = new DiagnosticMinMax<float>();
            UsedDiskSpaceInBytesMinMax = new DiagnosticMinMax<long>();
            FpgaTempatureMinMax = new DiagnosticMinMax<int>();
            UvioBoardTempatureMinMax = new DiagnosticMinMax<int>();
        }
    }
}
