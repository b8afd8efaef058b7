///<summary>
///
/// This file contains the DLL endpoint monitor and subclass to access the native library.
/// 
///</summary>
namespace IXVEVO.DeliveryAndStatus.Desktop.Models.EndPoints
{
    using IXVEVO.Desktop.Models.EndPoints;
    using IXVEVO.Desktop.Utility;
    using IXVEVO.Models.Core;
    using IXVEVO.Models.EndPoints;
    using IXVEVO.Models.EndPoints.Interfaces;
    using IXVEVO.Models.Events;
    using IXVEVO.Models.Events.Interfaces;
    using System;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading.Tasks;

    public class NativeEndPointMonitor : EndPointMonitor
    {
        #region Monitor API

        // Monitor API

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate IntPtr CreateDllEndPointMonitor([MarshalAs(UnmanagedType.LPWStr)] string monitorDll, IntPtr callback, IntPtr callbackToken);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void EndPointConnectionChange(IntPtr token, IntPtr endPoint, bool connected);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate bool GetEndPointMonitorStatusXML(IntPtr token, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder xml, UInt32 bufferSize);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void PauseEndPointMonitor(IntPtr token, bool pause);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ReleaseDllEndPointMonitor(IntPtr token);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate UInt32 SetMonitorUpdateInterval(IntPtr token, UInt32 updateInterval);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate bool StartEndPointMonitor(IntPtr token, [MarshalAs(UnmanagedType.LPWStr)]string address, UInt32 updateInterval);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void StopEndPointMonitor(IntPtr token);
        #endregion Monitor API
        #region Fields

        // Native function names
        private const int DEFAULT_BUFFER_SIZE = 20480;
        private string CREATE_END_POINT_MONITOR = "CreateDllEndPointMonitor";
        private string RELEASE_END_POINT_MONITOR = "ReleaseDllEndPointMonitor";
        private string START_MONITOR = "StartEndPointMonitor";
        private string STOP_MONITOR = "StopEndPointMonitor";
        private string SET_UPDATE_INTERVAL = "SetMonitorUpdateInterval";
        private string GET_END_POINT_STATUS_XML = "GetEndPointMonitorStatusXML";
        private string PAUSE_MONITOR = "PauseEndPointMonitor";
        private string END_POINT_CONNECTION_CHANGE = "EndPointMonitorConnectionChange";

        // Native DLL 
        private IntPtr _nativeDll;

        // Native function pointers
        private CreateDllEndPointMonitor _createMonitor;
        private ReleaseDllEndPointMonitor _releaseMonitor;
        private StartEndPointMonitor _startMonitor;
        private StopEndPointMonitor _stopMonitor;
        private SetMonitorUpdateInterval _setUpdateInterval;
        private GetEndPointMonitorStatusXML _getMonitorStatusXml;
        private PauseEndPointMonitor _pauseMonitor;
        private EndPointConnectionChange _connectionChange;

        // This instance handle passed to callback to find this instance

        private GCHandle _thisHandle;

        // native monitor token
        private IntPtr _monitorToken;

        // Native loaded state
        private bool? _initialized = null;

        // monitor running state
        private bool _running = false;

        // Callback handle

        private GCHandle _callbackHandle;

        // Native threading synchronization
        private object _nativeLock;

        #endregion Fields
        #region Properties

        // Address to monitor - provided in the constructor
        protected string AddressToMonitor { get; set; }

        // Provide the name of the Native DLL
        protected string _nativeDllName;

        // Default name of the Native monitoring DLL
        private string NATIVE_MONITOR_DLL_NAME = "HPEndPointMonitor.dll";

        #endregion Properties

        ///<summary>
        /// Constructor
        ///</summary>
        /// <param name="endPoint">Endpoint to monitor</param>
        /// <param name="nativeDllName">native monitor DLL name</param>
        /// <param name="updateInterval">interval used for polling the monitor</param>
        public NativeEndPointMonitor(IEndPoint<IEvent> endPoint, string nativeDllName, uint updateInterval = 30) : base(updateInterval)
        {
            Validator.ThrowIfNull(endPoint, "endPoint");
            Validator.ThrowIfNullOrEmpty(endPoint.Address, "endPoint.Address");
            Validator.ThrowIfNullOrEmpty(nativeDllName, "nativeDllName");

            AddressToMonitor = endPoint.Address;
            _nativeDllName = nativeDllName;
            _nativeLock = new object();

        }

        //Async start - runs the native wait thread off the UI
        /// <summary>
        /// Async start
        /// </summary>
        /// 
        /// <remarks>
        /// This is the method where the actual start of the monitor happens.
        /// It also opens the lines of communication with the native code
        /// within the task (asynchronous function).
        /// </remarks>
        /// 
        /// <returns>Task bool which is true if the native monitor was loaded and started, false otherwise.</returns>
        /// 
        protected async override Task<bool> InternalStartAsync()
        {
            // NativeStart takes the native lock and may load the DLL and create the monitor, so it
            // runs on a pool thread to keep the caller from blocking.
            return await Task.Run(() => { return NativeStart(); });
        }

