using System;

namespace IXVEVO.Models.Core
{
    /// <summary>
    /// Base for objects that release managed and unmanaged resources once, on the first Dispose.
    /// </summary>
    public abstract class DisposableBase : IDisposable
    {
        /// <summary>
        /// Gets whether Dispose has run.
        /// </summary>
        protected bool IsDisposed { get; private set; }

        /// <summary>
        /// Releases the resources; later calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (!IsDisposed)
            {
                IsDisposed = true;
                DisposeManagedResources();
                DisposeUnmanagedResources();
            }
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases managed resources held by this object.
        /// </summary>
        protected virtual void DisposeManagedResources()
        {
        }

        /// <summary>
        /// Releases unmanaged resources held by this object.
        /// </summary>
        protected virtual void DisposeUnmanagedResources()
        {
        }
    }
}
