// Stand-in for the native globals of 047 WifiCLR (the C++/CLI <Module> functions Module1 holds): the
// WlanAPI client's factory and members, and operator delete. The client is in WlanAPI.cs; no wireless
// adapter is present here. @new and delete are in Module1.cs.
using System;

public static unsafe partial class Module1
{
	/// <summary>Creates the native WLAN client that reports notifications to onWifiInterface.</summary>
	public static WlanAPI* adrastea_getWlanAPI(IntPtr onWifiInterface)
	{
		return WlanAPI.Create(onWifiInterface);
	}

	public static bool wlanAPI_open(WlanAPI* wlanApi)
	{
		return wlanApi->Open();
	}

	public static bool wlanAPI_getAvailableNetworkList(WlanAPI* wlanApi)
	{
		return wlanApi->GetAvailableNetworkList();
	}

	public static int wlanAPI_getNetworkInterfaceCount(WlanAPI* wlanApi)
	{
		return wlanApi->GetNetworkInterfaceCount();
	}

	/// <summary>WlanAPI::~WlanAPI(); the memory itself is freed by operator_delete.</summary>
	public static void wlanAPI_dtor(WlanAPI* wlanApi)
	{
		wlanApi->Close();
	}

	/// <summary>operator delete as 047 names it.</summary>
	public static void operator_delete(void* block)
	{
		delete(block);
	}
}
