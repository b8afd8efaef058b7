using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;

using IXVEVO.Models.Core;
using IXVEVO.Models.Network.Interfaces;

using IXVEVO.Desktop.Utility;

namespace IXVEVO.Desktop.Models.Network
{
    /// <summary>
    /// Manager to report on wlan availability
    /// </summary>
    public class NativeWlanManager : DisposableBase, IWlanManager
    {
        /// <summary>
        /// Loaded from AppSettings.HomeDirectory by plain concatenation, so that directory string
        /// must end with a path separator.
        /// </summary>
        private string NATIVE_WLAN_MANAGER_DLL_NAME = "hpwlanmanager.dll";

        public NativeWlanManager()
        {
        }

        /// <summary>
        /// Add a wireless network to the local inventory of available networks
        /// </summary>
        /// <param name="wlanSSID">The SSID the WLAN to add is advertising</param>
        /// <returns>True if successful</returns>
        public bool AddWlan(string wlanSSID)
        {
            bool result = false;

            // The native library is loaded lazily on the first call. A null or empty SSID returns
            // false without calling into the library.
            if (Initialize() == true)
            {
                if (string.IsNullOrEmpty(wlanSSID) == false)
                {
                    result = _addWlan(_wlanManagerToken, wlanSSID);
                }
            }
            return (result);
        }

        /// <summary>
        /// Remove a wireless network from the local inventory of available networks
        /// </summary>
        /// <param name="wlanSSID">The SSID the WLAN to remove is advertising</param>
        /// <returns>True if successful</returns>
        public bool RemoveWlan(string wlanSSID)
        {
            bool result = false;

            if (Initialize() == true)
            {
                if (string.IsNullOrEmpty(wlanSSID) == false)
                {
                    result = _removeWlan(_wlanManagerToken, wlanSSID);
                }
            }
            return (result);
        }

        /// <summary>
        /// Add or remove a wireless network from the local inventory of available networks
        /// </summary>
        /// <param name="wlanSSID">The SSID the WLAN to add is advertising</param>
        /// <returns>True if successful</returns>
        public bool CanActivateWlan(string wlanSSID, bool activate = true)
        {
            bool result = false;

            if (Initialize() == true)
            {
                if (string.IsNullOrEmpty(wlanSSID) == false)
                {
                    result = _canActivateWlan(_wlanManagerToken, wlanSSID, activate);
                }
            }
            return (result);
        }

        /// <summary>
        /// Delegate definition to create the wireless network manager managed object
        /// </summary>
        /// <returns>A wireless network manager managed object token</returns>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate IntPtr DllCreateWlanManager();

        /// <summary>
        /// Delegate definition to destroy the wireless network manager managed object
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void DllReleaseWlanManager(IntPtr token);

        /// <summary>
        /// Delegate definition to add a wireless network to the local inventory of available networks
        /// </summary>
        /// <param name="token">The current managed object DLL token</param>
        /// <param name="ssid">The SSID of the network being added</param>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate Boolean DllAddWlan(IntPtr token, [MarshalAs(UnmanagedType.LPWStr)] string ssid);
        /// <summary>
        /// These export names are looked up verbatim with GetProcAddress, which is case-sensitive.
        /// Each must match the symbol the library exports exactly.
        /// </summary>
        string CREATE_WLAN_MANAGER = @"CreateWlanManager";
        string RELEASE_WLAN_MANAGER = @"ReleaseWlanManager";
        string ADD_WLAN = @"DllAddWlan";

        /// <summary>
        /// Delegate definition to remove a wireless network from the local inventory of available networks
        /// </summary>
        /// <param name="token">The current managed object DLL token</param>
        /// <param name="ssid">The SSID of the network being removed</param>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate Boolean DllRemoveWlan(IntPtr token, [MarshalAs(UnmanagedType.LPWStr)] string ssid);
        string REMOVE_WLAN = @"DllRemoveWlan";

