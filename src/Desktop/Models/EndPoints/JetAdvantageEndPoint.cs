using IXVEVO.Models.Cancellation.Interfaces;
using IXVEVO.Models.Core;
using IXVEVO.Models.DeliveryAndStatus.Delivery.Interfaces;
using IXVEVO.Models.EndPoints;
using IXVEVO.Models.EndPoints.Interfaces;
using IXVEVO.Models.Events.Interfaces;
using IXVEVO.Models.Network.Interfaces;
using IXVEVO.Models.Observe.Interfaces;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;

namespace IXVEVO.Desktop.Models.EndPoints
{
    /// <summary>
    /// JetAdvantageEndPoint is used to connect to JetAdvantage.
    /// 
    /// It is an End Point that uses a JetAdvantage sdk assembly named HPJetAdvantageClientConnector.dll.  It communicates with the sdk
    /// via conventional class instantiations and method calls.  This is a bit unconventional since we are coded against the
    /// EndPoint interface and an external library is used.  We get around this by using the framework infrastructure to messages and events that
    /// facilitate communications.  The <see cref="IXVEVO.Desktop.Models.EndPoints.JetAdvantageEndPoint.CreateAssemblyEndPoint"/> 
    /// method instantiates an object of type HPJetAdvantageClientConnector (see Create CreateAssemblyEndPoint for more info) and that object implements
    /// the <see cref="IXVEVO.Models.EndPoints.Interfaces.IEndPoint{T}"/> interface that we can use.
    /// </summary>
    /// <remarks>
    /// The use of IEndPoint<IEvent> for the base class for HPJetAdvantageClientConnector is designation only.  The use of message injecting and
    /// event reading allows full communication use of the jetadvantage interface so the designation of IEvent is, an interpretation at best.  The use
    /// of message injecting and event reading will change the requirements and the semantics of use.
    /// </remarks>
    public class JetAdvantageEndPoint : EndPoint
    {
        /// <summary>
        /// Set the buffer size for jetadvantage endpoints to 1 MB.
        /// </summary>
        protected const uint JETADVANTAGE_SEND_BUFFER_SIZE = 1024 * 1024;

        /// <summary>
        /// Get's the fully qualified name of the JetAdvantage client connector class
        /// </summary>
        protected readonly string JETADVANTAGE_CONNECTOR_NAMESPACE_END_POINT = typeof(HPJetAdvantageClientConnector.HPJetAdvantageEndPoint).ToString();

        /// <summary>
        /// Store the location of the client connector dl.
        /// </summary>
        protected const string JETADVANTAGE_CONNECTOR_DLL = "HPJetAdvantageClientConnector.dll";

        /// <summary>
        /// Store whether or not we are connected or attempting to connect.
        /// </summary>
        protected bool _connected;

        /// <summary>
        /// Store the name of the app this end point is communicating from, must be passed in to the constructed end point.
        /// </summary>
        protected string _appEndPointName;

        /// <summary>
        /// Store an instance of the HPJetAdvantageEndPoint type as an interface.
        /// </summary>
        protected IEndPoint<IEvent> _jaAssemblyEndPoint;

        /// <summary>
        /// Store the observers handed on to the SDK endpoint, to take back when it is dropped.
        /// </summary>
        private readonly List<IHPObserver<IEvent>> _assemblyObservers = new List<IHPObserver<IEvent>>();

        /// <summary>
        /// Initialize a new insteance of the JetAdvantageEndPoint class.
        /// </summary>
        /// <param name="connectivityService">The connectivity service with which to find an adapter with connectivity.</param>
        /// <param name="appName"></param>
        /// <exception cref="System.ArgumentNullException">throws if <paramref name="appName"/> is null or empty.</exception> 
        public JetAdvantageEndPoint(IDeliveryAttributes attributes, INetworkConnectivityService connectivityService, string appName)
            : base(attributes, connectivityService)
        {
            // The app name is later passed as the single argument to the SDK endpoint's
            // constructor, so it must be non-empty.
            Validator.ThrowIfNullOrEmpty(appName, nameof(appName));

            _appEndPointName = appName;
            // 1024 * 1024 = 1,048,576 bytes.
            SendBufferSize = JETADVANTAGE_SEND_BUFFER_SIZE;

            // An adapter is picked at construction, before any SDK endpoint exists.
            UpdateAdapter();

        }

