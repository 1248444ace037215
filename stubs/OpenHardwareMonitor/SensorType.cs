// STAND-IN: OpenHardwareMonitor.Hardware.SensorType (OpenHardwareMonitorLib), the names Diagnostics uses.
namespace OpenHardwareMonitor.Hardware
{
    public enum SensorType
    {
        Temperature,
        Fan
    }
}
