using System;
using System.Threading.Tasks;
using IXVEVO.Models.Cancellation.Interfaces;
using IXVEVO.Models.DeliveryAndStatus.Delivery.Interfaces;
using IXVEVO.Models.DeliveryAndStatus.Events;
using IXVEVO.Models.EndPoints;
using IXVEVO.Models.Events.Interfaces;
using IXVEVO.Models.Network.Interfaces;
using IXVEVO.Models.Observe;
using IXVEVO.Models.Observe.Interfaces;

namespace IXVEVO.Models.EndPoints.Interfaces
{
    /// <summary>
    /// A destination that a job's bytes are written to.
    /// </summary>
    public interface IEndPoint<T> : IHPObservable<T>, IDisposable
    {
        /// <summary>The destination's address.</summary>
        string Address { get; }

        /// <summary>The endpoint's state and the bytes it sent.</summary>
        EndPointStatus Status { get; }

        /// <summary>Connects; true on success.</summary>
        Task<bool> ConnectAsync(ICancelToken cancelToken);

        /// <summary>Disconnects.</summary>
        void Disconnect();

        /// <summary>Writes count bytes of the buffer.</summary>
        Task WriteAsync(byte[] buffer, int count, ICancelToken cancelToken);

        /// <summary>Ends the job; the endpoint then completes.</summary>
        void WriteDone();

        /// <summary>The destination's status XML, or null.</summary>
        string GetEndPointStatusXml();

        /// <summary>Hands a status response to the destination.</summary>
        bool SetEndPointStatusResponseXml(string xml);
    }

    /// <summary>
    /// Watches the device behind endpoints and tells them of its state.
    /// </summary>
    public interface IEndPointMonitor<T> : IHPObservable<T>, IDisposable
    {
        /// <summary>Starts watching; true when running.</summary>
        Task<bool> StartAsync();

        /// <summary>Stops watching.</summary>
        void StopMonitor();

        /// <summary>The endpoint is communicating with the device.</summary>
        void EndPointConnected(IEndPoint<T> endPoint);

        /// <summary>The endpoint stopped communicating with the device.</summary>
        void EndPointDisconnected(IEndPoint<T> endPoint);
    }

    /// <summary>
    /// An endpoint loaded from another assembly.
    /// </summary>
    public interface IAssemblyEndPoint
    {
        /// <summary>Sets the adapter to send through.</summary>
        void SetNetworkAdapter(INetworkAdapter adapter);

        /// <summary>Reads the delivery attributes; false when they do not name a destination.</summary>
        bool InitializeEndPoint(IDeliveryAttributes attributes, INetworkConnectivityService connectivityService);
    }
}

namespace IXVEVO.Models.EndPoints
{
    using IXVEVO.Models.EndPoints.Interfaces;

    /// <summary>
    /// The states of an endpoint.
    /// </summary>
    public enum EndPointState
    {
        Idle,
        Success,
        Sending,
        Complete,
        Cancelled,
        Error,
        Disconnected
    }

    /// <summary>
    /// An endpoint's state, the bytes it sent and what its monitor last reported of the device.
    /// </summary>
    public class EndPointStatus
    {
        /// <summary>The endpoint's state.</summary>
        public EndPointState State { get; set; }

        /// <summary>The bytes sent.</summary>
        public ulong Bytes { get; set; }

        /// <summary>The device's state, as its monitor reported it.</summary>
        public PhysicalEndPointState PhysicalState { get; set; }

        /// <summary>The device's status message, as its monitor reported it.</summary>
        public string StatusMessage { get; set; }

        /// <summary>The device's name, as its monitor reported it.</summary>
        public string DeviceName { get; set; }
    }

    /// <summary>
    /// Base of the endpoints: keeps the delivery attributes, the connectivity service and the status,
    /// and tells the observers of each status change as a DeliveryJobEvent.
    /// </summary>
    public abstract class EndPoint : Observable, IEndPoint<IEvent>
    {
        /// <summary>The delivery attributes.</summary>
        protected IDeliveryAttributes _deliveryAttributes;

        /// <summary>The connectivity service.</summary>
        protected INetworkConnectivityService _connectivityService;

        /// <summary>
        /// Initializes a new instance of the EndPoint class.
        /// </summary>
        protected EndPoint(IDeliveryAttributes attributes, INetworkConnectivityService connectivityService)
        {
            _deliveryAttributes = attributes;
            _connectivityService = connectivityService;
            Status = new EndPointStatus();
        }

        /// <inheritdoc/>
        public string Address { get; protected set; }

        /// <summary>The size of the chunks sent.</summary>
        public uint SendBufferSize { get; protected set; }

        /// <summary>The adapter used to send.</summary>
        public INetworkAdapter NetworkAdapter { get; protected set; }

        /// <inheritdoc/>
        public EndPointStatus Status { get; }

        /// <inheritdoc/>
        public abstract Task<bool> ConnectAsync(ICancelToken cancelToken);

        /// <inheritdoc/>
        public abstract void Disconnect();

        /// <inheritdoc/>
        public abstract Task WriteAsync(byte[] buffer, int count, ICancelToken cancelToken);

        /// <inheritdoc/>
        public abstract void WriteDone();

        /// <inheritdoc/>
        public virtual string GetEndPointStatusXml()
        {
            return null;
        }

        /// <inheritdoc/>
        public virtual bool SetEndPointStatusResponseXml(string xml)
        {
            return false;
        }

        /// <summary>
        /// Sets the state, adds count to the bytes sent and tells the observers.
        /// </summary>
        protected void NotifyEndPointStatus(EndPointState state, int count = 0)
        {
            Status.State = state;
            Status.Bytes += (ulong)count;
            NotifyOnNext(new DeliveryJobEvent(this, this));
        }
    }
}
