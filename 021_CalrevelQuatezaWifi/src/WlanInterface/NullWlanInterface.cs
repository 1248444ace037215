/*
 * Implements IWlanInterface without touching any hardware. It reports a zero handle, a fresh
 * default interface info and a not-ready state, and it discards every value set. Intialize only
 * writes a trace and returns true, so callers carry on as if setup succeeded.
 */
using System;

using FENVAVEL.Logging;

namespace Calrevel.Quateza.Wifi.WlanInterface
{
    public class NullWlanInterface
        : IWlanInterface
    {
        private static readonly TraceQueue Log = new TraceQueue("Calrevel.Quateza.Wifi.WLanHandler");

        #region Interface Implementation

        /// <summary>
        /// Nothing in this class raises this event, so subscribers never receive notifications.
        /// </summary>
        public event Action<WLAN_NOTIFICATION_DATA> WlanNotificationReceived;
        
        public IntPtr WlanHandle
        {
            get { return IntPtr.Zero; }
        }

        public WLAN_INTERFACE_INFO WlanInterfaceInfo
        {
            get { return new WLAN_INTERFACE_INFO(); }
            set { }
        }

        public WLAN_INTERFACE_STATE WlanInterfaceStatus
        {
            get { return WLAN_INTERFACE_STATE.wlan_interface_state_not_ready; }
            set { }
        }

        public bool Intialize()
        {
            NullWlanInterface.Log.Trace("I'm a null object. Doing nothing. Return true.");
            return true;
        }

        public void Shutdown()
        {
            // do nothing
        }

        public void Dispose()
        {
            // do nothing
        }

        #endregion  
    }
}
