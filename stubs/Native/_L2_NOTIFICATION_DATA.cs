// Stands in for the Windows SDK's L2_NOTIFICATION_DATA (l2cmn.h), the WLAN notification the native WlanAPI
// hands to 047's WifiWrapper.OnWlanCallback.
using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
public struct _L2_NOTIFICATION_DATA
{
	public uint NotificationSource;
	public uint NotificationCode;
	public Guid InterfaceGuid;
	public uint dwDataSize;
	public IntPtr pData;
}
