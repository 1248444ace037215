/*
 * Numbers device kinds from 0 to 6, among them volume, port and device interface.
 */
namespace Calrevel.Sys.Usb
{
    public enum DeviceType
    {
        Oem = 0,
        DevNode = 1,
        Volume = 2,
        Port = 3,
        Net = 4,
        DeviceInterface = 5,
        Handle = 6
    }
}
