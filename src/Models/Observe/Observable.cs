using System;
using System.Collections.Generic;
using IXVEVO.Models.Core;
using IXVEVO.Models.Events.Interfaces;
using IXVEVO.Models.Observe.Interfaces;

namespace IXVEVO.Models.Observe.Interfaces
{
    /// <summary>
    /// Something that tells its observers of events.
    /// </summary>
    public interface IHPObservable<T>
    {
        /// <summary>
        /// Adds an observer.
        /// </summary>
        void Subscribe(IHPObserver<T> observer);

        /// <summary>
        /// Removes an observer.
        /// </summary>
        void Unsubscribe(IHPObserver<T> observer);
    }

    /// <summary>
    /// Receives the events of the observables it subscribed to.
    /// </summary>
    public interface IHPObserver<T>
    {
        /// <summary>
        /// The observable has finished.
        /// </summary>
        void OnCompleted(IHPObservable<T> observable);

        /// <summary>
        /// The observable met an error.
        /// </summary>
        void OnError(Exception error, IHPObservable<T> observable);

        /// <summary>
        /// The observable raised an event.
        /// </summary>
        void OnNext(T value, IHPObservable<T> observable);
    }
}

namespace IXVEVO.Models.Observe
{
    /// <summary>
    /// Keeps a list of observers and tells them of events, errors and completion.
    /// </summary>
    public abstract class Observable : DisposableBase, IHPObservable<IEvent>
    {
        private readonly List<IHPObserver<IEvent>> _observers = new List<IHPObserver<IEvent>>();

        /// <inheritdoc/>
        public virtual void Subscribe(IHPObserver<IEvent> observer)
        {
            Validator.ThrowIfNull(observer, "observer");
            lock (_observers)
            {
                if (!_observers.Contains(observer))
                {
                    _observers.Add(observer);
                }
            }
        }

        /// <inheritdoc/>
        public virtual void Unsubscribe(IHPObserver<IEvent> observer)
        {
            lock (_observers)
            {
                _observers.Remove(observer);
            }
        }

        /// <summary>
        /// Gets a copy of the current observers.
        /// </summary>
        protected IEnumerable<IHPObserver<IEvent>> GetObservers()
        {
            lock (_observers)
            {
                return _observers.ToArray();
            }
        }

        /// <summary>
        /// Tells every observer of an event.
        /// </summary>
        protected void NotifyOnNext(IEvent evt)
        {
            foreach (var observer in GetObservers())
            {
                observer.OnNext(evt, this);
            }
        }

        /// <summary>
        /// Tells every observer of an error.
        /// </summary>
        protected void NotifyOnError(Exception error)
        {
            foreach (var observer in GetObservers())
            {
                observer.OnError(error, this);
            }
        }

        /// <summary>
        /// Tells every observer that this observable has finished.
        /// </summary>
        protected void NotifyOnComplete()
        {
            foreach (var observer in GetObservers())
            {
                observer.OnCompleted(this);
            }
        }
    }
}
