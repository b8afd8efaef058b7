using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using IXVEVO.Models.Cancellation.Interfaces;
using IXVEVO.Models.Core;
using IXVEVO.Models.DeliveryAndStatus.Delivery.Interfaces;
using IXVEVO.Models.DeliveryAndStatus.Events;
using IXVEVO.Models.EndPoints.Interfaces;
using IXVEVO.Models.Events.Interfaces;
using IXVEVO.Models.Observe;
using IXVEVO.Models.Observe.Interfaces;
using IXVEVO.Models.Properties.Interfaces;

namespace IXVEVO.Models.DeliveryAndStatus.Delivery
{
    /// <summary>
    /// Delivery attributes over a property bag.
    /// </summary>
    public class DeliveryAttributes : IDeliveryAttributes
    {
        /// <summary>Initializes a new instance of the DeliveryAttributes class.</summary>
        public DeliveryAttributes(IPropertyBag properties)
        {
            Validator.ThrowIfNull(properties, "properties");
            Properties = properties;
        }

        /// <inheritdoc/>
        public IPropertyBag Properties { get; }
    }

    /// <summary>
    /// Delivers a job through its service: waits while the service cannot take it, creates the
    /// endpoint (and its monitor when AppSettings.EnableEndPointMonitor), connects, then passes the
    /// writes on. The endpoint's completion completes the delivery; an error of the endpoint fails it.
    /// Endpoint changes go to the observers as DeliveryJobEvent with the delivery as source.
    /// </summary>
    public class ContentJobDelivery : Observable, IContentJobDelivery<IEvent>, IHPObserver<IEvent>
    {
        private const int WAIT_MILLISECONDS = 500;
        private readonly NetworkDeliveryService _service;
        private readonly TaskCompletionSource<bool> _connected = new TaskCompletionSource<bool>();
        private IEndPoint<IEvent> _endPoint;
        private IEndPointMonitor<IEvent> _monitor;
        private int _ended;

        /// <summary>Initializes a new instance of the ContentJobDelivery class.</summary>
        public ContentJobDelivery(IDeliveryAttributes attributes, NetworkDeliveryService service)
        {
            Validator.ThrowIfNull(attributes, "attributes");
            Validator.ThrowIfNull(service, "service");
            Attributes = attributes;
            _service = service;
        }

        /// <inheritdoc/>
        public IDeliveryAttributes Attributes { get; }

        /// <inheritdoc/>
        public object State { get; private set; } = ContentJobState.Pending;

        /// <inheritdoc/>
        public async Task StartAsync(ICancelToken cancelToken)
        {
            try
            {
                IEndPoint<IEvent> endPoint;
                while ((endPoint = await _service.TryCreateEndPointAsync(this, cancelToken)) == null)
                {
                    if (cancelToken.IsCancellationRequested)
                    {
                        throw new OperationCanceledException();
                    }
                    if (!ContentJobState.WaitingForDelivery.Equals(State))
                    {
                        State = ContentJobState.WaitingForDelivery;
                        NotifyOnNext(new JobStateEvent(this, ContentJobState.WaitingForDelivery, 0));
                    }
                    await Task.Delay(WAIT_MILLISECONDS);
                }
                State = ContentJobState.Processing;
                _endPoint = endPoint;
                endPoint.Subscribe(this);
                if (_ended != 0)
                {
                    Cleanup();
                    throw new OperationCanceledException();
                }
                if (AppSettings.EnableEndPointMonitor)
                {
                    _monitor = _service.CreateEndPointMonitor(endPoint);
                    if (_monitor != null)
                    {
                        _monitor.Subscribe(this);
                        await _monitor.StartAsync();
                    }
                }
                if (!await endPoint.ConnectAsync(cancelToken))
                {
                    throw new IOException("Could not connect to " + endPoint.Address);
                }
                _monitor?.EndPointConnected(endPoint);
                _connected.TrySetResult(true);
            }
            catch (Exception e)
            {
                Fail(e);
                _connected.TrySetResult(false);
            }
        }

        /// <summary>
        /// Writes to the endpoint once it is connected.
        /// </summary>
        public async Task WriteAsync(byte[] buffer, int count, ICancelToken cancelToken)
        {
            IEndPoint<IEvent> endPoint = await GetConnectedEndPointAsync();
            await endPoint.WriteAsync(buffer, count, cancelToken);
        }

        /// <summary>
        /// Ends the endpoint's job once it is connected.
        /// </summary>
        public void WriteDone()
        {
            GetConnectedEndPointAsync().Result.WriteDone();
        }

        /// <summary>
        /// Completes the delivery when its endpoint completes.
        /// </summary>
        public void OnCompleted(IHPObservable<IEvent> observable)
        {
            if (observable != _monitor && Interlocked.Exchange(ref _ended, 1) == 0)
            {
                State = ContentJobState.Completed;
                Cleanup();
                NotifyOnComplete();
            }
        }

        /// <summary>
        /// Fails the delivery on an error of its endpoint; the monitor's errors do not stop it.
        /// </summary>
        public void OnError(Exception error, IHPObservable<IEvent> observable)
        {
            if (observable != _monitor)
            {
                Fail(error);
            }
        }

        /// <summary>
        /// Passes endpoint changes on as the delivery's; an endpoint in Error fails the delivery.
        /// </summary>
        public void OnNext(IEvent value, IHPObservable<IEvent> observable)
        {
            var deliveryEvent = value as DeliveryJobEvent;
            if (deliveryEvent != null)
            {
                NotifyOnNext(new DeliveryJobEvent(this, deliveryEvent.DeliveryEndPoint));
                if (deliveryEvent.DeliveryEndPoint.Status.State == EndPoints.EndPointState.Error)
                {
                    Fail(new IOException("The endpoint " + deliveryEvent.DeliveryEndPoint.Address + " reported an error."));
                }
            }
            else
            {
                NotifyOnNext(value);
            }
        }

        /// <inheritdoc/>
        protected override void DisposeManagedResources()
        {
            if (Interlocked.Exchange(ref _ended, 1) == 0)
            {
                Cleanup();
            }
            _connected.TrySetResult(false);
        }

        private async Task<IEndPoint<IEvent>> GetConnectedEndPointAsync()
        {
            IEndPoint<IEvent> endPoint = await _connected.Task ? _endPoint : null;
            if (endPoint == null)
            {
                throw new OperationCanceledException("The delivery has no connected endpoint.");
            }
            return endPoint;
        }

        private void Fail(Exception error)
        {
            if (Interlocked.Exchange(ref _ended, 1) == 0)
            {
                State = ContentJobState.Error;
                Cleanup();
                NotifyOnError(error);
            }
        }

        private void Cleanup()
        {
            IEndPoint<IEvent> endPoint = Interlocked.Exchange(ref _endPoint, null);
            IEndPointMonitor<IEvent> monitor = Interlocked.Exchange(ref _monitor, null);
            if (endPoint != null)
            {
                endPoint.Unsubscribe(this);
                monitor?.EndPointDisconnected(endPoint);
                endPoint.Disconnect();
                endPoint.Dispose();
                _service.ReleaseEndPoint(endPoint);
            }
            if (monitor != null)
            {
                monitor.Unsubscribe(this);
                monitor.StopMonitor();
                monitor.Dispose();
            }
        }
    }
}
