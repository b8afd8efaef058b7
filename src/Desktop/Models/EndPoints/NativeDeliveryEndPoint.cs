using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using IXVEVO.Desktop.Utility;
using IXVEVO.Models.Cancellation.Interfaces;
using IXVEVO.Models.Core;
using IXVEVO.Models.DeliveryAndStatus.Delivery.Interfaces;
using IXVEVO.Models.EndPoints;
using IXVEVO.Models.Network.Interfaces;

namespace IXVEVO.Desktop.Models.EndPoints
{
    /// <summary>
    /// Delivers a job through the native job-delivery library, loaded from AppSettings.HomeDirectory.
    /// The address is the delivery attribute named by the address key; Token is the library's
    /// endpoint token.
    /// </summary>
    public class NativeDeliveryEndPoint : EndPoint
    {
        #region Delivery API

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate IntPtr CreateDllEndPoint([MarshalAs(UnmanagedType.LPWStr)] string address, int connectionState);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate bool ConnectEndPoint(IntPtr token);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate bool WriteEndPoint(IntPtr token, byte[] data, UInt32 count);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate bool WriteEndPointDone(IntPtr token);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate bool GetEndPointStatusXML(IntPtr token, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder xml, UInt32 bufferSize);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void DisconnectEndPoint(IntPtr token);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ReleaseDllEndPoint(IntPtr token);

        #endregion Delivery API

        private const int DEFAULT_BUFFER_SIZE = 20480;
        private const string NATIVE_DELIVERY_DLL_NAME = "hpbippjobdelivery.dll";

        private readonly object _callLock = new object();
        private int _calls;
        private IntPtr _nativeDll;
        private bool? _initialized;
        private CreateDllEndPoint _create;
        private ConnectEndPoint _connect;
        private WriteEndPoint _write;
        private WriteEndPointDone _writeDone;
        private GetEndPointStatusXML _getStatusXml;
        private DisconnectEndPoint _disconnect;
        private ReleaseDllEndPoint _release;

        /// <summary>
        /// Initializes a new instance of the NativeDeliveryEndPoint class.
        /// </summary>
        public NativeDeliveryEndPoint(IDeliveryAttributes attributes, INetworkConnectivityService connectivityService,
                                      string addressKeyName, NetworkConnectionState connectionState)
            : base(attributes, connectivityService)
        {
            Validator.ThrowIfNull(attributes, "attributes");
            Validator.ThrowIfNullOrEmpty(addressKeyName, "addressKeyName");
            DeliveryAttributes = attributes;
            ConnectionState = connectionState;
            Address = attributes.Properties.GetValue(addressKeyName) as string;
        }

        /// <summary>The delivery attributes.</summary>
        public IDeliveryAttributes DeliveryAttributes { get; }

        /// <summary>The connection state handed to the library.</summary>
        public NetworkConnectionState ConnectionState { get; }

        /// <summary>The library's endpoint token; zero until connected.</summary>
        public IntPtr Token { get; private set; }

        /// <summary>
        /// Loads the library, creates its endpoint and connects it.
        /// </summary>
        /// <exception cref="DllNotFoundException">The library cannot be loaded.</exception>
        public override async Task<bool> ConnectAsync(ICancelToken cancelToken)
        {
            Validator.ThrowIfNullOrEmpty(Address, "Address");
            bool connected = await Task.Run(() => CallLibrary(() =>
            {
                if (!Initialize())
                {
                    throw new DllNotFoundException(AppSettings.HomeDirectory + NATIVE_DELIVERY_DLL_NAME);
                }
                Token = _create(Address, (int)ConnectionState);
                return Token != IntPtr.Zero && _connect(Token);
            }));
            if (connected)
            {
                NotifyEndPointStatus(EndPointState.Success);
            }
            return connected;
        }

        /// <inheritdoc/>
        public override void Disconnect()
        {
            CallLibrary(() =>
            {
                if (Token != IntPtr.Zero)
                {
                    _disconnect(Token);
                }
                return true;
            });
        }

