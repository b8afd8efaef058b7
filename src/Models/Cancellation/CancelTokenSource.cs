using System.Threading;
using IXVEVO.Models.Cancellation.Interfaces;
using IXVEVO.Models.Core;

namespace IXVEVO.Models.Cancellation.Interfaces
{
    /// <summary>
    /// Tells running work that it should stop.
    /// </summary>
    public interface ICancelToken
    {
        /// <summary>
        /// Gets whether cancellation was requested.
        /// </summary>
        bool IsCancellationRequested { get; }

        /// <summary>
        /// Gets a handle that is signaled when cancellation is requested.
        /// </summary>
        WaitHandle WaitHandle { get; }
    }
}

namespace IXVEVO.Models.Cancellation
{
    /// <summary>
    /// Hands out a cancel token and cancels it.
    /// </summary>
    public class CancelTokenSource : DisposableBase
    {
        private readonly CancellationTokenSource _source = new CancellationTokenSource();

        /// <summary>
        /// Initializes a new instance of the CancelTokenSource class.
        /// </summary>
        public CancelTokenSource()
        {
            Token = new CancelToken(_source.Token);
        }

        /// <summary>
        /// Gets the token that this source cancels.
        /// </summary>
        public ICancelToken Token { get; }

        /// <summary>
        /// Gets whether cancellation was requested.
        /// </summary>
        public bool IsCancellationRequested
        {
            get { return _source.IsCancellationRequested; }
        }

        /// <summary>
        /// Requests cancellation.
        /// </summary>
        public void Cancel()
        {
            _source.Cancel();
        }

        /// <inheritdoc/>
        protected override void DisposeManagedResources()
        {
            _source.Dispose();
        }

        private class CancelToken : ICancelToken
        {
            private readonly CancellationToken _token;

            public CancelToken(CancellationToken token)
            {
                _token = token;
            }

            public bool IsCancellationRequested
            {
                get { return _token.IsCancellationRequested; }
            }

            public WaitHandle WaitHandle
            {
                get { return _token.WaitHandle; }
            }
        }
    }
}