        /// <summary>
        /// Internal stop monitor
        /// </summary>
        /// 
        /// <remarks>
        /// This is the method where the actual stop of the monitor happens.
        /// It also severs the lines of communication with the native code.
        /// NativeLock is the lock on this to prevent any other thread from
        /// meddling with this thread's execution.
        /// </remarks>
        /// 
        protected override void InternalStopMonitor()
        {
            // Stop runs under the same lock as NativeStart so _running and the token cannot change
            // part way through a start.
            lock (_nativeLock)
            {
                if (_stopMonitor != null && _monitorToken != IntPtr.Zero)
                {
                    _stopMonitor(_monitorToken);
                    _running = false;
                }
            }
        }

        /// <summary>
        /// Notifies the endpoints of the given state.  For states that need
        /// attention, the current endpoint status XML is passed along;
        /// otherwise null is passed.
        /// </summary>
        /// <param name="state">Current monitor state</param>
        protected void NotifyEndPoints(PhysicalEndPointState state)
        {
            string endPointStatusXml = null;

            // Only the four states that need user attention fetch the status XML; every other
            // state passes null.
            switch (state)
            {
                case PhysicalEndPointState.LidOpen:
                case PhysicalEndPointState.OutputBinFull:
                case PhysicalEndPointState.MediaJam:
                case PhysicalEndPointState.ActionRequired:
                    endPointStatusXml = GetEndPointStatusXML();
                    break;
            }
            // Call with null or tidbits needed
            base.NotifyEndPoints(state, endPointStatusXml);
        }
        // Override to get other data if needed
        protected virtual string GetEndPointStatusXML()
        {
            string statusXml = null;
            // The status XML is read only while running; otherwise null is returned and
            // subscribers get no details.
            if (IsRunning() && _getMonitorStatusXml != null)
            {
                // The buffer holds at most DEFAULT_BUFFER_SIZE characters (20480); its capacity is
                // passed as the size limit to the native call.
                StringBuilder sb = new StringBuilder(DEFAULT_BUFFER_SIZE);

                // When the native call returns false, null is returned instead of a partial
                // buffer.
                if (_getMonitorStatusXml(_monitorToken, sb, (uint)sb.Capacity))
                {
                    statusXml = sb.ToString();
                }
            }
            return statusXml;
        }


        /// <summary>
        /// Set the UpdateInterval in seconds
        /// </summary>
        /// <param name="updateInterval">Interval to check for status</param>
        /// 
        ///<returns>
        /// The updated value for the status check interval.
        /// </returns>
        /// 
        /// <remarks>
        /// The interval is updated only if it is > 0.
        /// </remarks>
        public override uint SetUpdateInterval(uint updateInterval)
        {
            // The current interval is returned unchanged when updateInterval is 0.
            uint ret = UpdateIntervalInSeconds;

            if (updateInterval > 0)
            {
                ret = UpdateIntervalInSeconds = updateInterval;


                // The stored interval always changes for a nonzero value, but the native monitor
                // is told only while running; otherwise the new value takes effect on the next
                // start.
                if (IsRunning() && _setUpdateInterval != null)
                {
                    // The value the native side returns is reported back rather than the requested
                    // one.
                    ret = _setUpdateInterval(_monitorToken, updateInterval);
                }
            }
            return ret;
        }

        /// <summary>
        /// DLL Callback function - called on change. 
        /// </summary>
        /// <remarks>
        /// This is the entry point for the native .dll to communicate back up
        /// to the application.
        /// </remarks>
        protected static void NativeMonitorStatusCallback(IntPtr token, int status)
        {
            NativeEndPointMonitor monitor = null;

            try
            {
                // The token is the pointer made from _thisHandle in NativeStart; if the target is
                // gone or of another type, monitor stays null and the status is dropped.
                monitor = ((GCHandle)token).Target as NativeEndPointMonitor;

                if (monitor != null)
                {
                    // The native status integer is cast straight to PhysicalEndPointState, so the
                    // native values must match the enum values.
                    monitor.NotifyEndPoints((PhysicalEndPointState)status);
                }

            }
            catch (Exception e)
            {
                if (monitor != null)
                {
                    monitor.NotifyOnError(e);
                }
            }
        }

