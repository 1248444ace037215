/*
 * Raises a single event whenever a USB device is attached or removed.
 */
using System;

namespace Calrevel.Sys
{
    public interface IUsbChangeNotifier
    {
        event EventHandler UsbDeviceArrivedOrLeft;
    }
}
