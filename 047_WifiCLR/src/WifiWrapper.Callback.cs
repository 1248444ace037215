using System;
using System.Runtime.InteropServices;

#pragma warning disable 477
namespace WifiCLR
{
/// <summary>
/// The other half of WifiWrapper: the native callback pointer that Startup hands to the native WlanAPI.
/// The delegate to OnWlanCallback is kept alive by m_handleOnWifiInterfaceEvent, which Shutdown frees.
/// </summary>
public partial class WifiWrapper
{
private unsafe delegate void OnWifiInterfaceEvent(_L2_NOTIFICATION_DATA* pWlanNotificationData);

private unsafe IntPtr m_pOnWifiInterface
{
get
{
if (!m_handleOnWifiInterfaceEvent.IsAllocated)
{
m_handleOnWifiInterfaceEvent = GCHandle.Alloc(new OnWifiInterfaceEvent(OnWlanCallback));
}
return Marshal.GetFunctionPointerForDelegate((Delegate)m_handleOnWifiInterfaceEvent.Target);
}
}
}
}
#pragma warning restore 477
