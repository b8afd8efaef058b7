using System.Collections.Generic;
using System.Threading.Tasks;
using IXVEVO.Desktop.Models.EndPoints;
using IXVEVO.Desktop.Models.Network;
using IXVEVO.Desktop.Utility;
using IXVEVO.DeliveryAndStatus.Desktop.Models.DeliveryAndStatus.Delivery;
using IXVEVO.Models.Cancellation.Interfaces;
using IXVEVO.Models.Core;
using IXVEVO.Models.DeliveryAndStatus.Delivery;
using IXVEVO.Models.DeliveryAndStatus.Delivery.Interfaces;
using IXVEVO.Models.DeliveryAndStatus.Interfaces;
using IXVEVO.Models.EndPoints.Interfaces;
using IXVEVO.Models.Events.Interfaces;
using IXVEVO.Models.Factory;
using IXVEVO.Models.Factory.Interfaces;
using IXVEVO.Models.Network.Interfaces;
using IXVEVO.Models.Properties;

namespace IXVEVO.Desktop.Models.DeliveryAndStatus.Delivery
{
    /// <summary>
    /// Builds a job's delivery from the delivery attributes in the [Config] section of its job INI;
    /// registered under IContentJobDelivery.
    /// </summary>
    public class DesktopContentJobDeliveryFactory : IFactory, IContentJobDeliveryFactory
    {
        private static readonly string[] DELIVERY_KEYS =
        {
            "DeliveryType_t", "Address_t", TcpIpDeliveryConstants.ATTRIBUTE_PORT, WirelessDirectDeliveryConstants.ATTRIBUTE_DWSSID,
            "IPPPrintPath", "DestinationAddress", "DestFileName_t"
        };

        /// <summary>
        /// Builds the delivery with the shared service of its DeliveryType_t.
        /// </summary>
        public virtual IContentJobDelivery<IEvent> CreateDelivery(IJobConfiguration jobConfig)
        {
            Validator.ThrowIfNull(jobConfig, "jobConfig");
            var cfgFile = new IniConfigFile(jobConfig.JobConfigFile, "Config");
            var properties = new PropertyBag();
            foreach (string key in DELIVERY_KEYS)
            {
                string value = cfgFile.ReadValue(key);
                if (!string.IsNullOrEmpty(value))
                {
                    properties.Add(key, value);
                }
            }
            var services = (DesktopContentDeliveryServiceFactory)FactorySingleton.GetFactory(typeof(IContentDeliveryService));
            return new ContentJobDelivery(new DeliveryAttributes(properties),
                                          services.GetService(properties.GetValue("DeliveryType_t") as string));
        }
    }

    /// <summary>
    /// Gives the one shared delivery service of each DeliveryType_t, so that the limits on active
    /// endpoints hold across jobs; registered under IContentDeliveryService.
    /// </summary>
    public class DesktopContentDeliveryServiceFactory : DisposableBase, IFactory
    {
        private readonly Dictionary<string, NetworkDeliveryService> _services = new Dictionary<string, NetworkDeliveryService>();
        private INetworkConnectivityService _connectivityService;

        /// <summary>
        /// Gets the service of the delivery type; Native for an unknown or missing type.
        /// </summary>
        public virtual NetworkDeliveryService GetService(string deliveryType)
        {
            string key = deliveryType == "WiFiDirect" ? "WirelessDirect" : deliveryType ?? "Native";
            lock (_services)
            {
                NetworkDeliveryService service;
                if (!_services.TryGetValue(key, out service))
                {
                    service = CreateService(key, _connectivityService = _connectivityService ?? new DesktopConnectivityService());
                    _services[key] = service;
                }
                return service;
            }
        }

        /// <summary>
        /// Creates the service of the delivery type.
        /// </summary>
        protected virtual NetworkDeliveryService CreateService(string deliveryType, INetworkConnectivityService connectivityService)
        {
            switch (deliveryType)
            {
                case "File": return new FileDeliveryService(connectivityService);
                case "TcpIp": return new TcpIpDeliveryService(connectivityService);
                case "IPPPrinter": return new IppDeliveryService(connectivityService);
                case "WirelessDirect": return new WirelessDirectDeliveryService(connectivityService);
                case "PPL": return new PPLDeliveryService(connectivityService);
                case "Epe": return new EpeDeliveryService(connectivityService);
                case "JetAdvantage": return new JetAdvantageDeliveryService(connectivityService);
                default: return new NativeDeliveryService(connectivityService, "Address_t");
            }
        }

        /// <inheritdoc/>
        protected override void DisposeManagedResources()
        {
            lock (_services)
            {
                foreach (var service in _services.Values)
                {
                    service.Dispose();
                }
                _services.Clear();
            }
        }
    }

    /// <summary>
    /// Delivers pull-print jobs through the native job-delivery library to the server named by
    /// Address_t; the server's answer is published before the job completes.
    /// </summary>
    public class PPLDeliveryService : NativeDeliveryService
    {
        /// <summary>
        /// Initializes a new instance of the PPLDeliveryService class.
        /// </summary>
        public PPLDeliveryService(INetworkConnectivityService connectivityService)
            : base(connectivityService, "Address_t")
        {
        }

        /// <inheritdoc/>
        public override Task<IEndPoint<IEvent>> CreateEndPointAsync(IContentJobDelivery<IEvent> delivery, ICancelToken cancelToken)
        {
            Validator.ThrowIfNull(delivery, "delivery");
            Validator.ThrowIfNull(cancelToken, "cancelToken");
            IEndPoint<IEvent> endPoint = cancelToken.IsCancellationRequested ? null : new PPLDeliveryEndPoint(delivery.Attributes, ConnectivityService, AddressKeyName);
            return Task.FromResult(endPoint);
        }
    }

    /// <summary>
    /// Delivers jobs through the JetAdvantage client SDK to their DestinationAddress.
    /// </summary>
    public class JetAdvantageDeliveryService : NetworkDeliveryService
    {
        private const uint MAX_ACTIVE_ENDPOINTS = 3;
        private const string APP_NAME = "IXVEVO Delivery and Status";

        /// <summary>
        /// Initializes a new instance of the JetAdvantageDeliveryService class.
        /// </summary>
        public JetAdvantageDeliveryService(INetworkConnectivityService connectivityService)
            : base(connectivityService, MAX_ACTIVE_ENDPOINTS, false)
        {
        }

        /// <inheritdoc/>
        public override Task<IEndPoint<IEvent>> CreateEndPointAsync(IContentJobDelivery<IEvent> delivery, ICancelToken cancelToken)
        {
            Validator.ThrowIfNull(delivery, "delivery");
            Validator.ThrowIfNull(cancelToken, "cancelToken");
            IEndPoint<IEvent> endPoint = cancelToken.IsCancellationRequested ? null : new JetAdvantageEndPoint(delivery.Attributes, ConnectivityService, APP_NAME);
            return Task.FromResult(endPoint);
        }
    }
}
