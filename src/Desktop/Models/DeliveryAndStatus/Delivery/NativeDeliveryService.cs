using IXVEVO.Desktop.Models.EndPoints;
using IXVEVO.DeliveryAndStatus.Desktop.Models.EndPoints;
using IXVEVO.Models.Core;
using IXVEVO.Models.DeliveryAndStatus.Delivery;
using IXVEVO.Models.DeliveryAndStatus.Delivery.Interfaces;
using IXVEVO.Models.EndPoints.Interfaces;
using IXVEVO.Models.Events.Interfaces;
using IXVEVO.Models.Network.Interfaces;
using System;
using System.Threading.Tasks;
using IXVEVO.Models.Cancellation.Interfaces;



namespace IXVEVO.Desktop.Models.DeliveryAndStatus.Delivery
{
    /// <summary>
    /// Most basic form of native delivery. Delivering to local known native content.
    /// If you need more following the repository pattern and cast or deploy your  own type
    /// If we have other common ways to do it, we can introduce similar services.
    /// </summary>
    public class NativeDeliveryService : NetworkDeliveryService
    {
        /// <summary>
        /// Default limit on concurrently active endpoints, handed to the base service.
        /// </summary>
        protected const uint MAX_ACTIVE_ENDPOINTS = 3;
        /// <summary>
        /// Name of the delivery attribute that holds the device address; every endpoint is created
        /// with it.
        /// </summary>
        protected readonly string AddressKeyName;

        public NativeDeliveryService(INetworkConnectivityService connectivityService,
            string addressKeyName, uint maxActiveEndpoints = MAX_ACTIVE_ENDPOINTS, bool restrictToOneActivePerAddress = false) :
            base(connectivityService, maxActiveEndpoints, restrictToOneActivePerAddress)
        {
                Validator.ThrowIfNullOrEmpty(addressKeyName, "addressKeyName");
                AddressKeyName = addressKeyName;
        }

        /// <summary>
        /// Creates a native end point delivery implementation.
        /// </summary>
        /// <param name="delivery">Contains the delivery endpoint</param>
        /// <param name="cancelToken">Cancellation token</param>
        /// <returns></returns>
        public async override Task<IEndPoint<IEvent>> CreateEndPointAsync(IContentJobDelivery<IEvent> delivery, ICancelToken cancelToken)
        {
            Validator.ThrowIfNull(delivery, "delivery");
            Validator.ThrowIfNull(cancelToken, "cancelToken");
            // Task.Delay(0) returns a completed task, so this await never yields and the method
            // runs synchronously.
            await Task.Delay(0);

            IEndPoint<IEvent> retval = null;

            // If cancellation was already requested, null is returned instead of throwing, so
            // callers must handle a null endpoint.
            if (!cancelToken.IsCancellationRequested)
            {
                // Endpoints start in ConnectedDisabled.
                retval = new NativeDeliveryEndPoint(delivery.Attributes, ConnectivityService, AddressKeyName, NetworkConnectionState.ConnectedDisabled);
            }

            return retval;
        }

        /// <summary>
        /// Intercept IPP and wireless direct end points for special case monitoring
        /// </summary>
        /// <param name="endPoint"></param> 
        /// <returns></returns>
        protected override IEndPointMonitor<IEvent> InternalCreateEndPointMonitor(IEndPoint<IEvent> endPoint)
        {
            NativeDeliveryEndPoint driverEp = endPoint as NativeDeliveryEndPoint;

            IEndPointMonitor<IEvent> retval = null;

            // Endpoints that are not NativeDeliveryEndPoint get no monitor at all, not the base
            // one.
            if (driverEp != null)
            {
                // A missing or non-string "DeliveryType_t" is null, and a null switch value takes
                // the default case.
                string deliveryType = driverEp.DeliveryAttributes.Properties.GetValue("DeliveryType_t") as string;
                switch (deliveryType)
                {
                    case "IPPPrinter":
                        retval = new IppEndPointMonitor(driverEp);
                        break;
                    case "WiFiDirect":
                    // Both spellings select the same monitor.
                    case "WirelessDirect":
                        retval = new WirelessDirectEndPointMonitor(driverEp);
                        break;
                    default:
                        retval = base.InternalCreateEndPointMonitor(endPoint);
                        break;
                }
            }

            return retval;
        }
    }
}
