/*
 * Accepts Wi-Fi Direct group requests from native notifications, keeps the resulting session
 * handle for each peer MAC, and discovers nearby peers. The constructor hooks
 * ProcessGroupRequestReceivedEvent to a static notification event. That handler checks the raw
 * notification buffer and passes the inner session data to HandleGroupNotification.
 * HandleGroupNotification sets the config method, accepts the session, records the handle, may
 * write the pairing profile to a file, and then starts Miracast on the VSF driver. Startup turns
 * on the listen state and then loads the driver. Shutdown undoes both and then releases the native
 * helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using WiFiDirect.WFDWrapper;
using WiFiDirect.WFDPublicLibrary;
using FENVAVEL.Logging;
using System.Threading.Tasks;
using Calrevel.Wifi.Driver;
using System.Runtime.InteropServices;
using System.Runtime.ConstrainedExecution;
using Microsoft.Win32.SafeHandles;
using System.Net.Sockets;

namespace Calrevel.Wifi.WFD
{
    /// <summary>
    /// Simple wrapper around 'public API's' exposed by the driver/native dll. Provides a good
    /// reference implemantation of Wifi-Direct-Group creation.
    /// </summary>
    public class P2PTools
    {
        private IntPtr                      wfdDevDescriptor;
        private WFDAPIHelper                m_WFDHelper;
        private WFDNotifications            m_WFDNotifications;
        private WFDDeviceInfo               m_WFDDevInfo;
        private WFDPeerFinderHelper         m_WFDPeerFindHelper;
        private WFDRoleType                 m_WFDRoleType;
        private WFDAPIException             m_WFDException;
        private WFDPublicAPIHelper          m_WFDAPIHelper;
        /// <summary>
        /// Null by default; while it is null, no pairing profile file is written after an accept.
        /// </summary>
        private string                      m_AcceptProfileFilename;
        private string                      m_AcceptPskKey;
        private int                         m_GOIntent;
        private string                      m_AcceptGroupName;
        /// <summary>
        /// Passed to AcceptSession as the persistence flag and also printed as "Persistent" or
        /// "Temporary".
        /// </summary>
        private bool                        m_bPersisentGroup;
        private int                         m_ConfigMethod;
        /// <summary>
        /// Maps an upper-case colon MAC string to the native session handle returned by
        /// AcceptSession. A second accept from the same MAC replaces the stored handle.
        /// </summary>
        private Dictionary<string, IntPtr>  m_pDeviceSessionTable;
        private VSFDriver                   m_VSFDriver;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public unsafe P2PTools()
        {
            m_WFDHelper                      = new WFDAPIHelper();
            m_WFDNotifications               = new WFDNotifications();
            m_WFDPeerFindHelper              = new WFDPeerFinderHelper();
            m_WFDRoleType                    = WFDRoleType.WFD_ROLE_TYPE_UNKNOWN;
            m_WFDException                   = new WFDAPIException();
            m_WFDAPIHelper                   = new WFDPublicAPIHelper();
            m_AcceptPskKey                   = "00000000";
            m_GOIntent                       = 5;
            // The display config method also becomes the preferred method in
            // HandleGroupNotification.
            m_ConfigMethod                   = (int)WFDConfigMethod.WFD_CONFIG_METHOD_DISPLAY;
            m_bPersisentGroup                = true;
            m_AcceptGroupName                = "";
            m_AcceptProfileFilename          = null;
            m_VSFDriver                      = new VSFDriver();

            // The event is static, so every P2PTools instance adds its own handler, and each one
            // will see every group notification.
            WFDNotifications.WfdNotificationGroupRequestReceivedEvent += new WfdNotificationGroupRequestReceived( ProcessGroupRequestReceivedEvent );
            m_pDeviceSessionTable = new Dictionary<string, IntPtr>();
        }

        //calls the native code to set the enable listen state of the device.
        void BeDiscoverable(int bDiscoverable)
        {
            // Only the value 1 prints as true, but the raw integer is passed unchanged to
            // SetDiscoverableState.
            Console.WriteLine("BeDiscoverable called on PC. Listen state will be: {0}", (bDiscoverable == 1) ? true : false );
            m_WFDHelper.SetDiscoverableState(bDiscoverable);
        }

        /// <summary>
        /// Becomes discoverable before the driver loads. A driver startup failure is only printed,
        /// so the device stays discoverable.
        /// </summary>
        public void Startup( int bDiscoverable )
        {
            BeDiscoverable( bDiscoverable );

            if( !m_VSFDriver.Startup() )
                Console.WriteLine( "VSF Driver startup fails" );
        }

        //called by the application when shutting down. This function
        //cleans up all the (native)objects that were created. This function
        //also cleans up all the 'native' callbacks that were registered
        public void Shutdown()
        {
            // Unloads the VSF driver first, then turns off listening. It then closes the session
            // and client handle before the helpers and notifications are cleaned up and disposed.
            m_VSFDriver.Shutdown();
            BeDiscoverable(0);
            m_WFDAPIHelper.CloseSession(              );
            m_WFDAPIHelper.CloseClientHandle(         );
            m_WFDAPIHelper.Cleanup(                   );

            if (m_WFDHelper != null)
            {
                m_WFDHelper.Dispose();
            }

            m_WFDNotifications.Cleanup(               );

            if (m_WFDNotifications != null)
            {
                m_WFDNotifications.Dispose();
            }
        }

        public unsafe void ProcessGroupRequestReceivedEvent( void * pData)
        {
            Console.WriteLine("ProcessGroupRequestReceivedEvent");

            if ((IntPtr)pData == IntPtr.Zero)
            {
                Console.WriteLine("NULL notification data received");
                return;
            }

            // The first 32-bit value of the notification is its event source, and only
            // group-source notifications go on.
            uint nEventCatgoryType = (uint)(*(int*)(((Byte*)(pData))));
           
           if (nEventCatgoryType != (uint)WFD_EVENT_SOURCE.WFD_EVENT_SOURCE_GROUP)
           {
               Console.WriteLine("Source invalid. {0}", nEventCatgoryType);
               return;
           }

           // The second 32-bit value, at offset 4, selects the event type.
           uint nEventType = (uint)(*(int*)(((Byte*)pData + 4)));

           switch (nEventType)
               {
               case (uint)WFD_CB_EVENT_TYPE.WFD_CB_EVENT_GROUP_REQUEST_RECEIVED:
                   {
                       var ptrSession = default(Int64);
                       // The 64-bit value at offset 32 is used as the address of the inner
                       // notification data handed to HandleGroupNotification.
                       ptrSession     = *(Int64*)(((Byte*)pData + 32));
                       
                       void* pSession = (void*) ptrSession;
                      HandleGroupNotification(pSession);
                   }
                   break;
               case (uint)WFD_CB_EVENT_TYPE.WFD_CB_EVENT_GROUP_PEER_STATE_CHANGED:
                   {
                       Console.WriteLine("Received peer_state_change.");
                   }
                   break;
               default:
                   break;
           }
        }

        /// <summary>
        /// Take a buffer and print it out in a MAC address format.
        /// </summary>
        public unsafe String GetMacAddressString(byte* macAddressBytes)
        {
            return String.Format("{0:X02}:{1:X02}:{2:X02}:{3:X02}:{4:X02}:{5:X02}",
            macAddressBytes[0],
            macAddressBytes[1],
            macAddressBytes[2],
            macAddressBytes[3],
            macAddressBytes[4],
            macAddressBytes[5]);
        }

        /// <summary>
        /// Callback from native for group request received
        /// </summary>
        public unsafe void HandleGroupNotification( void* pData )
        {
            //safe default value
            int desiredConfigMethod = 0;

            void * pMacAddress;

            // The six bytes at offset 88 of the inner data are formatted later as the peer MAC
            // address.
            pMacAddress      = (void *) ((Byte*)pData + 88);

            try
            {
                var uGOConfigMethod = default(uint);
                // Each event type reads a config-method mask from its own offset: 72, 24 or 188.
                // The default branch behaves like the GC join case. The mask is kept in
                // uGOConfigMethod and also used to pick a preferred local method.
                switch (*(int*)((Byte*)pData + 4))
                {
                    case (int)WFD_CB_EVENT_TYPE.WFD_CB_EVENT_LOCAL_GO_NEG_REQUEST_SEND_CONF_REQ_RECEIVED:
                        m_WFDHelper.PreferredLocalPCConfigMethod = m_WFDHelper.ChooseLocalConfigMethodFromLocalSupported((uint)(*(int*)((Byte*)pData + 72)));
                        uGOConfigMethod = (uint)(*(int*)((Byte*)pData + 72));
                        break;
                    case (int)WFD_CB_EVENT_TYPE.WFD_CB_EVENT_REMOTE_GO_NEG_REQUEST_RECEIVED:
                        m_WFDHelper.PreferredLocalPCConfigMethod = m_WFDHelper.ChooseLocalConfigMethodFromLocalSupported((uint)(*(int*)((Byte*)pData + 24)));
                        uGOConfigMethod = (uint)(*(int*)((Byte*)pData + 24));
                        break;
                    case (int)WFD_CB_EVENT_TYPE.WFD_CB_EVENT_GC_JOIN_REQUEST_RECEIVED:
                        m_WFDHelper.PreferredLocalPCConfigMethod = m_WFDHelper.ChooseLocalConfigMethodFromRemoteSupported((uint)(*(int*)((Byte*)pData + 188)));
                        uGOConfigMethod = (uint)(*(int*)((Byte*)pData + 188)); //minimum requirement !! 
                        break;
                    default:
                        m_WFDHelper.PreferredLocalPCConfigMethod = m_WFDHelper.ChooseLocalConfigMethodFromRemoteSupported((uint)(*(int*)((Byte*)pData + 188)));
                        uGOConfigMethod = (uint)(*(int*)((Byte*)pData + 188)); //minimum requirement !! 
                        break;
                }

                //if we are a client and the GO tries to negotiate PBC we accept.
                if ((m_ConfigMethod & (int)WFDConfigMethod.WFD_CONFIG_METHOD_PUSH_BUTTON) != 0 )
                {
                    // desiredConfigMethod becomes 1 when the local mask has a method the peer mask
                    // lacks. For example, with only DISPLAY set locally and a peer mask without
                    // DISPLAY, it ends at 1. If every local method appears in the peer mask, it
                    // stays 0.
                    desiredConfigMethod = (((uGOConfigMethod & (int)WFDConfigMethod.WFD_CONFIG_METHOD_PUSH_BUTTON) == 0) ? 1 : desiredConfigMethod);
                }
                if ((m_ConfigMethod & (int)WFDConfigMethod.WFD_CONFIG_METHOD_KEYPAD) != 0)
                {
                    desiredConfigMethod = (((uGOConfigMethod & (int)WFDConfigMethod.WFD_CONFIG_METHOD_KEYPAD) == 0) ? 1 : desiredConfigMethod);
                }
                if ((m_ConfigMethod & (int)WFDConfigMethod.WFD_CONFIG_METHOD_DISPLAY) != 0)
                {
                    //Desire method is DISPLAY but peer is not supporting.
                    desiredConfigMethod = (((uGOConfigMethod & (int)WFDConfigMethod.WFD_CONFIG_METHOD_DISPLAY) == 0) ? 1 : desiredConfigMethod);
                }
                //Override the WFD framework default logic and force it to DESIRED_CONFIG_METHOD.

                m_WFDHelper.PreferredLocalPCConfigMethod = (uint)m_ConfigMethod;

                sbyte* psWPSKey = null;
                // AcceptSession takes ANSI byte pointers, so the key and group name are copied
                // into unmanaged memory and freed after the accept.
                psWPSKey = (sbyte*)(Marshal.StringToHGlobalAnsi(m_AcceptPskKey).ToPointer());

                Console.WriteLine("Accepting group request");
                Console.WriteLine("WPS Key        : {0}", m_AcceptPskKey);
                Console.WriteLine("Group Type     : {0}", m_bPersisentGroup ? "Persistent" : "Temporary");
                Console.WriteLine("Config Method  : {0:x}", m_WFDHelper.PreferredLocalPCConfigMethod);
                Console.WriteLine("Need input pin : {0}", false);
                Console.WriteLine("GO Intent      : {0}", m_GOIntent);

                sbyte* psGOName = null;
                // With no group name, psGOName stays null. FreeHGlobal on a zero pointer does
                // nothing, so the later free is harmless.
                if (m_AcceptGroupName != null)
                {
                    psGOName = (sbyte*)(Marshal.StringToHGlobalAnsi(m_AcceptGroupName).ToPointer());
                }

                void* pSessionHandle = null;
                // The 64-bit value at offset 8 of the inner data is the native session passed to
                // AcceptSession.
                void* pSession = (void*)*(long*)((Byte*)pData + 8);
                 // AcceptSession writes the new handle through &pSessionHandle, and a zero handle
                 // is treated as a failed accept.
                 m_WFDHelper.AcceptSession( pSession, psWPSKey, m_GOIntent, psGOName, &pSessionHandle, m_bPersisentGroup );

                if( (IntPtr)pSessionHandle == IntPtr.Zero )
                {
                    Console.WriteLine( "P2P fails accept Session!" );
                    return;
                }

                IntPtr sessionHandle = new IntPtr( pSessionHandle );

                string macAddress = GetMacAddressString((byte*)pMacAddress);
                
                // A repeat accept from the same MAC stores the newest session handle.
                m_pDeviceSessionTable[ macAddress ] = sessionHandle;

                Console.WriteLine( "Connected to MAC address: {0}", macAddress );

                // The preferred method is reset to 0 after the accept, so the next notification
                // starts from the switch above again.
                m_WFDHelper.PreferredLocalPCConfigMethod = 0;

                Marshal.FreeHGlobal((IntPtr)psWPSKey);
                Marshal.FreeHGlobal((IntPtr)psGOName);

                // Any existing profile file is deleted first. If no pair profile is then
                // available, the file is left absent instead of holding an older profile.
                if (File.Exists(m_AcceptProfileFilename))
                {
                    Console.WriteLine(String.Format("Profile output file '{0}' already exists. Deleting it.", m_AcceptProfileFilename));
                    File.Delete(m_AcceptProfileFilename);
                }


                if ((IntPtr)m_WFDHelper.XMLPairProfile != IntPtr.Zero && m_AcceptProfileFilename != null)
                {
                    Console.WriteLine(String.Format("writing new Profile output file '{0}'.", m_AcceptProfileFilename));
                    StreamWriter outputFile = File.CreateText(m_AcceptProfileFilename);
                    // The profile is read as a null-terminated UTF-16 string starting at
                    // XMLPairProfile.
                    outputFile.WriteLine(new String((char*)m_WFDHelper.XMLPairProfile));
                    if (outputFile != null)
                    {
                        outputFile.Dispose();
                    }
                }

                Console.WriteLine("Accepting devices has succeeded.");

                // Miracast runs on a thread-pool task so this callback returns without waiting,
                // and its bool result is not observed.
                System.Threading.Tasks.Task.Run(() => m_VSFDriver.MiracastRun());
                
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc.Message);
            }
        }
                
        /// <summary>
        /// Discovers nearby devices and maps their lower-case identifiers to their MAC addresses.
        /// </summary>
        public unsafe Dictionary<string, string> DiscoverDevices()
        {
            // Keys are lower-cased peer identifiers and values are lower-cased MAC strings. These
            // differ from the upper-case MAC keys in m_pDeviceSessionTable.
            Dictionary<string, string> macAddressesByPeerId = new Dictionary<string,string>();

            // The cache is flushed first so the list holds only devices found by this discovery.
            m_WFDHelper.FlushDiscoveryCache(      );
            uint count = m_WFDHelper.DiscoverDevices(   );

            if( (IntPtr)m_WFDHelper.DiscoveredDevices != IntPtr.Zero )
            {
                void * deviceListPtr = m_WFDHelper.DiscoveredDevices;
                // The count returned by DiscoverDevices is replaced by the entry count stored at
                // offset 4 of the list header.
                count   = (uint) (*(int*)(((Byte*)deviceListPtr + 4)));
                for (uint i = 0; i < count; ++i )
                {
                    // Entries are 216 bytes each after an 8-byte header. For i = 2, the entry
                    // starts at base + 8 + 432 = base + 440, its MAC at base + 448, and its
                    // identifier at base + 560.
                    IntPtr deviceDescPtr = (IntPtr)deviceListPtr + 4 + 4 + ( int )( i * 216 );
                    string macAddress = GetMacAddressString((byte*)(deviceDescPtr + 8)); 
                    // The identifier is read as a null-terminated UTF-16 string at offset 120 of
                    // the entry.
                    string peerIdentifier = new string((char*) (deviceDescPtr + 120));
                    // If two entries share an identifier, ignoring case, only the first entry's
                    // MAC is kept.
                    if( !macAddressesByPeerId.ContainsKey( peerIdentifier.ToLower() ) )
                        macAddressesByPeerId.Add(peerIdentifier.ToLower(), macAddress.ToLower());
                }
            }
            else
                Console.WriteLine("Not able to discover any devices");

            // The printed count is the number of list entries, including duplicates left out of
            // the dictionary. When no list is returned, it is the value DiscoverDevices returned.
            Console.WriteLine("Discovered {0} devices.", count);
            return macAddressesByPeerId;
        }
     }
} // end Calrevel.Wifi.WFD namespace
