using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using IXVEVO.Models.Cancellation.Interfaces;
using IXVEVO.Models.Core;
using IXVEVO.Models.DeliveryAndStatus.Delivery.Interfaces;
using IXVEVO.Models.EndPoints;
using IXVEVO.Models.EndPoints.Interfaces;
using IXVEVO.Models.Events.Interfaces;
using IXVEVO.Models.Factory;
using IXVEVO.Models.Network.Interfaces;

namespace IXVEVO.Models.DeliveryAndStatus.Delivery
{
    /// <summary>
    /// A delivery service that counts the endpoints it handed out and that were not released yet: at
    /// most maxActiveEndpoints of them, and with restrictToOneActivePerAddress one per address.
    /// </summary>
    public abstract class NetworkDeliveryService : DisposableBase, IContentDeliveryService
    {
        private readonly uint _maxActiveEndpoints;
        private readonly bool _restrictToOneActivePerAddress;
        private readonly List<IEndPoint<IEvent>> _activeEndPoints = new List<IEndPoint<IEvent>>();

        /// <summary>
        /// Initializes a new instance of the NetworkDeliveryService class.
        /// </summary>
        protected NetworkDeliveryService(INetworkConnectivityService connectivityService, uint maxActiveEndpoints, bool restrictToOneActivePerAddress)
        {
            ConnectivityService = connectivityService;
            _maxActiveEndpoints = maxActiveEndpoints;
            _restrictToOneActivePerAddress = restrictToOneActivePerAddress;
        }

        /// <summary>The connectivity service handed to the endpoints.</summary>
        protected INetworkConnectivityService ConnectivityService { get; }

        /// <summary>
        /// Creates an endpoint for the delivery, or null when cancelled.
        /// </summary>
        public abstract Task<IEndPoint<IEvent>> CreateEndPointAsync(IContentJobDelivery<IEvent> delivery, ICancelToken cancelToken);

        /// <summary>
        /// Whether the service can take a job now: false once the endpoint limit is reached.
        /// </summary>
        public virtual bool CanDeliverJob(IDeliveryAttributes attributes)
        {
            return !ReachedMaxActiveEndPoints();
        }

        /// <summary>
        /// Creates an endpoint for the delivery when the service can take it, and counts it as active
        /// until it is released; gives null when the service cannot take it now.
        /// </summary>
        public async Task<IEndPoint<IEvent>> TryCreateEndPointAsync(IContentJobDelivery<IEvent> delivery, ICancelToken cancelToken)
        {
            Validator.ThrowIfNull(delivery, "delivery");
            IEndPoint<IEvent> endPoint = CanDeliverJob(delivery.Attributes) ? await CreateEndPointAsync(delivery, cancelToken) : null;
            if (endPoint != null)
            {
                lock (_activeEndPoints)
                {
                    if (ReachedMaxActiveEndPoints() ||
                        (_restrictToOneActivePerAddress && _activeEndPoints.Any(active => active.Address == endPoint.Address)))
                    {
                        endPoint.Dispose();
                        return null;
                    }
                    _activeEndPoints.Add(endPoint);
                }
            }
            return endPoint;
        }

        /// <summary>
        /// Stops counting the endpoint as active.
        /// </summary>
        public void ReleaseEndPoint(IEndPoint<IEvent> endPoint)
        {
            lock (_activeEndPoints)
            {
                _activeEndPoints.Remove(endPoint);
            }
        }

        /// <summary>
        /// Creates the monitor of the endpoint, or null when it has none.
        /// </summary>
        public IEndPointMonitor<IEvent> CreateEndPointMonitor(IEndPoint<IEvent> endPoint)
        {
            return InternalCreateEndPointMonitor(endPoint);
        }

        /// <summary>
        /// Whether the number of active endpoints reached the limit.
        /// </summary>
        protected bool ReachedMaxActiveEndPoints()
        {
            lock (_activeEndPoints)
            {
                return _activeEndPoints.Count >= _maxActiveEndpoints;
            }
        }

        /// <summary>
        /// Creates the monitor of the endpoint; none by default.
        /// </summary>
        protected virtual IEndPointMonitor<IEvent> InternalCreateEndPointMonitor(IEndPoint<IEvent> endPoint)
        {
            return null;
        }
    }

    /// <summary>
    /// Delivers a job into the file named by its DestFileName_t attribute.
    /// </summary>
    public class FileDeliveryService : NetworkDeliveryService
    {
        /// <summary>Initializes a new instance of the FileDeliveryService class.</summary>
        public FileDeliveryService(INetworkConnectivityService connectivityService)
            : base(connectivityService, uint.MaxValue, false)
        {
        }

        /// <inheritdoc/>
        public override Task<IEndPoint<IEvent>> CreateEndPointAsync(IContentJobDelivery<IEvent> delivery, ICancelToken cancelToken)
        {
            Validator.ThrowIfNull(delivery, "delivery");
            IEndPoint<IEvent> endPoint = cancelToken.IsCancellationRequested ? null : new FileEndPoint(delivery.Attributes, ConnectivityService);
            return Task.FromResult(endPoint);
        }
    }

    /// <summary>
    /// Writes the job into a file opened through the Stream factory's CreateOutputStream.
    /// </summary>
    public class FileEndPoint : EndPoint
    {
        private Stream _stream;

        /// <summary>Initializes a new instance of the FileEndPoint class.</summary>
        public FileEndPoint(IDeliveryAttributes attributes, INetworkConnectivityService connectivityService)
            : base(attributes, connectivityService)
        {
            Address = attributes.Properties.GetValue("DestFileName_t") as string;
        }

        /// <inheritdoc/>
        public override Task<bool> ConnectAsync(ICancelToken cancelToken)
        {
            _stream = ((StreamFactory)FactorySingleton.GetFactory(typeof(Stream))).CreateOutputStream(Address, true);
            NotifyEndPointStatus(EndPointState.Success);
            return Task.FromResult(true);
        }

        /// <inheritdoc/>
        public override void Disconnect()
        {
            ObjectExtension.DisposeObject(ref _stream);
        }

        /// <inheritdoc/>
        public override async Task WriteAsync(byte[] buffer, int count, ICancelToken cancelToken)
        {
            await _stream.WriteAsync(buffer, 0, count);
            NotifyEndPointStatus(EndPointState.Sending, count);
        }

        /// <inheritdoc/>
        public override void WriteDone()
        {
            ObjectExtension.DisposeObject(ref _stream);
            NotifyEndPointStatus(EndPointState.Complete);
            NotifyOnComplete();
        }
    }
}
