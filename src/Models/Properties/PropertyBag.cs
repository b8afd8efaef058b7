using System.Collections.Generic;
using IXVEVO.Models.Properties.Interfaces;

namespace IXVEVO.Models.Properties.Interfaces
{
    /// <summary>
    /// Named values.
    /// </summary>
    public interface IPropertyBag
    {
        /// <summary>
        /// Gets the value of the key, or null.
        /// </summary>
        object GetValue(string key);
    }
}

namespace IXVEVO.Models.Properties
{
    /// <summary>
    /// Named values, such as a filter's or a delivery's settings.
    /// </summary>
    public class PropertyBag : IPropertyBag
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        /// <summary>
        /// Gets the value of the key, or null.
        /// </summary>
        public object this[string key]
        {
            get { return GetValue(key); }
        }

        /// <summary>
        /// Sets the value of the key.
        /// </summary>
        public void Add(string key, object value)
        {
            lock (_values)
            {
                _values[key] = value;
            }
        }

        /// <inheritdoc/>
        public object GetValue(string key)
        {
            object value;
            lock (_values)
            {
                _values.TryGetValue(key, out value);
            }
            return value;
        }
    }
}
