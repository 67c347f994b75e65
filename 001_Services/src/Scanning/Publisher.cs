/*
 * The observer list behind the scan engines' status streams: subscribers get every value published
 * after they subscribe, and a completion when the engine is disposed.
 */
using System;
using System.Collections.Generic;

namespace Services.Scanning
{
    internal class Publisher<T>
    {
        private readonly List<IObserver<T>> _observers = new List<IObserver<T>>();

        public IDisposable Subscribe(IObserver<T> observer)
        {
            lock (_observers) _observers.Add(observer);
            return new Unsubscriber(() => { lock (_observers) _observers.Remove(observer); });
        }

        public void Publish(T value)
        {
            IObserver<T>[] observers;
            lock (_observers) observers = _observers.ToArray();
            foreach (var o in observers) o.OnNext(value);
        }

        public void Complete()
        {
            IObserver<T>[] observers;
            lock (_observers) { observers = _observers.ToArray(); _observers.Clear(); }
            foreach (var o in observers) o.OnCompleted();
        }
    }

    /// <summary>Runs its remove action once, on the first Dispose.</summary>
    internal class Unsubscriber : IDisposable
    {
        private Action _remove;
        public Unsubscriber(Action remove) { _remove = remove; }
        public void Dispose() { _remove?.Invoke(); _remove = null; }
    }
}
