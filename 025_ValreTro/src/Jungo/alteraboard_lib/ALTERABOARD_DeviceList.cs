using System;
using System.Collections.Generic;
using Jungo.wdapi_dotnet;
using FENVAVEL.Logging;

namespace Jungo.alteraboard_lib
{
    /// <summary>
    /// The ALTERABOARD devices found on the PCI bus, in scan order. Init scans for them; Dispose
    /// closes every device in the list.
    /// </summary>
    public class ALTERABOARD_DeviceList : IDisposable
    {
        /// <summary>
        /// Altera's PCI vendor ID; device ID 0 matches any card of that vendor.
        /// </summary>
        const uint ALTERABOARD_DEFAULT_VENDOR_ID = 0x1172;
        const uint ALTERABOARD_DEFAULT_DEVICE_ID = 0x0;

        private readonly List<ALTERABOARD_Device> devices = new List<ALTERABOARD_Device>();

        public int Count
        {
            get { return devices.Count; }
        }

        public ALTERABOARD_Device this[int index]
        {
            get { return devices[index]; }
        }

        /// <summary>
        /// Scans the PCI bus and adds one device per matching card. Returns 0 on success, even
        /// when no card is found (Count is then 0), otherwise the WinDriver status of the scan.
        /// </summary>
        public uint Init()
        {
            WDC_PCI_SCAN_RESULT scanResult = new WDC_PCI_SCAN_RESULT();
            uint dwStatus = wdc_lib_decl.WDC_PciScanDevices(ALTERABOARD_DEFAULT_VENDOR_ID, ALTERABOARD_DEFAULT_DEVICE_ID, scanResult);
            if (dwStatus != 0)
            {
                TraceQueue.TraceOld(this, TracingLevel.Error, "ALTERABOARD_DeviceList.Init: Failed scanning the PCI bus. Error 0x{0:X} {1}",
                    dwStatus, utils.Stat2Str(dwStatus));
                return dwStatus;
            }

            if (scanResult.dwNumDevices == 0)
            {
                TraceQueue.TraceOld(this, TracingLevel.Warn, "ALTERABOARD_DeviceList.Init: No ALTERABOARD device found on the PCI bus");
            }

            for (int i = 0; i < scanResult.dwNumDevices; i++)
            {
                devices.Add(new ALTERABOARD_Device(scanResult.deviceId[i].dwVendorId, scanResult.deviceId[i].dwDeviceId, scanResult.deviceSlot[i]));
            }

            return 0;
        }

        public void Dispose()
        {
            foreach (ALTERABOARD_Device device in devices)
            {
                device.Dispose();
            }
            devices.Clear();
        }
    }
}
