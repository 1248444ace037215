// Stand-in for Jungo.wdapi_dotnet.wdc_lib_decl, WinDriver's WDC library calls. No driver is installed
// here, so a PCI scan finds no card, opening or querying a card reports WD_DEVICE_NOT_FOUND, and
// every call on a device handle or a DMA buffer fails with WD_INVALID_HANDLE (no handle is ever opened,
// so no DMA buffer is ever locked).
using System;
using System.Text;

namespace Jungo.wdapi_dotnet
{
	public static class wdc_lib_decl
	{
		private const uint WD_STATUS_SUCCESS = (uint)WD_ERROR_CODES.WD_STATUS_SUCCESS;
		private const uint WD_DEVICE_NOT_FOUND = (uint)WD_ERROR_CODES.WD_DEVICE_NOT_FOUND;
		private const uint WD_INVALID_HANDLE = (uint)WD_ERROR_CODES.WD_INVALID_HANDLE;

		public static uint WDC_Version(StringBuilder sVersion, ref uint pdwVersion)
		{
			sVersion.Clear().Append("WinDriver stand-in (no driver, no PCI devices)");
			pdwVersion = 0;
			return WD_STATUS_SUCCESS;
		}

		/// <summary>
		/// Scans the PCI bus for cards with the given IDs (0 matches any); there is no card here.
		/// </summary>
		public static uint WDC_PciScanDevices(uint dwVendorId, uint dwDeviceId, WDC_PCI_SCAN_RESULT pPciScanResult)
		{
			pPciScanResult.dwNumDevices = 0;
			pPciScanResult.deviceId = new WD_PCI_ID[0];
			pPciScanResult.deviceSlot = new WD_PCI_SLOT[0];
			return WD_STATUS_SUCCESS;
		}

		public static uint WDC_PciGetDeviceInfo(WD_PCI_CARD_INFO pDeviceInfo)
		{
			return WD_DEVICE_NOT_FOUND;
		}

		public static uint WDC_PciDeviceOpen(ref WDC_DEVICE pDev, WD_PCI_CARD_INFO pDeviceInfo, IntPtr pDevCtx, IntPtr reserved, string pcKPDriverName, IntPtr pKPOpenData)
		{
			return WD_DEVICE_NOT_FOUND;
		}

		public static uint WDC_PciDeviceClose(IntPtr hDev)
		{
			return WD_INVALID_HANDLE;
		}

		public static bool WDC_AddrSpaceIsActive(IntPtr hDev, uint dwAddrSpace)
		{
			return false;
		}

		public static bool WDC_IntIsEnabled(IntPtr hDev)
		{
			return false;
		}

		public static uint WDC_IntEnable(WDC_DEVICE pDev, WD_TRANSFER[] pTransCmds, uint dwNumCmds, uint dwOptions, INT_HANDLER funcIntHandler, IntPtr pData, bool fUseKP)
		{
			return WD_INVALID_HANDLE;
		}

		public static uint WDC_IntDisable(WDC_DEVICE pDev)
		{
			return WD_INVALID_HANDLE;
		}

		public static uint WDC_ReadAddr32(IntPtr hDev, uint dwAddrSpace, ulong dwOffset, ref uint val)
		{
			val = 0;
			return WD_INVALID_HANDLE;
		}

		public static uint WDC_WriteAddr32(IntPtr hDev, uint dwAddrSpace, ulong dwOffset, uint val)
		{
			return WD_INVALID_HANDLE;
		}

		public static uint WDC_ReadAddrBlock(IntPtr hDev, uint dwAddrSpace, ulong dwOffset, uint dwBytes, IntPtr pData, WDC_ADDR_MODE mode, WDC_ADDR_RW_OPTIONS options)
		{
			return WD_INVALID_HANDLE;
		}

		public static uint WDC_WriteAddrBlock(IntPtr hDev, uint dwAddrSpace, ulong dwOffset, uint dwBytes, IntPtr pData, WDC_ADDR_MODE mode, WDC_ADDR_RW_OPTIONS options)
		{
			return WD_INVALID_HANDLE;
		}

		/// <summary>
		/// Allocates and locks a physically contiguous DMA buffer for the device: ppBuf gets its address,
		/// ppDma its WD_DMA.
		/// </summary>
		public static uint WDC_DMAContigBufLock(IntPtr hDev, ref IntPtr ppBuf, uint dwOptions, uint dwDMABufSize, ref IntPtr ppDma)
		{
			return WD_INVALID_HANDLE;
		}

		public static uint WDC_DMASyncCpu(IntPtr pDma)
		{
			return WD_INVALID_HANDLE;
		}

		public static uint WDC_DMASyncIo(IntPtr pDma)
		{
			return WD_INVALID_HANDLE;
		}

		public static uint WDC_DMABufUnlock(IntPtr pDma)
		{
			return WD_INVALID_HANDLE;
		}
	}
}
