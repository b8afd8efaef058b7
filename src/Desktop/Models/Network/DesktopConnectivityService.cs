using IXVEVO.Models.Core;
using IXVEVO.Models.Network;
using IXVEVO.Models.Network.Interfaces;
using IXVEVO.Models.Cancellation.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading.Tasks;
using System.Threading;

namespace IXVEVO.Desktop.Models.Network
{
    /// <summary>
    /// Desktop implementation of the connectivity service. The adapter list comes from
    /// NetworkInterface, and best-route lookups go through the native IP Helper calls declared
    /// below.
    /// </summary>
    public class DesktopConnectivityService : NetworkConnectivityService
    {
        #region Windows Native Calls

        /// <summary>
        /// Declarations of unsafe native calls to the operating system for retrieving the adapter list
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        internal static class UnsafeNetInfoNativeMethods
        {
            /// <summary>
            /// The name of the DLL in the operating system
            /// </summary>
            private const string IPHLPAPI = "iphlpapi.dll";

            /// <summary>
            /// Maximum length of adapter address
            /// </summary>
            public const int MAX_ADAPTER_ADDRESS_LENGTH = 8;

            /// <summary>
            /// Maximum length of adapter description
            /// </summary>
            public const int MAX_ADAPTER_DESCRIPTION_LENGTH = 128;

            /// <summary>
            /// Maximum length of adapter name
            /// </summary>
            public const int MAX_ADAPTER_NAME_LENGTH = 256;

            /// <summary>
            /// Buffer overflow error. Grow the buffer!
            /// </summary>
            public const int ERROR_BUFFER_OVERFLOW = 111;

            /// <summary>
            /// Native method to retrieve the list of network adapters and their configurations
            /// </summary>
            /// <param name="pAdapterInfo">The pointer to the adapters list</param>
            /// <param name="pBufOutLen">The length of the memory buffer</param>
            /// <returns>Zero if successful</returns>
            [DllImport(IPHLPAPI, CharSet = CharSet.Ansi)]
            public static extern int GetAdaptersInfo(IntPtr pAdapterInfo, ref long pBufOutLen);

            /// <summary>
            /// DestAddr is an IPv4 address in network byte order. The return value is zero on
            /// success and an error code otherwise.
            /// </summary>
            [DllImport(IPHLPAPI, SetLastError = true)]
            public static extern int GetBestInterface(uint DestAddr, out uint BestIfIndex);

            /// <summary>
            /// Represents an adapter using the unmanaged data types
            /// </summary>
            public struct IP_ADAPTER_INFO
            {
                /// <summary>
                /// Fields mirror the native IP_ADAPTER_INFO layout in order and size. The struct
                /// uses sequential layout, so reordering or resizing any field shifts every field
                /// after it.
                /// </summary>
                public IntPtr Next;
                public Int32 ComboIndex;

                /// <summary>
                /// Inline fixed-length character arrays: 256 + 4 = 260 characters for the name and
                /// 128 + 4 = 132 for the description.
                /// </summary>
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_ADAPTER_NAME_LENGTH + 4)]
                public string AdapterName;

                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_ADAPTER_DESCRIPTION_LENGTH + 4)]
                public string AdapterDescription;

                /// <summary>
                /// Number of bytes of Address that are actually in use; the array itself is always
                /// 8 bytes long.
                /// </summary>
                public uint AddressLength;

                [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_ADAPTER_ADDRESS_LENGTH)]
                public byte[] Address;

                public Int32 Index;
                public UInt32 Type;
                public UInt32 DhcpEnabled;
                public IntPtr CurrentIpAddress;
                /// <summary>
                /// The first entry of each list is embedded here. Further entries hang off its Next
                /// pointer, and this code does not follow them.
                /// </summary>
                public IP_ADDR_STRING IpAddressList;
                public IP_ADDR_STRING GatewayList;
                public IP_ADDR_STRING DhcpServer;
                /// <summary>
                /// A bool field marshals as a 4-byte Win32 BOOL by default, which matches the
                /// native field width.
                /// </summary>
                public bool HaveWins;
                public IP_ADDR_STRING PrimaryWinsServer;
                public IP_ADDR_STRING SecondaryWinsServer;
                public Int32 LeaseObtained;
                public Int32 LeaseExpires;
            }

            /// <summary>
            /// Holds an IP address represented as a string
            /// </summary>
            public struct IP_ADDRESS_STRING
            {
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
                public string Address;
            }
            
            /// <summary>
            /// IP_ADDR_STRING holds the string version of an IP address and a pointer to the next IP_ADDR_STRING
            /// in a linked list can also hold a string for the IP subnet mask
            /// see definition of PIP_ADDR_STRING at http://msdn.microsoft.com/en-gb/library/aa366826(VS.85).aspx
            /// </summary>
            public struct IP_ADDR_STRING
            {
                /// <summary>
                /// Points to the next entry in the native buffer and is only meaningful while that
                /// buffer is allocated.
                /// </summary>
                public IntPtr Next;
                public IP_ADDRESS_STRING IpAddress;
                public IP_ADDRESS_STRING IpMask;
                public Int32 Context;
            }
        }

        /// <summary>
        /// Helper class to wrap the call to retrieve the network adapter list
        /// </summary>
        internal class AdapterInfo
        {

            /// <summary>
            /// Gets the list of normalized object representations of the adapters
            /// </summary>
            public static IEnumerable<UnsafeNetInfoNativeMethods.IP_ADAPTER_INFO> IpAdapterInfos { get; private set; }

            /// <summary>
            /// Gets the adapter info indexed by the adapter index
            /// </summary>
            public static Dictionary<uint, UnsafeNetInfoNativeMethods.IP_ADAPTER_INFO> IndexedIpAdapterInfos { get; private set; }

            /// <summary>
            /// Initializes the members of the AdapterInfo class when it is first used
            /// </summary>
            static AdapterInfo()
            {
                // Runs once per process, on first use. Both tables are therefore a snapshot of the
                // adapters present at that moment, and adapters that appear later are absent.
                IpAdapterInfos = RetrieveAdapters();
                // ToDictionary throws if two adapters report the same Index.
                IndexedIpAdapterInfos = IpAdapterInfos.ToDictionary(o => (uint)o.Index);
            }

            /// <summary>
            /// Retrieves the list of adapters and their configurations for the local device
            /// </summary>
            /// <returns>The list of network adapters as an ordered IEnumerable of the unmanaged data type IpAdapterInfo</returns>
            public static IEnumerable<UnsafeNetInfoNativeMethods.IP_ADAPTER_INFO> RetrieveAdapters()
            {
                // The result is an empty list when the native call fails for any reason other than
                // a too-small buffer.
                var adaptersList = new List<UnsafeNetInfoNativeMethods.IP_ADAPTER_INFO>();

                // Set the memory buffer length
                var bufferSize = (long)Marshal.SizeOf(typeof(UnsafeNetInfoNativeMethods.IP_ADAPTER_INFO));

                // Allocate memory from the unmanaged memory of the process
                IntPtr adapterBuffer = Marshal.AllocHGlobal(new IntPtr(bufferSize));
                // The first call passes room for exactly one adapter. On ERROR_BUFFER_OVERFLOW the
                // call writes the required size back into bufferSize.
                int res = UnsafeNetInfoNativeMethods.GetAdaptersInfo(adapterBuffer, ref bufferSize);

                // Get the value of the allocated memory pointer
                IntPtr currentAdapter = adapterBuffer;

                // Only one retry is made. If the native call fails again, res stays non-zero and
                // the returned list is empty.
                if (res == UnsafeNetInfoNativeMethods.ERROR_BUFFER_OVERFLOW)
                {
                    // Reallocate the buffer with a new value
                    adapterBuffer = Marshal.ReAllocHGlobal(adapterBuffer, new IntPtr(bufferSize));

                    // Get the adapter list again
                    res = UnsafeNetInfoNativeMethods.GetAdaptersInfo(adapterBuffer, ref bufferSize);
                }

                if (res == 0)
                {
                    // Re-read after the possible ReAllocHGlobal, which may move the block.
                    currentAdapter = adapterBuffer;

                    // Convert each IP_ADAPTER_INFO to a .NET structure.
                    // Adapters are returned as a linked list so follow the Next pointer to get the next device
                    do
                    {
                        // PtrToStructure copies the strings and the byte array into managed
                        // memory, so the list stays usable after the buffer is freed below.
                        var adapterInfo = (UnsafeNetInfoNativeMethods.IP_ADAPTER_INFO)Marshal.PtrToStructure(currentAdapter, typeof(UnsafeNetInfoNativeMethods.IP_ADAPTER_INFO));
                        adaptersList.Add(adapterInfo);
                        // Next points to the next record inside the same buffer and is IntPtr.Zero
                        // on the last one.
                        currentAdapter = adapterInfo.Next;
                    }
                    while (currentAdapter != IntPtr.Zero);
                }

                // Free the unmanaged memory
                Marshal.FreeHGlobal(adapterBuffer);

                return adaptersList;
            }
        }
        #endregion

        #region Private Members

        /// <summary>
        /// The event to govern availability, shared by all waiters
        /// </summary>
        private readonly ManualResetEvent _waitForNetworkAvailable = new ManualResetEvent(false);

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="DesktopConnectivityService" /> class.
        /// </summary>
        public DesktopConnectivityService()
        {
            // Set up an event to subscribe to our connectivity changes
            NetworkStatus.AvailabilityChanged += DoAvailabilityChanged;

            // Take a snapshot in case there isn't a connectivity change
            _isAvailable = NetworkStatus.IsAvailable;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Gets a list of available network interfaces for the current device
        /// </summary>
        public override List<INetworkAdapter> GetAdapters()
        {
            var adapters = new List<INetworkAdapter>();
            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();

            foreach (NetworkInterface nic in nics)
            {
                // A failure on one interface skips only that interface; the rest are still listed.
                try
                {
                    INetworkAdapter adapter = CreateAdapter(nic);
                    // CreateAdapter returns null only for a null interface.
                    if (adapter != null)
                    {
                        adapters.Add(adapter);
                    }
                }
                catch (Exception)
                {
                    // Was not an ethernet or wifi device
                }
            }

            return adapters;
        }
        
        /// <summary>
        /// Wait for the network to become available or return failed if the wait is canceled
        /// </summary>
        /// <param name="adapter">The adapter to check</param>
        /// <param name="cancelToken">The cancel token to optionally stop this wait</param>
        /// <returns>True if the network is available, false if the wait was canceled</returns>
        public override async Task<bool> WaitForNetworkAddressChangeAsync(INetworkAdapter adapter, ICancelToken cancelToken)
        {
            Validator.ThrowIfNull(adapter, "adapter");
            Validator.ThrowIfNull(cancelToken, "cancelToken");

            // Task.Delay(0) is already complete, so execution continues synchronously and the
            // WaitAny below blocks the calling thread.
            await Task.Delay(0);

            // Every waiter waits on the one event, which DoAvailabilityChanged sets while the
            // network is available and resets while it is not.
            bool result = true;
                
            // When the network is already available, the method returns true without waiting.
            if (!_isAvailable)
            {
                var waitHandles = new WaitHandle[] { _waitForNetworkAvailable, cancelToken.WaitHandle };
                // WaitAny returns the index of the signaled handle. If both are signaled it
                // returns the lower index, so availability wins over cancellation.
                var handleIndex = WaitHandle.WaitAny(waitHandles);

                if (handleIndex != 0)
                {
                    // The cancel token got signaled
                    result = false;
                }
            }

            return result;
        }
        
        /// <summary>
        /// Gets an INetworkAdapter instance that is most suitable for communicating with the IP provided. 
        /// For example, if 10.24.x.x is given, this will return the internal LAN adapter  rather than the
        /// external LAN adapter. If the external LAN IP address is given, it will return the external LAN
        /// adapter.
        /// </summary>
        /// <param name="address">IPAddress to get the adapter for.</param>
        /// <returns>Returns an INetworkAdapter instance.</returns>
        public override INetworkAdapter GetAdapterFromIpAddress(IPAddress address)
        {
            Validator.ThrowIfNull(address, "address");

            // Get the bytes of the address
            var addressBytes = address.GetAddressBytes();

            // Convert the first address component to a 32-bit unsigned int
            var ipAddress = BitConverter.ToUInt32(addressBytes, 0);

            // Get the index of the correct interface
            uint indexToAdapter;
            int result = UnsafeNetInfoNativeMethods.GetBestInterface(ipAddress, out indexToAdapter);

            // A non-zero result surfaces as InvalidOperationException, which
            // GetAdapterFromHostName catches so it can move on to the next address.
            if (result != 0)
            {
                throw new InvalidOperationException(string.Format("Error while calling GetBestInterface(). Error={0}", result));
            }

            // Gets the struct of the adapter data by acccessing the indexed adapter info; an
            // adapter added after that snapshot is looked up in the current list
            UnsafeNetInfoNativeMethods.IP_ADAPTER_INFO info;
            if (!AdapterInfo.IndexedIpAdapterInfos.TryGetValue(indexToAdapter, out info))
            {
                info = AdapterInfo.RetrieveAdapters().FirstOrDefault(o => (uint)o.Index == indexToAdapter);
            }

            // The id is the guid in the adapter name string
            var adapters = NetworkInterface.GetAllNetworkInterfaces().ToDictionary(o => o.Id);

            // returns the correct adapter, or null (CreateAdapter of no interface) when none has the name
            NetworkInterface nic;
            adapters.TryGetValue(info.AdapterName ?? string.Empty, out nic);
            return CreateAdapter(nic);
        }

        /// <summary>
        /// Resolves the host name and returns the adapter for the first IPv4 address that maps to
        /// one. Returns null when resolution fails or no address yields an adapter.
        /// </summary>
        public override INetworkAdapter GetAdapterFromHostName(string hostName)
        {
            Validator.ThrowIfNullOrEmpty(hostName, "hostName");

            // Disposing the state also disposes its wait event, after the lookup has finished.
            using (var resolveState = new ResolveState(hostName))
            {
                resolveState.GetHostEntryFinished.Reset();

                try
                {
                    // Use the hostname to look up the IP addresses
                    Dns.BeginGetHostEntry(hostName, GetHostEntryCallback, resolveState);
                    // Blocks until GetHostEntryCallback runs. The callback signals even when
                    // resolution fails, and in that case IPs stays null.
                    resolveState.GetHostEntryFinished.WaitOne();

                    // If valid addresses were returned, return the associated adapter
                    if (resolveState.IPs != null && resolveState.IPs.AddressList.Length > 0)
                    {
                        // Find the first address that is an inter-network type
                        foreach (var ipAddress in resolveState.IPs.AddressList)
                        {
                            // Only IPv4 addresses are tried, because GetAdapterFromIpAddress packs
                            // four address bytes into a uint.
                            if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
                            {
                                try
                                {
                                    var adapter = this.GetAdapterFromIpAddress(ipAddress);

                                    if (adapter != null)
                                    {
                                        return adapter;
                                    }
                                }
                                catch (InvalidOperationException)
                                {
                                    // Suppress this exception and try the next available address
                                }
                            }
                        }
                    }
                }
                catch (ArgumentOutOfRangeException)
                {
                    // This application lib doesn't support IPv6
                }
                catch (SocketException)
                {
                    // Could not resolve the host name
                }
                catch (ArgumentException)
                {
                    // hostName is null
                }
            }

            // No valid adapter found for the IP
            return null;
        }

        #endregion

        #region Private Member Functions

        /// <summary>
        /// State object passed to the asynchronous host name resolver
        /// </summary>
        internal class ResolveState : DisposableBase
        {
            /// <summary>
            /// The host name the IP resolver is working on
            /// </summary>
            private string _hostName;

            /// <summary>
            /// The host name to IP information
            /// </summary>
            private IPHostEntry _resolvedIPs;

            /// <summary>
            /// An event to wait on for the host resolution to complete
            /// </summary>
            private ManualResetEvent _getHostEntryFinished = new ManualResetEvent(false);

            /// <summary>
            /// A state object to use when passing the state to an async host resolver call
            /// </summary>
            /// <param name="host">The hostname the state object will be used for</param>
            public ResolveState(string host)
            {
                _hostName = host;
            }

            /// <summary>
            /// The list of IP addresses the host name resolved to
            /// </summary>
            public IPHostEntry IPs
            {
                get
                {
                    return _resolvedIPs;
                }

                set
                {
                    _resolvedIPs = value;
                }
            }

            /// <summary>
            /// The host name the IP values are to be found for
            /// </summary>
            public string host
            {
                get
                {
                    return _hostName;
                }

                set
                {
                    _hostName = value;
                }
            }

            /// <summary>
            /// A wait event about the resolution process to know when a final value exists
            /// </summary>
            public ManualResetEvent GetHostEntryFinished
            {
                get
                {
                    return _getHostEntryFinished;
                }
            }

            /// <summary>
            /// Dispose of the event object
            /// </summary>
            protected override void DisposeManagedResources()
            {
                _getHostEntryFinished.Dispose();
            }
        }

        /// <summary>
        /// Handles changes in the availability of network connection
        /// </summary>
        /// <param name="sender"> The sender. </param>
        /// <param name="e"> The <see cref="NetworkStatusChangedArgs" /> instance containing whether the network is available. </param>
        private void DoAvailabilityChanged(object sender, NetworkStatusChangedArgs e)
        {
            Validator.UnreferencedParameter(sender);
            Validator.UnreferencedParameter(e);

            // Reads the current status rather than the event arguments, so the field always holds
            // the latest value.
            _isAvailable = NetworkStatus.IsAvailable;

            // Only a change to available releases the waiters. Becoming unavailable leaves any
            // waiter blocked.
            if (_isAvailable)
            {
                _waitForNetworkAvailable.Set();
            }
            else
            {
                _waitForNetworkAvailable.Reset();
            }
        }

        /// <summary>
        /// Based on a native NetworkInterface create a cross-platform INetworkAdapter instance
        /// </summary>
        /// <param name="nic">The native NetworkInterface instance</param>
        /// <returns>A cross-platform INetworkAdapter</returns>
        private INetworkAdapter CreateAdapter(NetworkInterface nic)
        {
            // A null interface yields null, which GetAdapters skips.
            if (nic == null)
            {
                return null;
            }

            DebugOutputNicInfo(nic);

            return new NetworkAdapter(GetNetworkConnectionState(nic), GetAdapterType(nic), nic.Name, nic.Id);
        }

        /// <summary>
        /// Gets the adapter type from the net adapter type
        /// </summary>
        /// <param name="nic">The net adapter interface</param>
        /// <returns>The cross-platform network type</returns>
        private NetworkType GetAdapterType(NetworkInterface nic)
        {
            switch (nic.NetworkInterfaceType)
            {
                case NetworkInterfaceType.Wireless80211: return NetworkType.Wireless;
                case NetworkInterfaceType.Wwanpp:
                case NetworkInterfaceType.Wwanpp2: return NetworkType.WACN;
                case NetworkInterfaceType.Loopback: return NetworkType.Loopback;
                // Every other interface type, including tunnel and unknown types, is reported as
                // Ethernet.
                default: return NetworkType.Ethernet;
            }
        }

        /// <summary>
        /// Gets the network connection state from a net adapter operational state
        /// </summary>
        /// <param name="nic">The net adapter interface</param>
        /// <returns>The cross-platform connection state</returns>
        private NetworkConnectionState GetNetworkConnectionState(NetworkInterface nic)
        {
            switch (nic.OperationalStatus)
            {
                case OperationalStatus.Up: return NetworkConnectionState.Link;
                case OperationalStatus.Down: return NetworkConnectionState.Down;
                // Only Up maps to a link. States such as Testing, Dormant or NotPresent become
                // Unknown.
                default: return NetworkConnectionState.Unknown;
            }
        }

        /// <summary> 
        /// DebugOutputNicInfo
        /// </summary>
        /// <param name="nic">The network interface object</param>
        private void DebugOutputNicInfo(NetworkInterface nic)
        {
        }
        #region Async Callback

        /// <summary>
        /// Asynchronous callback for getting out host by name
        /// </summary>
        /// <param name="ar">The state object containing the IP address</param>
        private void GetHostEntryCallback(IAsyncResult ar)
        {
            // Runs on a thread-pool thread when the DNS lookup completes.
            var resolveState = (ResolveState)ar.AsyncState;

            try
            {
                // Any resolution error is swallowed and IPs stays null, which the caller treats as
                // no result.
                resolveState.IPs = Dns.EndGetHostEntry(ar);
            }
            catch (Exception)
            {
            }

            // Must run on every path, or the caller's WaitOne never returns.
            resolveState.GetHostEntryFinished.Set();
        }

        #endregion

        #endregion
    }
}
