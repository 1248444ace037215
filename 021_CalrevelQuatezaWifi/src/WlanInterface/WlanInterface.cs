using System;

using FENVAVEL.Logging;

namespace Calrevel.Quateza.Wifi.WlanInterface
{
    public class WlanInterface
        : IDisposable, IWlanInterface
    {

        #region Members
        private static readonly TraceQueue Log = new TraceQueue("Calrevel.Quateza.Wifi.WlanInterface");

        /// <summary>
        ///  Handle associated with subscriber updates.
        /// </summary>
        private IntPtr _wlanHandle = IntPtr.Zero;
        /// <summary>
        /// The delegate is held in a field so the garbage collector cannot reclaim it while the
        /// native service still holds the callback pointer. Reclaiming it would make later
        /// notifications call into freed code.
        /// </summary>
        private Wlanapi.WLAN_NOTIFICATION_CALLBACK _wlanNotificationCallback;
        private WLAN_INTERFACE_INFO_LIST _wlanInterfaceInfoList;
        private WLAN_INTERFACE_INFO _wlanInfaceInfo;
        #endregion

        public event Action<WLAN_NOTIFICATION_DATA> WlanNotificationReceived;

        #region IWlanInterface members

        /// <summary>
        /// Handle associated with subscriber updates.
        /// </summary>
        public IntPtr WlanHandle
        {
            get { return _wlanHandle; }
        }

        /// <summary>
        /// wlan interface information 
        /// </summary>
        public WLAN_INTERFACE_INFO WlanInterfaceInfo
        {
            get
            {
                return _wlanInfaceInfo;
            }
            set
            {
                // The assigned value is ignored, and the entry at dwIndex is taken instead. The
                // list must already be loaded, or InterfaceInfo is null.
                int index = _wlanInterfaceInfoList.dwIndex ;
                _wlanInfaceInfo = _wlanInterfaceInfoList.InterfaceInfo[index];
            }
        }

        /// <summary>
        /// Status of the WLAN interface.
        /// </summary>
        public WLAN_INTERFACE_STATE WlanInterfaceStatus
        {
            get { return _wlanInfaceInfo.isState; }
            // This changes only the cached copy, not the adapter.
            set { _wlanInfaceInfo.isState = value; }
        }


        /// <summary>
        ///  Opens the handle to wlan, registers for notifications and selects the supported wlan interface.
        /// </summary>
        public bool Intialize()
        {
            try
            {
                Log.Trace("Initializing handle to wlan.");
                WLAN_NOTIFICATION_SOURCE notificationSource;
                uint negotiatedVersion;
                _wlanNotificationCallback = this.OnWlanNotification;
                // The handle is opened with client version 2 of the API. A failing status is
                // turned into an exception and handled by the catch below.
                WlanUtils.Throw_On_Win32_Error(Wlanapi.WlanOpenHandle(2, IntPtr.Zero, out negotiatedVersion, ref this._wlanHandle));
                // Registers for all notification sources. Passing false for the ignore-duplicate
                // flag means repeated notifications are delivered too. The previous source
                // returned through the out parameter is not used.
                WlanUtils.Throw_On_Win32_Error(Wlanapi.WlanRegisterNotification(
                    _wlanHandle, 
                    WLAN_NOTIFICATION_SOURCE.All, 
                    false, 
                    _wlanNotificationCallback, 
                    IntPtr.Zero, IntPtr.Zero, out notificationSource));

                // get the list of wlan interfaces on this computer. Should only be one. 
                if (_wlanInterfaceInfoList.dwNumberOfItems == 0)
                {
                    // Enumeration only runs while no list is loaded, so a second Intialize keeps
                    // the earlier list and selection.
                    IntPtr interfaceList = new IntPtr();
                    WlanUtils.Throw_On_Win32_Error(Wlanapi.WlanEnumInterfaces(_wlanHandle, IntPtr.Zero, ref interfaceList));

                    _wlanInterfaceInfoList = new WLAN_INTERFACE_INFO_LIST(interfaceList);
                    
                    // The loop does not stop at the first match, so when several adapters match,
                    // the last one wins. If none matches, no interface is selected, and dwIndex
                    // keeps the value the service returned.
                    for(int i =0; i< _wlanInterfaceInfoList.dwNumberOfItems;i++)
                    {
                        // hardcoding this to support only the hardware we are targeting for. 
                        if (_wlanInterfaceInfoList.InterfaceInfo[i].strInterfaceDescription.Contains("Intel(R)") || 
                            _wlanInterfaceInfoList.InterfaceInfo[i].strInterfaceDescription.Contains("Qualcomm Atheros"))
                        {
                            // dwIndex must be set before the assignment below. The setter ignores
                            // its value and reads InterfaceInfo[dwIndex].
                            _wlanInterfaceInfoList.dwIndex = i;
                            WlanInterfaceInfo = _wlanInterfaceInfoList.InterfaceInfo[i];
                        }
                    
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Error(e, "Failed to subscribe to WLAN notifications.");
                // The return value is ignored. The handle is then zeroed so a later Shutdown does
                // not close it again.
                Wlanapi.WlanCloseHandle(_wlanHandle, IntPtr.Zero);
                _wlanHandle = IntPtr.Zero;
                return false;
            }
        }

        /// <summary>
        /// Close out the associated notification handle.
        /// </summary>
        public void Shutdown()
        {
            // Close the handle
            if (_wlanHandle != IntPtr.Zero)
            {
                Wlanapi.WlanCloseHandle(_wlanHandle, IntPtr.Zero);
            }

            // The handle is zeroed even when it was already zero, so calling Shutdown again is
            // harmless.
            _wlanHandle = IntPtr.Zero;
        }

        /// <summary>
        /// WLAN_NOTIFICATION_CALLBACK refers to a function that you implement and is not contained in the Wlanapi.dll library.
        /// </summary>
        private void OnWlanNotification(ref WLAN_NOTIFICATION_DATA notifyData, IntPtr context)
        {
            // The service calls this on its own thread, so handlers run there and not on the
            // thread that called Intialize.
            if (WlanNotificationReceived != null)
            {
                WlanNotificationReceived(notifyData);
            }
        }

        public void Dispose()
        {
            // Dispose leaves the handle open; only Shutdown closes it.
            Log.Trace("Disposing handle to wlan.");
            // do nothing
        }

        #endregion
    }
}
