/*
 * Builds the endpoint for jobs sent through Epe delivery. It keeps the connectivity handling and
 * AddressKeyName of its PPLDeliveryService base, and only changes the endpoint type that
 * CreateEndPointAsync returns.
 */
using System;
using System.Threading.Tasks;
using IXVEVO.DeliveryAndStatus.Desktop.Models.EndPoints;
using IXVEVO.Models.EndPoints.Interfaces;
using IXVEVO.Models.Events.Interfaces;
using IXVEVO.Models.DeliveryAndStatus.Delivery.Interfaces;
using IXVEVO.Models.Cancellation.Interfaces;
using IXVEVO.Models.Network.Interfaces;
using IXVEVO.Models.Core;
using IXVEVO.Models.DeliveryAndStatus.Delivery;
using IXVEVO.Models.DeliveryAndStatus.Interfaces;
using IXVEVO.Desktop.Models.EndPoints;
using IXVEVO.Desktop.Models.DeliveryAndStatus.Delivery;

namespace IXVEVO.DeliveryAndStatus.Desktop.Models.DeliveryAndStatus.Delivery
{
    public class EpeDeliveryService : PPLDeliveryService
    {

        #region constructor(s) & destructor

        public EpeDeliveryService(INetworkConnectivityService connectivityService)
          : base(connectivityService)
        {
        }

        #endregion constructor(s) & destructor
        #region public method override(s)

        public async override Task<IEndPoint<IEvent>> CreateEndPointAsync(IContentJobDelivery<IEvent> delivery, ICancelToken cancelToken)
        {
            Validator.ThrowIfNull(delivery, "delivery");
            Validator.ThrowIfNull(cancelToken, "cancelToken");
            // A zero delay is already complete, so the method carries on at once and in effect
            // runs synchronously behind the async signature.
            await Task.Delay(0);
            // A cancelled request returns null rather than throwing, so callers must handle a null
            // endpoint.
            if (cancelToken.IsCancellationRequested) return null;


            // The endpoint gets the job's delivery attributes, the shared connectivity service and
            // the AddressKeyName inherited from the base.
            return new EpeDeliveryEndPoint(delivery.Attributes, ConnectivityService, AddressKeyName);
        }
        #endregion
    }
}
