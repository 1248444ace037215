using System;
using System.Runtime.InteropServices;
using FENVAVEL.Logging;

namespace Calrevel.Wifi.Driver
{
    /// <summary>
    /// Wrapper class around the VSF driver dll. Allows the host to communicate
    /// to the backend VSF AC via shared memory.
    /// </summary>
    public class VSFDriver
    {
        /// <summary>
        /// Module handle from LoadLibrary; IntPtr.Zero means no library is loaded. Every export
        /// lookup below goes through it, and Shutdown frees it and zeroes it again.
        /// </summary>
        private IntPtr            pVSFDriverDll;   // ptr for loading dll
        /// <summary>
        /// All driver exports are bound as Cdecl delegates. The signatures must match the native
        /// exports exactly, or the stack is corrupted on return.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate Int32 WlanConnectionSetting(IntPtr wlanHandle, IntPtr setting, Int32 size);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate Int32 VSFDriverInit();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate Int32 VSFDriverDeinit();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate Int32 VSFSetStationChannel(int channel);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate Int32 VSFSetWAPChannel(Int32 channel);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate Int32 VSFGetWAPChannel(ref Int32 channel);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate Int32 VSFSetP2PChannel(Int32 channel);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate Int32 VSFWAPDisassociatePeer(IntPtr macAddress, UInt16 reason);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate Int32 VSFWAPStationLeave(IntPtr macAddress);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate Int32 VSFWAPStationClear();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate Int32 VSFWAPStationJoin(IntPtr macAddress);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate Int32 VSFGetWAPStationRecvdFrameNum(IntPtr macAddress, out UInt32 frames);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate Int32 VSFWAPSetExcludedMacAddrList(IntPtr macAddrList, int numMac);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate Int32 VSFWAPClearExcludedMacAddrList();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate Int32 VSFMiracastRun();
        
        // Log manager for this class
        private TraceQueue Log = new TraceQueue( "Calrevel.Wifi.Driver.VSFDriver" );

        ///<summary>
        /// Initialize the VSFDriver, calls the constructor of this class
        ///</summary>
        public VSFDriver()
        {
            // Zero is the "not loaded" marker that Startup and Shutdown test against.
            pVSFDriverDll = IntPtr.Zero;    // initialize to zero
        }

        // Initial Startup of driver
        /// <summary>
        /// Allocate memory for the VSF Driver and call the necessary functions
        /// to initial the VSF Driver. This sets up the objects needed for 
        /// communicating between this host process and the back end VSF AC process.
        /// </summary>
        public bool Startup()
        {
            // Start fresh
            Shutdown();

            // Shutdown has just cleared the handle, so this load always runs. Calling Startup
            // again therefore deinitializes and reloads the driver rather than stacking loads.
            if (pVSFDriverDll == IntPtr.Zero)
                pVSFDriverDll = NativeMethods.LoadLibrary("VSFDriver.dll"); // force loading of library

            // Make sure dll has been loaded
            if (pVSFDriverDll == IntPtr.Zero)
            {
                // GetLastWin32Error is valid here because LoadLibrary is declared with
                // SetLastError = true. Another interop call placed before this line would
                // overwrite the code.
                Log.Error("VSFDriver: Failed to load VSFdriver.dll with system error code: " + Marshal.GetLastWin32Error().ToString()); 
                return false;
            }

            // If the export is missing, GetProcAddress returns zero and
            // GetDelegateForFunctionPointer throws. That exception is not caught here and reaches
            // the caller.
            VSFDriverInit VSFDriverInitPtr =
                (VSFDriverInit)Marshal.GetDelegateForFunctionPointer(
                                        NativeMethods.GetProcAddress(this.pVSFDriverDll, "vsf_driver_init"),
                                        typeof(VSFDriverInit));

            // halt the process if driver initialization fails
            if (VSFDriverInitPtr() < 0)
            {
                // The library stays loaded after a failed init, so a later Shutdown still calls
                // deinit and frees it.
                Log.Error("VSF Driver fails initialization!");
                return false;
            }

            // Every wrapper below assumes Startup returned true. With a zero handle,
            // GetProcAddress fails and the delegate creation throws.
            return true;
        }

