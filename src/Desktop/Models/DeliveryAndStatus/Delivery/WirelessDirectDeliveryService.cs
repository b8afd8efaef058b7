/*
 * Delivers jobs over a wireless direct link, with the base limited to one active endpoint.
 * CanDeliverJob decides whether a job can be taken. Under a lock, it creates a NativeWlanManager
 * the first time it is needed and registers the job's SSID with it. It accepts the job only if
 * that WLAN can be activated and some WIFI_DIRECT adapter reports CONNECTED. CreateEndPointAsync
 * then builds an IppsAuthDeliveryEndPoint, and disposal releases the WLAN manager after the base
 * resources.
 */
using System;
using System.Threading.Tasks;
using IXVEVO.DeliveryAndStatus.Desktop.Models.EndPoints;
using IXVEVO.Desktop.Models.DeliveryAndStatus.Delivery;
using IXVEVO.Desktop.Models.Network;
using IXVEVO.Models.Cancellation.Interfaces;
using IXVEVO.Models.Core;
using IXVEVO.Models.DeliveryAndStatus.Delivery;
using IXVEVO.Models.DeliveryAndStatus.Delivery.Interfaces;
using IXVEVO.Models.EndPoints.Interfaces;
using IXVEVO.Models.Events.Interfaces;
using IXVEVO.Models.Network;
using IXVEVO.Models.Network.Interfaces;
using IXVEVO.Models.Properties;
using IXVEVO.Models.DeliveryAndStatus.Interfaces;
using System.Collections.Generic;

namespace IXVEVO.Desktop.Models.DeliveryAndStatus.Delivery
{
    public class WirelessDirectDeliveryService : NativeDeliveryService
    {
        /// <summary>
        /// Passed to the base as the active-endpoint limit; CanDeliverJob checks it through
        /// ReachedMaxActiveEndPoints before touching the WLAN manager.
        /// </summary>
        protected const uint MAX_WIRELESS_ACTIVE_ENDPOINTS = 1;

        /// <summary>
        /// Created on the first CanDeliverJob call made while under the endpoint limit, reused for
        /// later calls, and disposed in DisposeUnmanagedResources.
        /// </summary>
        private Desktop.Models.Network.NativeWlanManager _wlanManager;
        private readonly object _checkJobsLock = new object();

        public WirelessDirectDeliveryService(INetworkConnectivityService connectivityService)
            : base(connectivityService, WirelessDirectDeliveryConstants.ATTRIBUTE_DWSSID, MAX_WIRELESS_ACTIVE_ENDPOINTS, true)
        { }

        protected override void DisposeUnmanagedResources()
        {
            base.DisposeUnmanagedResources();

            ObjectExtension.DisposeObject(ref _wlanManager);
        }

        public override bool CanDeliverJob(IDeliveryAttributes attributes)
        {
            // Stays false on every rejection path: limit reached, empty SSID, AddWlan failure,
            // activation failure, or no connected adapter.
            bool hasNetworkAdapter = false;

            // lock, so that only one check is performed at a time. There is a race condition in adding a wlan with NativeWlanManager
            lock (_checkJobsLock)
            {
                if (!ReachedMaxActiveEndPoints())       // check max active Jobs before instantiating wlanManager etc.
                {
                    if (_wlanManager == null)
                        _wlanManager = new Desktop.Models.Network.NativeWlanManager();

                    if (_wlanManager != null)
                    {
                        // The SSID must be stored as a string; a value of any other type makes
                        // this cast throw, while a missing (null) value passes and is rejected
                        // below.
                        string ssid = (string)attributes.Properties.GetValue(WirelessDirectDeliveryConstants.ATTRIBUTE_DWSSID);
                        // A null or empty SSID is rejected before AddWlan runs; if AddWlan returns
                        // false the job is rejected and nothing is removed.
                        if (!string.IsNullOrEmpty(ssid) &&
                            _wlanManager.AddWlan(ssid))
                        {
                            if (_wlanManager.CanActivateWlan(ssid, false))
                            {
                                // Make sure at least one NetAdapter is in XP_DW_STATE_CONNECTED state
                                List<INetworkAdapter> netAdapters = ConnectivityService.GetAdaptersByType(NetworkType.WIFI_DIRECT);
                                // One CONNECTED adapter is enough. If the list is empty or none is
                                // connected, the result stays false and the WLAN added above is
                                // left registered.
                                foreach (INetworkAdapter netAdapter in netAdapters)
                                {
                                    if (netAdapter.State == NetworkConnectionState.CONNECTED)
                                    {
                                        hasNetworkAdapter = true;
                                        break;  // out of foreach
                                    }
                                }
                            }
                            else   // end if CanActivateWlan() - no wlans to activate
                            {
                                // Remove Wlan since we couldn't activate; allows direct modularity for test automation
                                _wlanManager.RemoveWlan(ssid);
                            }
                        }
                    }   // end if wlanManager
                }  // end if not ReachedMaxActiveEndPoints()
            }// end lock

            return hasNetworkAdapter;
        }
        public async override Task<IEndPoint<IEvent>> CreateEndPointAsync(IContentJobDelivery<IEvent> delivery, ICancelToken cancelToken)
        {
            Validator.ThrowIfNull(delivery, "delivery");
            Validator.ThrowIfNull(cancelToken, "cancelToken");

            // A zero delay is already complete, so the rest runs synchronously.
            await Task.Delay(0);

            // A cancelled request returns null rather than throwing.
            if (cancelToken.IsCancellationRequested)
                return null;


            // IXVEVO.Desktop.Models.EndPoints is not imported here, so the type is fully
            // qualified; it gets the attributes, the connectivity service and the inherited
            // AddressKeyName.
            return new IXVEVO.Desktop.Models.EndPoints.IppsAuthDeliveryEndPoint(delivery.Attributes, ConnectivityService, AddressKeyName);
        }
    }
}