        /// <summary>
        /// Delegate definition to add or remove a wireless network from the local inventory of available networks
        /// </summary>
        /// <param name="token">The current managed object DLL token</param>
        /// <param name="ssid">The SSID of the network being added</param>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate Boolean DllCanActivateWlan(IntPtr token, [MarshalAs(UnmanagedType.LPWStr)] string ssid, bool activate);
        string CAN_ACTIVATE_WLAN = @"DllCanActivateWlan";

        /// <summary>
        /// _initialized is tri-state: null means not yet tried, false means tried and failed, true
        /// means ready. Loading is attempted only once per instance, so a failure is permanent for
        /// this object.
        /// </summary>
        protected bool Initialize()
        {
            if (_initialized == null)
            {
                // Set before the attempt, so an exception anywhere below leaves it false and no
                // retry happens.
                _initialized = false;  // Pessimistic 

                try
                {
                    _nativeDll = NativeMethods.LoadLibrary(AppSettings.HomeDirectory + NATIVE_WLAN_MANAGER_DLL_NAME);

                    var lastError = NativeMethods.GetLastError();
                    if (_nativeDll != IntPtr.Zero)
                    {
                        // GetDelegateForFunctionPointer throws on a zero pointer. A missing export
                        // therefore ends in the catch below, with _initialized still false.
                        _createWlanManager = (DllCreateWlanManager)Marshal.GetDelegateForFunctionPointer(NativeMethods.GetProcAddress(_nativeDll, CREATE_WLAN_MANAGER), typeof(DllCreateWlanManager));
                        _releaseWlanManager = (DllReleaseWlanManager)Marshal.GetDelegateForFunctionPointer(NativeMethods.GetProcAddress(_nativeDll, RELEASE_WLAN_MANAGER), typeof(DllReleaseWlanManager));
                        _addWlan = (DllAddWlan)Marshal.GetDelegateForFunctionPointer(NativeMethods.GetProcAddress(_nativeDll, ADD_WLAN), typeof(DllAddWlan));
                        _removeWlan = (DllRemoveWlan)Marshal.GetDelegateForFunctionPointer(NativeMethods.GetProcAddress(_nativeDll, REMOVE_WLAN), typeof(DllRemoveWlan));
                        _canActivateWlan = (DllCanActivateWlan)Marshal.GetDelegateForFunctionPointer(NativeMethods.GetProcAddress(_nativeDll, CAN_ACTIVATE_WLAN), typeof(DllCanActivateWlan));
                        if (_createWlanManager != null && _releaseWlanManager != null && _addWlan != null && _removeWlan != null && _canActivateWlan != null) // all good 
                        {
                            _thisHandle = GCHandle.Alloc(this); // protect 'this' from being garbage collected
                            _wlanManagerToken = _createWlanManager();
                            // A zero token counts as failure, but the library stays loaded and the
                            // handle stays allocated until disposal.
                            _initialized = (_wlanManagerToken != IntPtr.Zero);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            return (_initialized == true);
        }

        /// <summary>
        /// The manager token is released before FreeLibrary, because the release delegate points
        /// into the library's code.
        /// </summary>
        protected override void DisposeUnmanagedResources()
        {
            if (_releaseWlanManager != null && _wlanManagerToken != IntPtr.Zero)
            {
                _releaseWlanManager(_wlanManagerToken);
                _wlanManagerToken = IntPtr.Zero;
            }

            // Not allocated when initialization stopped before reaching the create call.
            if (_thisHandle.IsAllocated == true)
            {
                _thisHandle.Free();
            }

            if (_nativeDll != IntPtr.Zero)
            {
                NativeMethods.FreeLibrary(_nativeDll);
                _nativeDll = IntPtr.Zero;
            }
        }

        private DllCreateWlanManager _createWlanManager;    // Delegate 
        private DllReleaseWlanManager _releaseWlanManager;  // Delegate
        private DllAddWlan _addWlan;                        // Delegate
        private DllRemoveWlan _removeWlan;                  // Delegate
        private DllCanActivateWlan _canActivateWlan;        // Delegate
        private GCHandle _thisHandle;
        private IntPtr _wlanManagerToken;                   // Token of the managed object created by calling 'CreateWlanManager'
        private bool? _initialized;
        private IntPtr _nativeDll;
    }
}