        /// <summary>
        /// Connect to a on demand client asynchronously.
        /// </summary>
        /// <param name="cancelToken">A source for allowing cancellation of operations through any participating task.</param>
        /// <returns>A task that computes a value that is true if connected; otherwise false.</returns>
        public async override Task<bool> ConnectAsync(ICancelToken cancelToken)
        {
            Validator.ThrowIfNull(cancelToken, nameof(cancelToken));

            if (cancelToken.IsCancellationRequested)
            {
                // A cancelled token reports Cancelled and returns the current _connected value
                // unchanged.
                NotifyEndPointStatus(EndPointState.Cancelled);
            }
            else
            {
                if (!_connected)
                {
                    // The connect is only attempted when not already connected. A repeat call just
                    // returns true and sends no new status.
                    _connected = await ConnectToOnDemandClientAsync(cancelToken);
                    if (_connected)
                    {
                        NotifyEndPointStatus(EndPointState.Success);
                    }
                    else if (!cancelToken.IsCancellationRequested)
                    {
                        NotifyEndPointStatus(EndPointState.Error);
                    }
                }
            }
            return _connected;
        }

        /// <summary>
        /// Disconnect from the end point.
        /// </summary>
        public override void Disconnect()
        {
            if (_connected)
            {
                if (_jaAssemblyEndPoint != null)
                {
                    // The SDK endpoint is disconnected before it is released. It is then nulled so
                    // that later writes and status calls treat this instance as unconnected.
                    _jaAssemblyEndPoint.Disconnect();
                    ReleaseAssemblyEndPoint();
                }
                _connected = false;
            }
            // Disconnected is reported even when no connection existed.
            NotifyEndPointStatus(EndPointState.Disconnected);
        }

        /// <summary>
        /// Write data to the server asynchronously.
        /// </summary>
        /// <param name="buffer">A byte array containing the data to write.</param>
        /// <param name="count">The number of bytes to send.</param>
        /// <param name="cancelToken">A source for allowing cancellation of operations through any participating task.</param>
        /// <returns>A task object.</returns>
        public async override Task WriteAsync(byte[] buffer, int count, ICancelToken cancelToken)
        {
            Validator.ThrowIfNull(cancelToken, nameof(cancelToken));

            // Both checks are needed. _connected alone does not prove the SDK endpoint still
            // exists.
            if (_connected && !(_jaAssemblyEndPoint is null))
            {
                if (cancelToken.IsCancellationRequested)
                {
                    NotifyEndPointStatus(EndPointState.Cancelled);
                }
                else
                {
                    // Sending is reported with the byte count before the data is handed to the
                    // SDK.
                    NotifyEndPointStatus(EndPointState.Sending, count);
                    await _jaAssemblyEndPoint.WriteAsync(buffer, count, cancelToken);
                }
            }
            else
            {
                // Writing without a live connection is reported as Error and does not throw.
                NotifyEndPointStatus(EndPointState.Error);
            }
        }

        /// <summary>
        /// Done writing to the end point. 
        /// </summary>
        public override void WriteDone()
        {
            if (_connected && !(_jaAssemblyEndPoint is null))
            {
                _jaAssemblyEndPoint.WriteDone();
                // The state is set to Complete before observers are told, so handlers read the
                // final state.
                Status.State = EndPointState.Complete;
                NotifyOnComplete();
            }
            else if (Status.State != EndPointState.Cancelled)
            {
                NotifyEndPointStatus(EndPointState.Error);
            }
        }

        /// <summary>
        /// GetEndPointStatusXml will get the status xml of the destination. 
        /// </summary>
        /// <returns>Returns the status in xml or null if it cannot be retrieved.</returns>
        public override string GetEndPointStatusXml()
        {
            // Status is only available through the SDK endpoint. Before connect or after
            // disconnect the result is null.
            if (_jaAssemblyEndPoint is null)
                return null;
            return _jaAssemblyEndPoint.GetEndPointStatusXml();
        }

        /// <summary>
        /// set the endpoint status data
        /// </summary>
        /// <param name="xml">XML to set the endpoint state</param>
        public override bool SetEndPointStatusResponseXml(string xml)
        {
            Validator.ThrowIfNullOrEmpty(xml, nameof(xml));

            // This returns false without calling the SDK when no SDK endpoint exists.
            return !(_jaAssemblyEndPoint is null) && _jaAssemblyEndPoint.SetEndPointStatusResponseXml(xml);
        }

