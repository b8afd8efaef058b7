using System;
using System.Collections.Generic;
using IXVEVO.Desktop.Models.Core;
using IXVEVO.Desktop.Models.DeliveryAndStatus.Delivery;
using IXVEVO.Desktop.Utility;
using IXVEVO.Models.Core;
using IXVEVO.Models.DeliveryAndStatus;
using IXVEVO.Models.DeliveryAndStatus.Delivery.Interfaces;
using IXVEVO.Models.DeliveryAndStatus.Interfaces;
using IXVEVO.Models.Events.Interfaces;
using IXVEVO.Models.Factory;
using IXVEVO.Models.Factory.Interfaces;
using IXVEVO.Models.Streams;
using IXVEVO.Models.Streams.Interfaces;

namespace IXVEVO.Desktop.Models.DeliveryAndStatus
{
    /// <summary>
    /// singleton for accessing the factory manager
    /// </summary>
    public class DesktopFactorySingleton : FactorySingleton
    {
        /// <summary>
        /// a flag for whether or not the factories are registered
        /// </summary>
        protected bool _registered;

        /// <summary>
        /// the singleton for the desktop factory singleton
        /// </summary>
        protected static DesktopFactorySingleton _singleton;

        protected static bool Registered
        {
            // Reading or writing Registered creates the singleton on first use through Instance.
            get { return Instance._registered; }
            set { Instance._registered = value; }
        }

        protected static Dictionary<Type, IFactory> Factories
        {
            get { return Instance._factories; }
        }

        /// <summary>
        /// return a reference to the singleton instance
        /// </summary>
        protected static DesktopFactorySingleton Instance
        {
            get
            {
                // This lazy creation has no lock, so two threads calling it at once could each
                // build an instance.
                if (_singleton == null)
                {
                    _singleton = new DesktopFactorySingleton();
                }
                return _singleton;
            }
        }

        /// <summary>
        /// constructor
        /// </summary>
        protected DesktopFactorySingleton() : base()
        {
            // The base instance field is pointed at this object so code using FactorySingleton
            // resolves to the desktop factories.
            FactorySingleton._instance = this;
        }

        /// <summary>
        /// register factories
        /// </summary>
        public static void RegisterFactories()
        {
            // Instance is read first so the singleton exists before _singleton is used directly in
            // the registrations.
            if (!Instance._registered)
            {
                _singleton.RegisterFactory(typeof(IJobConfiguration), new DesktopJobConfigFactory());
                _singleton.RegisterFactory(typeof(IContentJobFilter<IEvent>),
                    new DesktopContentJobFilterFactory());
                _singleton.RegisterFactory(typeof(IContentJob<IEvent>), new ContentJobFactory());
                _singleton.RegisterFactory(typeof(System.IO.Stream), new DesktopStreamFactory());
                _singleton.RegisterFactory(typeof(IContentSource), new ContentSourceFactory());
                _singleton.RegisterFactory(typeof(ISynchronizedDataStream), new DataStreamFactory());
                _singleton.RegisterFactory(typeof(IContentJobDelivery<IEvent>), new DesktopContentJobDeliveryFactory());
                _singleton.RegisterFactory(typeof(IContentDeliveryService), new DesktopContentDeliveryServiceFactory());
                // The flag is set only after every factory is registered, so a throw part way
                // leaves it false.
                _singleton._registered = true;
            }
        }

        /// <summary>
        /// register a factory
        /// </summary>
        /// <param name="type">The <see cref="Type"/> the factory associated with.</param>
        /// <param name="factory">the <see cref="IFactory"/>to be associated with this type.</param>
        public static void Register(Type type, IFactory factory)
        {
            Instance.RegisterFactory(type, factory);
        }

        /// <summary>
        /// shut down the factory to clean up. Only call when absolutely sure that no other component is using any object from any factory in the singleton.
        /// </summary>
        public static void Shutdown()
        {
            if (_singleton != null)
            {
                foreach (var factory in _singleton._factories.Values)
                {
                    factory.TryDisposeObject();
                }
                // Both references are cleared so the next access to Instance builds a fresh
                // singleton whose factories must be registered again.
                _instance = null;
                _singleton = null;
            }
        }
    }
}
