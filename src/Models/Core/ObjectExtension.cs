using System;

namespace IXVEVO.Models.Core
{
    /// <summary>
    /// Disposal helpers.
    /// </summary>
    public static class ObjectExtension
    {
        /// <summary>
        /// Disposes the object, if any, and clears the reference.
        /// </summary>
        public static void DisposeObject<T>(ref T obj) where T : class, IDisposable
        {
            T value = obj;
            obj = null;
            if (value != null)
            {
                value.Dispose();
            }
        }

        /// <summary>
        /// Disposes the object when it is disposable.
        /// </summary>
        /// <returns>true if the object was disposed</returns>
        public static bool TryDisposeObject(this object obj)
        {
            var disposable = obj as IDisposable;
            if (disposable != null)
            {
                disposable.Dispose();
            }
            return disposable != null;
        }
    }
}
