// Stand-in for the native globals of 048 WinDevices (the C++/CLI <Module> functions Module1 holds): the
// touch-screen manager HidMgr and the monitor manager MonitorMgr. No touch screen is present here: the touch
// manager finds no driver. The monitor manager finds the monitors in Monitors, none unless a test sets them,
// and a resolution set on one of them becomes its mode there. Their native types are 048's own opaque
// declarations (048_WinDevices/src/*.cs, built into this project, see Native.csproj), which are internal, hence
// InternalsVisibleTo. @new and delete are in Module1.cs.
using System;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("WinDevices")]

public static unsafe partial class Module1
{
	/// <summary>
	/// Test-only: the monitors plugged in, each by the factory output format number of its mode.
	/// </summary>
	public static ushort[] Monitors = new ushort[0];

	/// <summary>Deletes a native HidDevice (048 casts its pointer to Timestamp*).</summary>
	internal static void deleteh(Timestamp* device)
	{
		delete(device);
	}

	/// <summary>CalrevelMonitor::operator=: copies the whole native block.</summary>
	internal static void CalrevelMonitor_Assign(CalrevelMonitor* destination, CalrevelMonitor* source)
	{
		*destination = *source;
	}

	/// <summary>CalrevelMonitor::~CalrevelMonitor(); the stand-in's monitor owns nothing.</summary>
	internal static void CalrevelMonitor_Destroy(CalrevelMonitor* monitor)
	{
	}

	/// <summary>HidMgr::HidMgr() on the zeroed block from @new.</summary>
	internal static HidMgr* HidMgr_Construct(HidMgr* hidMgr)
	{
		return hidMgr;
	}

	/// <summary>Looks for the touch screens; no touch driver is loaded here, so it fails.</summary>
	internal static bool HidMgr_Initialize(HidMgr* hidMgr, int mode)
	{
		return false;
	}

	internal static int HidMgr_GetNumberOfTouchScreens(HidMgr* hidMgr)
	{
		return 0;
	}

	internal static void HidMgr_ResetTouchScreens(HidMgr* hidMgr)
	{
	}

	internal static void HidMgr_ReleaseTouchScreens(HidMgr* hidMgr)
	{
	}

	/// <summary>MonitorMgr::MonitorMgr() on the zeroed block from @new.</summary>
	internal static MonitorMgr* MonitorMgr_Construct(MonitorMgr* monitorMgr)
	{
		return monitorMgr;
	}

	/// <summary>Looks for the monitors: the manager's block keeps the number of those plugged in.</summary>
	internal static bool MonitorMgr_Initialize(MonitorMgr* monitorMgr, int mode)
	{
		*(int*)monitorMgr = Monitors.Length;
		return true;
	}

	internal static int MonitorMgr_GetNumberOfMonitors(MonitorMgr* monitorMgr)
	{
		return *(int*)monitorMgr;
	}

	/// <summary>Sets a found monitor's resolution; -1 (failure) when no monitor is at the index.</summary>
	internal static int MonitorMgr_SetResolution(MonitorMgr* monitorMgr, int monitorIndex, ushort resolutionId)
	{
		if (monitorIndex >= Math.Min(*(int*)monitorMgr, Monitors.Length))
			return -1;
		Monitors[monitorIndex] = resolutionId;
		return 0;
	}

	internal static void MonitorMgr_Release(MonitorMgr* monitorMgr)
	{
	}
}
