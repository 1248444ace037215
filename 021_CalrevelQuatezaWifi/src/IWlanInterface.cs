/*
 * Contract for a wireless LAN interface wrapper: callers initialize it, read its handle, info and
 * state, receive notifications, then shut down.
 */
using System;

namespace Calrevel.Quateza.Wifi
{
    public interface IWlanInterface
    {
        event Action<WLAN_NOTIFICATION_DATA> WlanNotificationReceived;
        IntPtr WlanHandle { get; }
        WLAN_INTERFACE_INFO WlanInterfaceInfo { get; set; } // wlan interface information 
        WLAN_INTERFACE_STATE WlanInterfaceStatus { get; set; } // on/off, etc 

        bool Intialize();
        void Shutdown();
        void Dispose();
    }
}
