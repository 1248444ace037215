// STAND-IN: OpenHardwareMonitor.Hardware.ISensor (OpenHardwareMonitorLib), the members Diagnostics calls.
namespace OpenHardwareMonitor.Hardware
{
    public interface ISensor
    {
        string Name { get; }

        SensorType SensorType { get; }

        float? Value { get; }
    }
}