        /// <summary>
        /// Loads the native .dll with its function pointers when the .dll
        /// was found and returns true if success false otherwise.
        /// </summary>
        protected bool Initialize()
        {

            if (!_initialized.HasValue)
            {
                // Set to false before loading so a failed or throwing load is never retried; every
                // later call returns false without touching the DLL.
                _initialized = false;

                try
                {
                    // Obtain the DLL.
                    _nativeDll = NativeMethods.LoadLibrary(AppSettings.HomeDirectory + NATIVE_MONITOR_DLL_NAME);
                    NativeMethods.GetLastError();

                    if (_nativeDll != IntPtr.Zero)
                    {
                        _createMonitor = (CreateDllEndPointMonitor)
                                  Marshal.GetDelegateForFunctionPointer(
                                  NativeMethods.GetProcAddress(_nativeDll, CREATE_END_POINT_MONITOR),
                                  typeof(CreateDllEndPointMonitor));

                        _releaseMonitor = (ReleaseDllEndPointMonitor)
                                          Marshal.GetDelegateForFunctionPointer(
                                          NativeMethods.GetProcAddress(_nativeDll, RELEASE_END_POINT_MONITOR),
                                          typeof(ReleaseDllEndPointMonitor));

                        _startMonitor = (StartEndPointMonitor)
                                          Marshal.GetDelegateForFunctionPointer(
                                          NativeMethods.GetProcAddress(_nativeDll, START_MONITOR),
                                          typeof(StartEndPointMonitor));

                        _stopMonitor = (StopEndPointMonitor)
                                          Marshal.GetDelegateForFunctionPointer(
                                          NativeMethods.GetProcAddress(_nativeDll, STOP_MONITOR),
                                          typeof(StopEndPointMonitor));

                        _setUpdateInterval = (SetMonitorUpdateInterval)
                                          Marshal.GetDelegateForFunctionPointer(
                                          NativeMethods.GetProcAddress(_nativeDll, SET_UPDATE_INTERVAL),
                                          typeof(SetMonitorUpdateInterval));

                        _getMonitorStatusXml = (GetEndPointMonitorStatusXML)
                                          Marshal.GetDelegateForFunctionPointer(
                                          NativeMethods.GetProcAddress(_nativeDll, GET_END_POINT_STATUS_XML),
                                          typeof(GetEndPointMonitorStatusXML));

                        _pauseMonitor = (PauseEndPointMonitor)
                                         Marshal.GetDelegateForFunctionPointer(
                                         NativeMethods.GetProcAddress(_nativeDll, PAUSE_MONITOR),
                                         typeof(PauseEndPointMonitor));

                        _connectionChange = (EndPointConnectionChange)
                                        Marshal.GetDelegateForFunctionPointer(
                                        NativeMethods.GetProcAddress(_nativeDll, END_POINT_CONNECTION_CHANGE),
                                        typeof(EndPointConnectionChange));

                        // Is loaded
                        if (_createMonitor != null && _releaseMonitor != null &&
                            _startMonitor != null && _stopMonitor != null && _setUpdateInterval != null &&
                            _getMonitorStatusXml != null && _pauseMonitor != null && _connectionChange != null)
                        {
                            // The handle is allocated only once every export resolved, so a failed
                            // load leaves nothing to free, and a second Initialize call never
                            // allocates again because _initialized already has a value.
                            _thisHandle = GCHandle.Alloc(this);
                            _initialized = true;
                        }
                    }
                }
                catch (Exception e)
                {
                    NotifyOnError(e);
                }
            }
            // After the first call _initialized always has a value, so this never throws; the DLL
            // is loaded at most once per instance.
            return _initialized.Value;
        }

        /// <summary>
        /// Dispose the native monitor
        /// </summary>
        protected void DisposeMonitor()
        {
            if (_releaseMonitor != null && _monitorToken != IntPtr.Zero)
            {
                // The monitor is stopped before it is released so the native side is not left
                // running with a released token.
                InternalStopMonitor();

                _releaseMonitor(_monitorToken);

                // Clearing the token makes a second DisposeMonitor call do nothing and stops
                // pause, connection and status calls from using a released monitor.
                _monitorToken = IntPtr.Zero;
            }

        }

        /// <summary>
        /// override to dispose the unmanaged resources
        /// </summary>
        protected override void DisposeUnmanagedResources()
        {
            // Order matters: the native monitor is stopped and released first, so it can no longer
            // call back, before the callback delegate and this instance's handle are freed and the
            // DLL is unloaded.
            DisposeMonitor();

            // The delegate handle keeps the callback delegate alive while native code holds its
            // function pointer; freeing it earlier would leave the native side calling a collected
            // delegate.
            if (_callbackHandle.IsAllocated)
            {
                _callbackHandle.Free();
            }

            if (_thisHandle.IsAllocated)
            {
                _thisHandle.Free();
            }

            if (_nativeDll != IntPtr.Zero)
            {
                NativeMethods.FreeLibrary(_nativeDll);
                _nativeDll = IntPtr.Zero;
            }
        }

        #region Implementation

