// STAND-IN: OpenHardwareMonitor.Hardware.IHardware (OpenHardwareMonitorLib), the members Diagnostics calls.
namespace OpenHardwareMonitor.Hardware
{
    public interface IHardware
    {
        HardwareType HardwareType { get; }

        IHardware[] SubHardware { get; }

        ISensor[] Sensors { get; }

        void Update();
    }
}
