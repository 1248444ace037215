// STAND-IN: OpenHardwareMonitor.Hardware.HardwareType (OpenHardwareMonitorLib), the names Diagnostics uses.
namespace OpenHardwareMonitor.Hardware
{
    public enum HardwareType
    {
        Mainboard,
        CPU
    }
}
