// Stands in for the native WlanAPI class behind 047's WifiWrapper (a Native Wifi client: open a WLAN handle,
// list the interfaces and their visible networks, report WLAN notifications to the callback it was made
// with). No wireless adapter is present here: it has no interface and never reports a notification.
using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
public unsafe struct WlanAPI
{
	private IntPtr m_pOnWifiInterface;
	private int m_isOpen;

	/// <summary>Creates the client with the notification callback (a function taking an _L2_NOTIFICATION_DATA*).</summary>
	public static WlanAPI* Create(IntPtr onWifiInterface)
	{
		WlanAPI* wlanApi = (WlanAPI*)Module1.@new((ulong)sizeof(WlanAPI));
		wlanApi->m_pOnWifiInterface = onWifiInterface;
		return wlanApi;
	}

	/// <summary>Opens the client handle.</summary>
	public bool Open()
	{
		m_isOpen = 1;
		return true;
	}

	/// <summary>The number of wireless interfaces: none.</summary>
	public int GetNetworkInterfaceCount()
	{
		return 0;
	}

	/// <summary>Reads the visible networks of the interface; false, since there is no interface to read.</summary>
	public bool GetAvailableNetworkList()
	{
		return false;
	}

	/// <summary>Closes the client handle.</summary>
	public void Close()
	{
		m_isOpen = 0;
		m_pOnWifiInterface = IntPtr.Zero;
	}
}