        /// <summary>
        /// Subscribe to events generated from this instance.
        /// </summary>
        /// <param name="observer">The observer to be notified for an event.</param>
        public override void Subscribe(IHPObserver<IEvent> observer)
        {
            Validator.ThrowIfNull(observer, nameof(observer));
            // Before connect, observers are kept by the base class and moved to the SDK endpoint
            // on connect. After connect, they go straight to the SDK endpoint. Either way they
            // come back to the base class when the SDK endpoint is dropped.
            if (_jaAssemblyEndPoint is null)
            {
                base.Subscribe(observer);
            }
            else
            {
                _jaAssemblyEndPoint.Subscribe(observer);
                RegisterUnsubscribeAction(observer);
            }
        }

        private void RegisterUnsubscribeAction(IHPObserver<IEvent> observer)
        {
            base.Unsubscribe(observer);
            lock (_assemblyObservers)
            {
                if (!_assemblyObservers.Contains(observer))
                {
                    _assemblyObservers.Add(observer);
                }
            }
        }

        /// <summary>
        /// Dispose of the SDK endpoint and take back the observers handed on to it, so that
        /// they hear of this instance's states again and move on with the next connect.
        /// </summary>
        private void ReleaseAssemblyEndPoint()
        {
            lock (_assemblyObservers)
            {
                foreach (IHPObserver<IEvent> observer in _assemblyObservers)
                {
                    base.Subscribe(observer);
                }
                _assemblyObservers.Clear();
            }
            _jaAssemblyEndPoint?.Dispose();
            _jaAssemblyEndPoint = null;
        }

        /// <summary>
        /// Unsubscribe to events generated from this instance.
        /// </summary>
        /// <param name="observer">The observer to remove from being notified.</param>
        public override void Unsubscribe(IHPObserver<IEvent> observer)
        {
            Validator.ThrowIfNull(observer, nameof(observer));

            // The observer may be registered in either place, so both are cleared.
            base.Unsubscribe(observer);
            lock (_assemblyObservers)
            {
                _assemblyObservers.Remove(observer);
            }
            if (!(_jaAssemblyEndPoint is null))
            {
                _jaAssemblyEndPoint.Unsubscribe(observer);
            }
        }

        /// <summary>
        /// Creates an instance of the JetAdvantage sdk endpoint via reflection.
        /// </summary>
        /// <param name="endPointName">The name of the app using the endpoint.  This is passed into the JetAdvantage on-demand sdk during construction.</param>
        /// <returns>An instance of the JetAdvantage sdk's HPJetAdvantageEndPoint object.</returns>
        /// <remarks>
        /// This method will load the sdk's assembly and create an instance of HPJetAdvantageEndPoint (which is an IEndPoint<IEvent>).
        /// The method will instantiate HPJetAdvantageEndPoint utilizing a constructor that takes a single string.  This is also the name
        /// of the app using the endpoint and it will be sent to the sdk endpoint.
        /// </remarks>
        protected virtual object CreateAssemblyEndPoint(string endPointName)
        {       
            Assembly asm = LoadJetAdvantageAssembly();

            object[] args = {_appEndPointName};
            // This needs a public instance constructor that takes one string, which is the app
            // name. The type name match is case-sensitive. The result is null when the assembly
            // could not be loaded.
            return asm?.CreateInstance(JETADVANTAGE_CONNECTOR_NAMESPACE_END_POINT, false,
                                      BindingFlags.Instance | BindingFlags.Public, null, args, null, null);
        }

        /// <summary>
        /// Loads the JetAdvantage sdk's assembly.
        /// </summary>
        /// <returns>Returns an instance of the sdk's assembly or null if it could not be loaded.</returns>
        protected virtual Assembly LoadJetAdvantageAssembly()
        {
            Assembly asm = null;
            try
            {
                // Any load failure is swallowed here. A missing or bad DLL only shows up as
                // ConnectAsync returning false.
                asm = Assembly.LoadFrom(JETADVANTAGE_CONNECTOR_DLL);
            }
            catch (Exception)
            {
                // ignore, return null in the case of an exception
            }
            return asm;

        }

