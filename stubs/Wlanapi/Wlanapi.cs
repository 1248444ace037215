// STAND-IN: wlanapi.dll, the Windows Native Wifi API, as 021 declares it (static class Wlanapi in
// Calrevel.Quateza.Wifi). The WLAN service answers, but no wireless adapter is present: a client handle
// opens, the interface list is empty, no notification is ever sent, and every call on an interface or on
// the hosted network fails as it does without a capable adapter. Built into 021's assembly (see
// Calrevel.Quateza.Wifi.csproj), because the callback type takes 021's WLAN_NOTIFICATION_DATA.
using System;
using System.Runtime.InteropServices;

namespace Calrevel.Quateza.Wifi
{
    public static class Wlanapi
    {
        private const uint ERROR_SUCCESS = 0;
        private const uint ERROR_INVALID_PARAMETER = 87;
        private const uint ERROR_NOT_FOUND = 1168;
        private const uint ERROR_INVALID_STATE = 5023;

        private static long _lastClientHandle;

        /// <summary>
        /// WLAN_NOTIFICATION_CALLBACK: called on a service thread for each notification of the registered sources.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void WLAN_NOTIFICATION_CALLBACK(ref WLAN_NOTIFICATION_DATA notificationData, IntPtr context);

        /// <summary>Opens a client handle to the WLAN service.</summary>
        public static uint WlanOpenHandle(uint clientVersion, IntPtr reserved, out uint negotiatedVersion, ref IntPtr clientHandle)
        {
            negotiatedVersion = 2;
            clientHandle = new IntPtr(System.Threading.Interlocked.Increment(ref _lastClientHandle));
            return ERROR_SUCCESS;
        }

        public static uint WlanCloseHandle(IntPtr clientHandle, IntPtr reserved)
        {
            return clientHandle == IntPtr.Zero ? ERROR_INVALID_PARAMETER : ERROR_SUCCESS;
        }

        /// <summary>Registers the callback; with no adapter nothing is ever reported to it.</summary>
        public static uint WlanRegisterNotification(IntPtr clientHandle, WLAN_NOTIFICATION_SOURCE notificationSource, bool ignoreDuplicate,
            WLAN_NOTIFICATION_CALLBACK callback, IntPtr context, IntPtr reserved, out WLAN_NOTIFICATION_SOURCE previousNotificationSource)
        {
            previousNotificationSource = WLAN_NOTIFICATION_SOURCE.None;
            return clientHandle == IntPtr.Zero ? ERROR_INVALID_PARAMETER : ERROR_SUCCESS;
        }

        /// <summary>Lists the wireless interfaces: a WLAN_INTERFACE_INFO_LIST with no items (free it with WlanFreeMemory).</summary>
        public static uint WlanEnumInterfaces(IntPtr clientHandle, IntPtr reserved, ref IntPtr interfaceList)
        {
            if (clientHandle == IntPtr.Zero)
            {
                return ERROR_INVALID_PARAMETER;
            }
            interfaceList = Marshal.AllocHGlobal(8);
            Marshal.WriteInt32(interfaceList, 0, 0);
            Marshal.WriteInt32(interfaceList, 4, 0);
            return ERROR_SUCCESS;
        }

        /// <summary>The visible networks of an interface; there is no interface to ask.</summary>
        public static uint WlanGetAvailableNetworkList(IntPtr clientHandle, ref Guid interfaceGuid, uint flags, IntPtr reserved, out IntPtr availableNetworkList)
        {
            availableNetworkList = IntPtr.Zero;
            return clientHandle == IntPtr.Zero ? ERROR_INVALID_PARAMETER : ERROR_NOT_FOUND;
        }

        /// <summary>Stores a profile on an interface; there is no interface to store it on.</summary>
        public static uint WlanSetProfile(IntPtr clientHandle, ref Guid interfaceGuid, uint flags, [MarshalAs(UnmanagedType.LPWStr)] string profileXml,
            [MarshalAs(UnmanagedType.LPWStr)] string allUserProfileSecurity, bool overwrite, IntPtr reserved, out uint reasonCode)
        {
            reasonCode = 0;
            return clientHandle == IntPtr.Zero ? ERROR_INVALID_PARAMETER : ERROR_NOT_FOUND;
        }

        /// <summary>Connects an interface; there is no interface to connect.</summary>
        public static uint WlanConnect(IntPtr clientHandle, ref Guid interfaceGuid, ref WLAN_CONNECTION_PARAMETERS connectionParameters, IntPtr reserved)
        {
            return clientHandle == IntPtr.Zero ? ERROR_INVALID_PARAMETER : ERROR_NOT_FOUND;
        }

        /// <summary>Frees memory this API returned.</summary>
        public static void WlanFreeMemory(IntPtr memory)
        {
            if (memory != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(memory);
            }
        }

        /// <summary>Sets a hosted network property; without a capable adapter the hosted network is unavailable.</summary>
        public static uint WlanHostedNetworkSetProperty(IntPtr clientHandle, WLAN_HOSTED_NETWORK_OPCODE opCode, uint dataSize, IntPtr data,
            out WLAN_HOSTED_NETWORK_REASON failReason, IntPtr reserved)
        {
            return HostedNetworkUnavailable(clientHandle, out failReason);
        }

        /// <summary>Sets the hosted network's key; without a capable adapter the hosted network is unavailable.</summary>
        public static uint WlanHostedNetworkSetSecondaryKey(IntPtr clientHandle, uint keyLength, byte[] keyData, bool isPassPhrase, bool persistent,
            out WLAN_HOSTED_NETWORK_REASON failReason, IntPtr reserved)
        {
            return HostedNetworkUnavailable(clientHandle, out failReason);
        }

        /// <summary>Starts the hosted network; without a capable adapter it is unavailable.</summary>
        public static uint WlanHostedNetworkStartUsing(IntPtr clientHandle, out WLAN_HOSTED_NETWORK_REASON failReason, IntPtr reserved)
        {
            return HostedNetworkUnavailable(clientHandle, out failReason);
        }

        /// <summary>Stops the hosted network; without a capable adapter it is unavailable.</summary>
        public static uint WlanHostedNetworkStopUsing(IntPtr clientHandle, out WLAN_HOSTED_NETWORK_REASON failReason, IntPtr reserved)
        {
            return HostedNetworkUnavailable(clientHandle, out failReason);
        }

        private static uint HostedNetworkUnavailable(IntPtr clientHandle, out WLAN_HOSTED_NETWORK_REASON failReason)
        {
            failReason = WLAN_HOSTED_NETWORK_REASON.wlan_hosted_network_reason_interface_unavailable;
            return clientHandle == IntPtr.Zero ? ERROR_INVALID_PARAMETER : ERROR_INVALID_STATE;
        }
    }
}
