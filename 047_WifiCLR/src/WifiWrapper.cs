/*
 * Wraps a native WLAN API object behind a managed IDisposable. Startup obtains and opens the
 * native object and keeps its pointer, the query methods pass that pointer on or return false or 0
 * when it is null, and Shutdown frees an allocated GCHandle and destroys the object.
 */
using System;
using System.Runtime.InteropServices;

using static Module1;

#pragma warning disable 477
namespace WifiCLR
{
public partial class WifiWrapper : IDisposable
{
private unsafe WlanAPI* m_pWlanAPI;
private GCHandle m_handleOnWifiInterfaceEvent;

public WifiWrapper()
{
}

private void ReleaseResources()
{
Shutdown();
}

public unsafe bool Startup()
{
// Destroys any object left by an earlier Startup before replacing the pointer.
DeleteWlanAPI();
WlanAPI* pWlanAPI = adrastea_getWlanAPI(m_pOnWifiInterface);
// Stored before the open call, so an object that fails to open is still destroyed by Shutdown.
m_pWlanAPI = pWlanAPI;
if (pWlanAPI == null)
{
return false;
}
return wlanAPI_open(pWlanAPI);
}

public void Shutdown()
{
if (m_handleOnWifiInterfaceEvent.IsAllocated)
{
m_handleOnWifiInterfaceEvent.Free();
}
DeleteWlanAPI();
}

public unsafe bool GetWlanAvailableNetworkList()
{
WlanAPI* pWlanAPI = m_pWlanAPI;
if (pWlanAPI == null)
{
return false;
}
return wlanAPI_getAvailableNetworkList(pWlanAPI);
}

public unsafe int GetNetworkInterfaceCount()
{
WlanAPI* pWlanAPI = m_pWlanAPI;
if (pWlanAPI == null)
{
return 0;
}

return wlanAPI_getNetworkInterfaceCount(pWlanAPI);
}

public static unsafe void OnWlanCallback(_L2_NOTIFICATION_DATA* pWlanNotificationData)
{
}

private unsafe void DeleteWlanAPI()
{
if (m_pWlanAPI != null)
{
WlanAPI* pWLanApi = m_pWlanAPI;
wlanAPI_dtor(pWLanApi);
// Runs after the destructor; nulling the field next makes repeated calls no-ops.
operator_delete(pWLanApi);
m_pWlanAPI = null;
}
}

protected virtual void Dispose(bool disposing)
{
if (disposing)
{
Shutdown();
}
}

public void Dispose()
{
// Do not change this code. Put cleanup code in Dispose(bool disposing) above.
Dispose(true);
GC.SuppressFinalize(this);
}
}
}
#pragma warning restore 477
