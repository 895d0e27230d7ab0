using System;
using System.Reactive.Subjects;

namespace Thermo.Xcalibur.Service.Utilities
{
    /// <summary>
    /// An event source that its subscribers observe.
    /// </summary>
    /// <typeparam name="T">The type of the events.</typeparam>
    public interface ISubjectWrapper<T> : IObservable<T>
    {
        /// <summary>
        /// Raises an event to the subscribers.
        /// </summary>
        void RaiseEvent(T eventArgs);
    }

    /// <summary>
    /// An event source over a subject.
    /// </summary>
    /// <typeparam name="T">The type of the events.</typeparam>
    public class SubjectWrapper<T> : ISubjectWrapper<T>
    {
        private readonly Subject<T> _subject = new Subject<T>();

        /// <inheritdoc />
        public void RaiseEvent(T eventArgs) => _subject.OnNext(eventArgs);

        /// <inheritdoc />
        public IDisposable Subscribe(IObserver<T> observer) => _subject.Subscribe(observer);
    }
}
