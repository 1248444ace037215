// STAND-IN: OpenHardwareMonitor.Hardware.Computer (OpenHardwareMonitorLib). The real library reads
// CPU, mainboard, fan-controller and RAM sensors through a Windows kernel driver; none is present
// here, so Open finds no hardware and Hardware stays empty.
namespace OpenHardwareMonitor.Hardware
{
    public class Computer
    {
        private static readonly IHardware[] NoHardware = new IHardware[0];

        public bool CPUEnabled { get; set; }

        public bool MainboardEnabled { get; set; }

        public bool FanControllerEnabled { get; set; }

        public bool RAMEnabled { get; set; }

        public IHardware[] Hardware
        {
            get { return NoHardware; }
        }

        public void Open()
        {
        }

        public void Close()
        {
        }
    }
}