        /// <summary>
        /// Update the network adapter.  Try to use the one in charge of the jetadvantage layer.
        /// </summary>
        protected void UpdateAdapter()
        {
            INetworkAdapter validAdapter = null;
            INetworkAdapter idleAdapter = null;
            INetworkAdapter disabledAdapter = null;
            // The property is cleared first so that a stale adapter from an earlier call is never
            // kept. It stays null if the service returns no adapters.
            NetworkAdapter = null;

            foreach (INetworkAdapter adapter in _connectivityService.GetAdapters())
            {
                // The first Connected adapter wins right away and the loop stops.
                if (adapter.State == NetworkConnectionState.Connected)
                {
                    NetworkAdapter = adapter;
                    break;
                }
                switch (adapter.State)
                {
                    case NetworkConnectionState.Connected:
                        validAdapter = validAdapter ?? adapter;
                        break;

                    case NetworkConnectionState.Idle:
                        idleAdapter = idleAdapter ?? adapter;
                        break;

                    case NetworkConnectionState.Disabled:
                        disabledAdapter = disabledAdapter ?? adapter;
                        break;
                }
            }

            if (NetworkAdapter is null)
            {
                // Without a connected adapter, the fallback order is the first idle adapter, then
                // the first disabled one. If none exists, the result is null.
                NetworkAdapter = validAdapter ?? idleAdapter ?? disabledAdapter;
            }

            // Before a connect, _jaAssemblyEndPoint is null, so only the local NetworkAdapter is
            // set.
            if (_jaAssemblyEndPoint is IAssemblyEndPoint asmEndpoint)
            {
                asmEndpoint.SetNetworkAdapter(NetworkAdapter);
            }
        }

        /// <summary>
        /// Connect to the on-demand client asynchrounously.
        /// </summary>
        /// <param name="cancelToken">A source for allowing cancellation of operations through any participating task.</param>
        protected async virtual Task<bool> ConnectToOnDemandClientAsync(ICancelToken cancelToken)
        {
            bool success = false;

            object asm = CreateAssemblyEndPoint(_appEndPointName);
            // A null instance means the DLL or its type could not be loaded. A cancel that arrives
            // before creation skips the connect entirely.
            if (!(asm is null) && !cancelToken.IsCancellationRequested)
            {
                try
                {
                    // let's attempt to connect, setting out end point to the proper type and assigning in our observers.
                    if (!cancelToken.IsCancellationRequested)
                    {
                        _jaAssemblyEndPoint = asm as IEndPoint<IEvent>;
                        IAssemblyEndPoint proxy = asm as IAssemblyEndPoint;

                        // Both interfaces must be implemented and initialization must succeed.
                        // Otherwise no observers are moved and success stays false.
                        if (!(_jaAssemblyEndPoint is null) && !(proxy is null) && proxy.InitializeEndPoint(_deliveryAttributes, _connectivityService))
                        {
                            // The cast throws if DestinationAddress is not a string. The catch
                            // below turns that into a failed connect.
                            Address = (string)_deliveryAttributes.Properties.GetValue("DestinationAddress");

                            foreach (IHPObserver<IEvent> observer in GetObservers())
                            {
                                _jaAssemblyEndPoint.Subscribe(observer);
                                // Observers are handed to the SDK endpoint and then removed from
                                // this instance, so each one receives events from only one source
                                // and is not notified twice.
                                RegisterUnsubscribeAction(observer);
                            }

                            // This runs again after _jaAssemblyEndPoint is assigned, so the chosen
                            // adapter is now also passed to the SDK endpoint through
                            // IAssemblyEndPoint. The call in the constructor could only set the
                            // local property.
                            UpdateAdapter();
                            success = await _jaAssemblyEndPoint.ConnectAsync(cancelToken);
                        }
                    }
                }
                catch (Exception)
                {
                    // intentionally empty; fall into returning
                }
            }

            if (!success)
            {
                // A failed connect (a failed initialization or an exception too) drops the SDK
                // endpoint and takes its observers back. Later writes then report Error, and
                // Subscribe falls back to the base observer list.
                ReleaseAssemblyEndPoint();
            }

            return success;
        }

        /// <summary>
        /// Dispose of resources resources.
        /// </summary>
        protected override void DisposeManagedResources()
        {
            base.DisposeManagedResources();

            // The base is disposed first. The SDK endpoint is disposed and nulled so that no later
            // call reaches it.
            if (_jaAssemblyEndPoint != null)
            {
                _jaAssemblyEndPoint.Dispose();
                _jaAssemblyEndPoint = null;
            }
        }
    }
}
