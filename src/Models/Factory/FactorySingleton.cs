using System;
using System.Collections.Generic;
using IXVEVO.Models.Core;
using IXVEVO.Models.Factory.Interfaces;

namespace IXVEVO.Models.Factory.Interfaces
{
    /// <summary>
    /// A factory registered with the factory singleton under the type it builds.
    /// </summary>
    public interface IFactory
    {
    }
}

namespace IXVEVO.Models.Factory
{
    /// <summary>
    /// Holds the factories of the application, keyed by the type they build.
    /// </summary>
    public class FactorySingleton
    {
        /// <summary>
        /// The instance whose factories are looked up.
        /// </summary>
        protected static FactorySingleton _instance;

        /// <summary>
        /// The registered factories.
        /// </summary>
        protected Dictionary<Type, IFactory> _factories = new Dictionary<Type, IFactory>();

        /// <summary>
        /// Initializes a new instance of the FactorySingleton class.
        /// </summary>
        protected FactorySingleton()
        {
        }

        /// <summary>
        /// Gets the factory registered for the type, or null.
        /// </summary>
        public static IFactory GetFactory(Type type)
        {
            IFactory factory = null;
            FactorySingleton instance = _instance;
            if (instance != null && type != null)
            {
                lock (instance._factories)
                {
                    instance._factories.TryGetValue(type, out factory);
                }
            }
            return factory;
        }

        /// <summary>
        /// Registers the factory for the type, replacing an earlier one.
        /// </summary>
        protected void RegisterFactory(Type type, IFactory factory)
        {
            Validator.ThrowIfNull(type, "type");
            Validator.ThrowIfNull(factory, "factory");
            lock (_factories)
            {
                _factories[type] = factory;
            }
        }
    }
}