        /// <inheritdoc/>
        public override async Task WriteAsync(byte[] buffer, int count, ICancelToken cancelToken)
        {
            if (!await Task.Run(() => CallLibrary(() => _write(Token, buffer, (uint)count))))
            {
                throw new IOException("The native delivery to " + Address + " failed.");
            }
            NotifyEndPointStatus(EndPointState.Sending, count);
        }

        /// <summary>
        /// Ends the job and completes.
        /// </summary>
        public override void WriteDone()
        {
            WriteDoneNoNotifyOnComplete();
            NotifyOnComplete();
        }

        /// <summary>
        /// The status XML that the peer answered, or null.
        /// </summary>
        public override string GetEndPointStatusXml()
        {
            var xml = new StringBuilder(DEFAULT_BUFFER_SIZE);
            return CallLibrary(() => Token != IntPtr.Zero && _getStatusXml(Token, xml, (uint)xml.Capacity)) ? xml.ToString() : null;
        }

        /// <summary>
        /// Ends the job without telling the observers that the endpoint completed.
        /// </summary>
        protected void WriteDoneNoNotifyOnComplete()
        {
            NotifyEndPointStatus(CallLibrary(() => _writeDone(Token)) ? EndPointState.Complete : EndPointState.Error);
        }

        /// <summary>
        /// Releases the library's endpoint and the library now, or, while a call into it runs, when the last call returns.
        /// </summary>
        protected override void DisposeUnmanagedResources()
        {
            lock (_callLock)
            {
                if (_calls == 0)
                {
                    ReleaseLibrary();
                }
            }
        }

        /// <summary>
        /// Runs a call into the library, or gives false once the endpoint is disposed; the last
        /// call to return after Dispose releases the endpoint and the library.
        /// </summary>
        private bool CallLibrary(Func<bool> call)
        {
            lock (_callLock)
            {
                if (IsDisposed)
                {
                    return false;
                }
                _calls++;
            }
            try
            {
                return call();
            }
            finally
            {
                lock (_callLock)
                {
                    if (--_calls == 0 && IsDisposed)
                    {
                        ReleaseLibrary();
                    }
                }
            }
        }

        private void ReleaseLibrary()
        {
            if (Token != IntPtr.Zero)
            {
                _release(Token);
                Token = IntPtr.Zero;
            }
            if (_nativeDll != IntPtr.Zero)
            {
                NativeMethods.FreeLibrary(_nativeDll);
                _nativeDll = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Loads the library and its exports once; false when it cannot.
        /// </summary>
        private bool Initialize()
        {
            if (!_initialized.HasValue)
            {
                _initialized = false;
                _nativeDll = NativeMethods.LoadLibrary(AppSettings.HomeDirectory + NATIVE_DELIVERY_DLL_NAME);
                if (_nativeDll != IntPtr.Zero)
                {
                    _create = GetExport<CreateDllEndPoint>("CreateDllEndPoint");
                    _connect = GetExport<ConnectEndPoint>("ConnectEndPoint");
                    _write = GetExport<WriteEndPoint>("WriteEndPoint");
                    _writeDone = GetExport<WriteEndPointDone>("WriteEndPointDone");
                    _getStatusXml = GetExport<GetEndPointStatusXML>("GetEndPointStatusXML");
                    _disconnect = GetExport<DisconnectEndPoint>("DisconnectEndPoint");
                    _release = GetExport<ReleaseDllEndPoint>("ReleaseDllEndPoint");
                    _initialized = true;
                }
            }
            return _initialized.Value;
        }

        private T GetExport<T>(string name) where T : class
        {
            return Marshal.GetDelegateForFunctionPointer(NativeMethods.GetProcAddress(_nativeDll, name), typeof(T)) as T;
        }
    }

    /// <summary>
    /// The IPP, IPPS and IPPS-authenticated endpoint of the native job-delivery library.
    /// </summary>
    public class IppsAuthDeliveryEndPoint : NativeDeliveryEndPoint
    {
        /// <summary>
        /// Initializes a new instance of the IppsAuthDeliveryEndPoint class.
        /// </summary>
        public IppsAuthDeliveryEndPoint(IDeliveryAttributes attributes, INetworkConnectivityService connectivityService, string addressKeyName)
            : base(attributes, connectivityService, addressKeyName, NetworkConnectionState.Unknown)
        {
        }
    }
}