        // This method needs to lock the task as it manipulates the lock variable (running).
        private bool NativeStart()
        {
            // If the monitor is already running, or initialization fails, the current running
            // state is returned unchanged.
            bool ret = _running;

            lock (_nativeLock)
            {
                if (Initialize() && !_running)
                {
                    // A monitor token that already exists, for example after a stop, is reused; a
                    // new native monitor is created only when there is none.
                    if (_monitorToken == IntPtr.Zero)
                    {
                        //Set up the native callback to the app
                        EndPointMonitorStatusCallback statusCallback = new EndPointMonitorStatusCallback(NativeMonitorStatusCallback);

                        // Don't collect the callback
                        _callbackHandle = GCHandle.Alloc(statusCallback);

                        // Create the native endpoint monitor
                        var callbackPointer = Marshal.GetFunctionPointerForDelegate(statusCallback);

                        // The GCHandle of this instance is passed as the callback token;
                        // NativeMonitorStatusCallback turns it back into the monitor, so
                        // _thisHandle must stay allocated for as long as the native monitor can
                        // call back.
                        _monitorToken = _createMonitor(_nativeDllName, callbackPointer, (IntPtr)_thisHandle);

                    }

                    // Start monitoring
                    if (_monitorToken != IntPtr.Zero)
                    {

                        // Start the monitoring...

                        _running = _startMonitor(_monitorToken, AddressToMonitor, UpdateIntervalInSeconds);

                        ret = _running;

                        if (!_running)
                        {
                            // A monitor that failed to start is released and its token cleared, so
                            // the next start creates a fresh one with a fresh callback handle.
                            DisposeMonitor();
                            _callbackHandle.Free();
                        }
                    }
                }
            }
            return ret;
        }
        #endregion  Implementations

        /// <summary>
        /// Pause
        /// </summary>
        ///<param name="pause">To pause or not.</param>
        public override void PauseMonitor(bool pause)
        {
            // Call base
            base.PauseMonitor(pause);
            // The base pause state is always updated; the native monitor is paused only once it
            // exists.
            if (_pauseMonitor != null && _monitorToken != IntPtr.Zero)
            {
                _pauseMonitor(_monitorToken, pause);
            }
        }

        /// <summary>
        /// Connected
        /// </summary>
        /// <param name="endPoint">Used for retrieving the Native Monitor Token necessary for identifying the specific endpoint</param>
        /// 
        /// <remarks>
        /// Tells the native code that the endpoint is communicating with the printer.
        /// </remarks>
        /// 
        public override void EndPointConnected(IEndPoint<IEvent> endPoint)
        {
            base.EndPointConnected(endPoint);
            // Only a NativeDeliveryEndPoint carries the native token; other endpoints update only
            // the base state.
            var ipp = endPoint as NativeDeliveryEndPoint;

            if (_monitorToken != IntPtr.Zero && _connectionChange != null && ipp != null)
            {
                _connectionChange(_monitorToken, ipp.Token, true);
            }
        }
        /// <summary>
        /// Disconnected
        /// </summary>
        /// <param name="endPoint">Used for retrieving the Native Monitor Token necessary for identifying the specific endpoint</param>
        /// <remarks>
        /// Tells the native code that the endpoint is no longer communicating with the printer.
        /// </remarks>
        /// 
        public override void EndPointDisconnected(IEndPoint<IEvent> endPoint)
        {
            base.EndPointDisconnected(endPoint);
            var ipp = endPoint as NativeDeliveryEndPoint;

            if (_monitorToken != IntPtr.Zero && _connectionChange != null && ipp != null)
            {
                _connectionChange(_monitorToken, ipp.Token, false);
            }
        }

        /// <summary>
        /// Returns true if the endpoint is running in native code as well.  Overridden to check native.
        /// </summary>
        /// <returns>True if running</returns>
        public override bool IsRunning()
        {
            // Running if either the native monitor or the base monitor reports running.
            return _running || base.IsRunning();
        }
    }

    public class IppEndPointMonitor : NativeEndPointMonitor
    {
        private const string IPP_PRINT_PATH = "IPPPrintPath";
        private const string IPP_MONITOR_DLL_NAME = "hpbippjobdelivery.dll";
        public IppEndPointMonitor(NativeDeliveryEndPoint endPoint)
            : base(endPoint, IPP_MONITOR_DLL_NAME, 30)
        {
            StatusMessageKey = PrinterStatusConstants.CONTROL_PANEL_TEXT;
            DeviceNameKey = PrinterStatusConstants.DEVICE_NAME;
            string ippPrintPath = endPoint.DeliveryAttributes.Properties.GetValue(IPP_PRINT_PATH) as string;

            // A missing or empty print path leaves the address empty rather than null.
            AddressToMonitor = !String.IsNullOrEmpty(ippPrintPath) ? ippPrintPath : "";
        }

    }
}