        /// <summary>
        /// Set station channel. Logs an error if the driver rejects the channel.
        /// </summary>
        public bool SetStationChannel(Int32 channel)
        {
            // The export is looked up again on every call rather than cached. This keeps each
            // wrapper independent of load order, at the cost of one GetProcAddress per call.
            VSFSetStationChannel VSFSetStationChannel =
                (VSFSetStationChannel)Marshal.GetDelegateForFunctionPointer(
                                            NativeMethods.GetProcAddress(this.pVSFDriverDll, "vsf_driver_set_station_channel"),
                                            typeof(VSFSetStationChannel));

            // The driver reports failure with a negative return. Zero and positive values are both
            // treated as success.
            if (VSFSetStationChannel(channel) < 0)
            {
                Log.Error("Set Station Channel failed!");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Set WAP operation channel. Needs to be done for Miracast and must
        /// match the P2P channel
        /// </summary>
        public bool SetWAPChannel( int channel )
        {
            // The channel goes to the driver unchecked; the driver alone decides which values are
            // valid.
            VSFSetWAPChannel VSFSetWAPChannel =
                (VSFSetWAPChannel)Marshal.GetDelegateForFunctionPointer(
                                            NativeMethods.GetProcAddress(this.pVSFDriverDll, "vsf_driver_set_ap_channel"),
                                            typeof(VSFSetWAPChannel));

            // Only a negative result counts as rejection, the same convention as the other
            // setters.
            if (VSFSetWAPChannel(channel) < 0 )
            {
                Log.Error("Set WAP Channel failed!");
                return false;
            }

            return true;
        }

        /// <summary>
        /// unit test wrapper, API is in the VSFDriver but function is untested.
        /// </summary>
        public bool GetWAPChannel()
        {
            // The channel read from the driver lands in this local and is discarded. Callers learn
            // only whether the call succeeded.
            Int32 chan = 0;
            
            // The export name uses "wap" while the setter uses "ap". Both names must exist in the
            // library.
            VSFGetWAPChannel VSFGetWAPChannel =
                (VSFGetWAPChannel)Marshal.GetDelegateForFunctionPointer(
                                            NativeMethods.GetProcAddress(this.pVSFDriverDll, "vsf_driver_get_wap_channel"),
                                            typeof(VSFGetWAPChannel));

            // chan is passed by reference so the native side can write into it.
            if (VSFGetWAPChannel(ref chan) < 0)
            {
                // The message reads "Set" even though this is a read.
                Log.Error("Set WAP Channel failed!");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Set Wifi Direct operating channel.
        /// </summary>
        public bool SetWifiDirectChannel(int channel)
        {
                // Per the SetWAPChannel contract, this channel must match the WAP channel for
                // Miracast, and nothing here enforces that.
                VSFSetP2PChannel VSFSetP2PChannel =
                    (VSFSetP2PChannel)Marshal.GetDelegateForFunctionPointer(
                                                NativeMethods.GetProcAddress(this.pVSFDriverDll, "vsf_driver_set_p2p_channel"),
                                                typeof(VSFSetP2PChannel));

                // Failure is logged under the WAP channel message, so the log does not tell the
                // two channels apart.
                if (VSFSetP2PChannel(channel) < 0)
                {
                    // The same message text is shared with SetWAPChannel.
                    Log.Error("Set WAP Channel failed!");
                    return false;
                }                      

                return true;
        }
        
        /// <summary>
        /// Disassociates a device whether it is P2P Client or GO or WMM supported legacy device
        /// </summary>
        /// <param name="macAddress">MAC address of the device to disassociate from WAP</param>
        /// <param name="reason">Reason being given for the disassociation</param>
        public bool WAPDisassociatePeer(System.IntPtr macAddress, UInt16 reason)
        {
            
            // macAddress is passed straight through as a native pointer. The caller owns that
            // memory and must keep it valid for the whole call.
            VSFWAPDisassociatePeer VSFWAPDisassociatePeer =
                (VSFWAPDisassociatePeer)Marshal.GetDelegateForFunctionPointer(
                                            NativeMethods.GetProcAddress(this.pVSFDriverDll, "vsf_driver_wap_disassociate_peer"),
                                            typeof(VSFWAPDisassociatePeer));

            // reason is forwarded unchanged as a 16-bit value.
            if (VSFWAPDisassociatePeer(macAddress, reason) < 0) 
            {
                Log.Error("WAP Disassociate peer failed");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Clears the drivers list of MAC addresses to ignore when joining a
        /// WAP station.
        /// </summary>
        public bool WAPClearExlcudedMacAddressList()
        {
            // Clearing lets previously excluded devices be joined again by WAPStationJoin.
            VSFWAPClearExcludedMacAddrList VSFWAPClearExcludedMacAddrList = 
                (VSFWAPClearExcludedMacAddrList)Marshal.GetDelegateForFunctionPointer(
                                                NativeMethods.GetProcAddress(this.pVSFDriverDll, "vsf_driver_wap_clear_excluded_mac_list"),
                                                typeof(VSFWAPClearExcludedMacAddrList));

            // A negative result leaves the driver's exclusion list in an unknown state.
            if (VSFWAPClearExcludedMacAddrList() < 0) 
            {
                Log.Error("WAP excluded mac address list failed to clear");
                return false;
            }

            return true;
        }

        /// <summary>
        /// VSF driver won't connect to any of the MAC addresses when called in
        /// the WAPStationJoin function. This is to exclude WFD devices from 
        /// joining the Miracast WAP.
        /// </summary>
        public bool WAPSetExlcudedMacAddressList(System.IntPtr macAddressList, Int32 numMac )
        {
            // numMac is the count of addresses at macAddressList. The caller must supply a buffer
            // that holds at least that many entries.
            VSFWAPSetExcludedMacAddrList VSFWAPSetExcludedMacAddrList = 
                (VSFWAPSetExcludedMacAddrList)Marshal.GetDelegateForFunctionPointer(
                                                NativeMethods.GetProcAddress(this.pVSFDriverDll, "vsf_driver_wap_set_excluded_mac_list"),
                                                typeof(VSFWAPSetExcludedMacAddrList));

            // The list is read by native code during the call, so the pointer must stay valid
            // until this returns.
            if (VSFWAPSetExcludedMacAddrList(macAddressList, numMac) < 0) 
            {
                Log.Error("WAP excluded mac address list failed to set");
                return false;
            }

            return true;
        }


        /// <summary>
        /// Clears the station. This will drop and disable all connections from
        /// this station and prevent new connections.
        /// </summary>
        public bool WAPStationClear() 
        {                        
            // Per the summary, this drops every connection and blocks new ones until the station
            // is set up again.
            VSFWAPStationClear VSFWAPStationClear = 
                (VSFWAPStationClear)Marshal.GetDelegateForFunctionPointer(
                                                NativeMethods.GetProcAddress(this.pVSFDriverDll, "vsf_driver_wap_station_clear"),
                                                typeof(VSFWAPStationClear));

            // On failure, existing connections may still be present.
            if (VSFWAPStationClear() < 0 ) 
            {
                Log.Error("VSF: Failed to clear WAP station");
                return false;
            }
            
            return true;
            }

        /// <summary>
        /// Adds a device to the WAP station after station has been configured.
        /// </summary>
        /// <param name="macAddress">MAC address of the device to add to the WAP station</param>
        public bool WAPStationJoin(System.IntPtr macAddress) 
        {           
            // Per the summary, joining is only meaningful after the station is configured; this
            // wrapper does not check that.
            VSFWAPStationJoin VSFWAPStationJoin = 
                (VSFWAPStationJoin)Marshal.GetDelegateForFunctionPointer(
                                                NativeMethods.GetProcAddress(this.pVSFDriverDll, "vsf_driver_wap_station_join"),
                                                typeof(VSFWAPStationJoin));

            // Addresses on the excluded list are refused by the driver, not by this code.
            if (VSFWAPStationJoin(macAddress) < 0) 
                {
                    Log.Error("VSF: Failed to join WAP station");
                    return false;
                }

            return true;
            }

        /// <summary>
        /// Removes a device from the WAP station.
        /// </summary>
        /// <param name="macAddress">MAC address of the device to remove from the driver</param>
        public bool WAPStationLeave(System.IntPtr macAddress) 
        {
            // The pointer is only read by native code and is not freed here.
            VSFWAPStationLeave VSFWAPStationLeave = 
                (VSFWAPStationLeave)Marshal.GetDelegateForFunctionPointer(
                                                NativeMethods.GetProcAddress(this.pVSFDriverDll, "vsf_driver_wap_station_leave"),
                                                typeof(VSFWAPStationLeave));

            // A negative result means the driver still holds the device.
            if (VSFWAPStationLeave(macAddress) < 0) 
                {
                    // Only the pointer value gets logged here, not the MAC address bytes.
                    Log.Error("VSF: Failed to leave WAP station - {0}", macAddress.ToString() );
                    return false;
                }

            return true;
        }


        /// <summary>
        /// Not working - Intent is to check if the number of RTP received packets is incrementing.
        /// </summary>
        public bool WAPStationRecvdFrameNum( System.IntPtr macAddress, out UInt32 frames )
        {
            // frames is always assigned before return, which satisfies the out contract on both
            // paths.
            VSFGetWAPStationRecvdFrameNum VSFGetWAPStationRecvdFrameNum =
                  (VSFGetWAPStationRecvdFrameNum)Marshal.GetDelegateForFunctionPointer(
                                                NativeMethods.GetProcAddress(this.pVSFDriverDll, "vsf_driver_get_wap_station_recvd_frames_num"),
                                                typeof(VSFGetWAPStationRecvdFrameNum));

            // The native call writes this value. It is copied to frames only on success.
            uint frameNum = 0;
            // On failure, frames is forced to zero so callers never read a partial value.
            if (VSFGetWAPStationRecvdFrameNum(macAddress, out frameNum) < 0 )
            {
                // The message text is shared with WAPStationLeave.
                Log.Error("VSF: Failed to leave WAP station");
                frames = 0;
                return false;
            }
            
            // On the success path, the count comes straight from the native side.
            frames = frameNum;

            return true;
        }

        /// <summary>
        /// Initiate the Miracast thread.
        /// Needs to be run in it's own thread as it runs until told to exit via VSFDriver shutdown. 
        /// </summary>
        public void MiracastThreadWorker()
        {
            // Any exception, including a missing export, is caught and logged so the worker thread
            // never dies unhandled.
            try
            {
                // The native run call blocks until the driver is shut down, so this method must
                // run on its own thread.
                VSFMiracastRun VSFMiracastRun =
                (VSFMiracastRun)Marshal.GetDelegateForFunctionPointer(
                                            NativeMethods.GetProcAddress(this.pVSFDriverDll, "vsf_driver_miracast_run"),
                                            typeof(VSFMiracastRun));

                // A negative result means Miracast never started and the thread ends right away.
                if (VSFMiracastRun() < 0 )
                {
                    Log.Error( "Miracast can not run" );
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged here, not the stack trace.
                Log.Error("Miracast thread throw error-{0}", ex.Message);
            }
        }

        /// <summary>
        /// Launch Miracast and return right away
        /// </summary>
        public bool MiracastRun()
        {
            // This calls the same blocking export as MiracastThreadWorker. P2PTools wraps it in
            // Task.Run, and that is what makes it return right away.
            try
            {
                // A missing export throws here and is caught below.
                VSFMiracastRun VSFMiracastRun =
                (VSFMiracastRun)Marshal.GetDelegateForFunctionPointer(
                                            NativeMethods.GetProcAddress(this.pVSFDriverDll, "vsf_driver_miracast_run"),
                                            typeof(VSFMiracastRun));

                // Only this path reports false.
                if (VSFMiracastRun() < 0)
                {
                    // An exception takes a different path: it is logged and the method still
                    // returns true.
                    Log.Error("Miracast can not run");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // The full exception object is logged here, unlike in MiracastThreadWorker.
                Log.Error(ex, "Miracast thread throw error ");
            }

            return true;
        }


        /// <summary>
        /// Forwards a WLAN connection setting to the driver. With no library loaded, the call is
        /// silently skipped.
        /// </summary>
        public void WlanConnectionSetProperty(IntPtr wlanHandle, IntPtr setting, Int32 size)
        {
            // This wrapper, unlike the others, checks the handle first, so it is harmless before
            // Startup.
            if (pVSFDriverDll != IntPtr.Zero)
            {
                WlanConnectionSetting setConnectionProperty =
                    (WlanConnectionSetting)Marshal.GetDelegateForFunctionPointer(
                                                NativeMethods.GetProcAddress(this.pVSFDriverDll, "vsf_wlan_set_connection_property"),
                                                typeof(WlanConnectionSetting));

                // The native return value is ignored, so the caller cannot tell whether the
                // setting applied.
                setConnectionProperty( wlanHandle, setting, size );
            }
        }

        // Uninitializes this VSF driver host process class.
        public void Shutdown()
        {
            // Guarded so Shutdown can be called repeatedly, as Startup does before every load.
            if (pVSFDriverDll != IntPtr.Zero)
            {
                // The driver is deinitialized before the library is freed. Reversing these would
                // call into unmapped code.
                VSFDriverDeinit VSFDriverDeinitPtr =
                    (VSFDriverDeinit)Marshal.GetDelegateForFunctionPointer(
                                                NativeMethods.GetProcAddress(this.pVSFDriverDll, "vsf_driver_deinit"),
                                                typeof(VSFDriverDeinit));
                // The deinit result is ignored; the library is freed regardless.
                VSFDriverDeinitPtr();

                // After FreeLibrary, any delegate built from this handle points into freed code
                // and must not be called.
                NativeMethods.FreeLibrary(pVSFDriverDll);
                // Resetting the handle keeps a second Shutdown, or the next Startup, from touching
                // the freed module.
                pVSFDriverDll = IntPtr.Zero;
            }
        }

    } // end class VSFDriver

    /// <summary>
    /// Raw kernel32 imports used to load the driver and resolve its exports by name.
    /// </summary>
    static class NativeMethods
    {
        /// <summary>
        /// SetLastError = true is what makes Marshal.GetLastWin32Error meaningful after a failed
        /// load.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, EntryPoint="LoadLibrary")]
        public static extern IntPtr LoadLibrary(string dllToLoad);

        /// <summary>
        /// The procedure name is marshaled as an ANSI string, which is how GetProcAddress expects
        /// export names.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);

        /// <summary>
        /// The FreeLibrary result is ignored by the caller.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool FreeLibrary(IntPtr hModule);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern int GetLastError();

        /// <summary>
        /// CharSet.Auto picks the wide-character form on current Windows.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, EntryPoint="FormatMessage")]
        public static extern int FormatMessage(
                    Int32 dwFlags, 
                    string lpSource, 
                    Int32 dwMessageId, 
                    Int32 dwLanguageId, 
                    System.Text.StringBuilder lpBuffer, 
                    Int32 nSize, 
                    string[] Arguments);

    }
} // end namespace Calrevel.Wifi.Driver
