using System;

namespace IXVEVO.Models.Core
{
    /// <summary>
    /// Argument and state checks used at the top of public methods.
    /// </summary>
    public static class Validator
    {
        /// <summary>
        /// Throws ArgumentNullException when the value is null.
        /// </summary>
        public static void ThrowIfNull(object value, string name)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
        }

        /// <summary>
        /// Throws ArgumentNullException for null and ArgumentException for an empty string.
        /// </summary>
        public static void ThrowIfNullOrEmpty(string value, string name)
        {
            ThrowIfNull(value, name);
            if (value.Length == 0)
            {
                throw new ArgumentException("The value must not be empty.", name);
            }
        }

        /// <summary>
        /// Throws a new TException when the condition holds.
        /// </summary>
        public static void ThrowIfCondition<TException>(bool condition) where TException : Exception, new()
        {
            if (condition)
            {
                throw new TException();
            }
        }

        /// <summary>
        /// Marks a parameter as deliberately unused.
        /// </summary>
        public static void UnreferencedParameter(object value)
        {
        }
    }
}
