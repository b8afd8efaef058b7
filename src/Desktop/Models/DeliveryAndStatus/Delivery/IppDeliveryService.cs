/*
 * Provides IPP delivery on top of the native delivery service. The constructor fixes the address
 * key to "Address_t", the limit to MAX_ACTIVE_ENDPOINTS (3), and one active endpoint per address.
 * CreateEndPointAsync builds an IppsAuthDeliveryEndPoint in place of the native endpoint.
 */
using System.Threading.Tasks;
using IXVEVO.Desktop.Models.EndPoints;
using IXVEVO.Models.Core;
using IXVEVO.Models.DeliveryAndStatus.Delivery.Interfaces;
using IXVEVO.Models.EndPoints.Interfaces;
using IXVEVO.Models.Events.Interfaces;
using IXVEVO.Models.Network.Interfaces;
using IXVEVO.Models.Cancellation.Interfaces;

namespace IXVEVO.Desktop.Models.DeliveryAndStatus.Delivery
{
    public class IppDeliveryService : NativeDeliveryService
    {
        public IppDeliveryService(INetworkConnectivityService connectivityService)
            : base(connectivityService, "Address_t", MAX_ACTIVE_ENDPOINTS, true)
        {
        }

        /// <summary>
		/// Creates a native IPP, IPPS, and IPPS Auth end point delivery implementation.
		/// </summary>
		/// <param name="delivery">Contains the delivery endpoint</param>
		/// <param name="cancelToken">Cancellation token</param>
		/// <returns></returns>
		public async override Task<IEndPoint<IEvent>> CreateEndPointAsync(IContentJobDelivery<IEvent> delivery, ICancelToken cancelToken)
		{
			Validator.ThrowIfNull(delivery, "delivery");
			Validator.ThrowIfNull(cancelToken, "cancelToken");
			// Task.Delay(0) returns an already completed task, so the method keeps running without
			// yielding.
			await Task.Delay(0);

			IEndPoint<IEvent> retval = null;

			// If cancellation was already requested, the method returns null rather than throwing,
			// so callers must handle null.
			if (!cancelToken.IsCancellationRequested)
			{
				retval = new IppsAuthDeliveryEndPoint(delivery.Attributes, ConnectivityService, AddressKeyName);
			}

			return retval;
		}
	}
}
