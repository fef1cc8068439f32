/*
 * Holds a single value that reports changes in three ways: PropertyChanged for Current, posted
 * through the Dispatcher; an awaitable Next task completed with the old and new pair; and
 * callbacks registered with Subscribe. TrySet updates the field through Set, which posts the
 * notification. Then, on a thread-pool task, it swaps in a fresh Next, completes the old one and
 * calls each subscriber. Dispose faults the pending Next so awaiting callers are released.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

#nullable enable

namespace OBNELIN.SPICE3.Mvvm
{
    /// <summary>
    /// Property mutable class. Supports INotifyPropertyChanged, Dispatcher, Async.
    /// Most cases, it supports ViewModelBase
    /// </summary>
    public class ObservableAsyncValue<T> : INotifyPropertyChanged, IEnumerable<Task<(T old, T @new)>>, IDisposable
    {
        #region member
        /// <summary>
        /// Handle returned by Subscribe; disposing it removes this callback from its parent.
        /// </summary>
        public sealed class Callback : IDisposable
        {
            private ObservableAsyncValue<T> Parent { get; }
            private Action<T, T> Action { get; }

            public Callback(ObservableAsyncValue<T> parent, Action<T, T> callbackOldNew)
            {
                Parent = parent;
                Action = callbackOldNew;
            }

            public void Invoke(T oldValue, T newValue)
            {
                Action(oldValue, newValue);
            }

            public void Dispose()
            {
                Parent.Unsubscribe(this);
            }
        }

        protected T _Current = default!;
        /// <summary>
        /// Each read returns the task for the next change only; once that change happens the field
        /// is replaced, so read Next again to see later changes.
        /// </summary>
        public Task<(T old, T @new)> Next => nextTcs.Task;
        public virtual T Current
        {
            get => _Current;
            set => TrySet(value);
        }

        /// <summary>
        /// Defaults to the running application's dispatcher, or else to the dispatcher of the
        /// thread creating the object; property notifications are posted there.
        /// </summary>
        public Dispatcher Dispatcher { get; set; } = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;

        /// <summary>
        /// Used as a concurrent set; the values are unused.
        /// </summary>
        private readonly ConcurrentDictionary<Callback, object?> Subscribers = new();
        private TaskCompletionSource<(T, T)> nextTcs = new();

        private int _IsDisposed = 0;
        public bool IsDisposed => _IsDisposed != 0;
        #endregion

        #region init
        public ObservableAsyncValue()
        {
        }

        public ObservableAsyncValue(T initial) : this()
        {
            this._Current = initial;
        }
        #endregion

        #region method

        public virtual bool TrySet(T value)
        {
            var old = _Current;
            if (this.Set(ref this._Current, value, nameof(Current)))
            {
                // old is captured before Set overwrites the field. Subscribers run on the thread
                // pool, not the Dispatcher, and only after the pending Next has been completed.
                Task.Run(() =>
                {
                    Interlocked.Exchange(ref nextTcs, new()).TrySetResult((old, value));

                    // Keys returns a snapshot, so callbacks added or removed during this loop do
                    // not disturb it.
                    foreach (var callback in Subscribers.Keys)
                        callback.Invoke(old, value);
                });
                return true;
            }
            return false;
        }

        public IDisposable Subscribe(Action<T, T> callbackOldNew)
        {
            var callback = new Callback(this, callbackOldNew);
            this.Subscribers[callback] = null;
            return callback;
        }

        /// <summary>
        /// Adapts a new-value-only callback by ignoring the old value.
        /// </summary>
        public IDisposable Subscribe(Action<T> callback)
            => this.Subscribe((T _, T newValue) => callback(newValue));

        private void Unsubscribe(Callback callback)
            => this.Subscribers.TryRemove(callback, out _);

        public override string? ToString()
            => this.Current?.ToString();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>
        /// Yields Next on every MoveNext until disposed, so a foreach that awaits each element
        /// walks through successive changes; changes that happen between awaits are skipped.
        /// </summary>
        public IEnumerator<Task<(T old, T @new)>> GetEnumerator()
        {
            while (!this.IsDisposed)
                yield return this.Next;
        }

        public ConfiguredTaskAwaitable<(T old, T @new)>.ConfiguredTaskAwaiter GetAwaiter() => this.Next.ConfigureAwait(false).GetAwaiter();

        #region IDisposable

        protected virtual void Dispose(bool disposing)
        {
            if (Interlocked.Exchange(ref _IsDisposed, -1) == 0)
            {
                if (disposing)
                {
                    // Faults only the Next that is pending now; a later TrySet still swaps in and
                    // completes a new one.
                    this.nextTcs.TrySetException(new ObjectDisposedException("Object is being disposed."));
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
        #endregion

        #region INotifyPropertyChanged
        /// <summary>
        /// Event raised when property changed
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = null!;

        /// <summary>
        /// Raised property changed
        /// </summary>
        /// <param name="propertyName"></param>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null!)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected virtual Task OnPropertyChangedAsync([CallerMemberName] string propertyName = null!)
        {
            var handler = PropertyChanged;
            if (handler is not null)
            {
                // Posts the event to the Dispatcher and returns a task for that operation; Set
                // does not await it, so handlers run later on the dispatcher thread.
                return InvokeAsync(() => handler.Invoke(this, new PropertyChangedEventArgs(propertyName))).Task;
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// For Unsubscribe PropertyChanged
        /// </summary>
        public void UnsubscribePropertyChanged()
        {
            // Removes every handler currently attached by walking a copy of the invocation list.
            if (PropertyChanged?.GetInvocationList() is { } list)
                foreach (var handler in list)
                    PropertyChanged -= (PropertyChangedEventHandler)handler;
        }

        /// <summary>
        /// Check that is not the same value with the original value. If it is false, update the original value and raise OnPropertyChanged
        /// </summary>
        /// <typeparam name="T0"></typeparam>
        /// <param name="field"></param>
        /// <param name="value"></param>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        protected bool Set<T0>(ref T0 field, T0 value, [CallerMemberName] string propertyName = null!)
        {
            // Null-safe equality via Equals: two nulls count as equal, and null versus a non-null
            // value counts as a change.
            if (field is null ? value is null : field.Equals(value))
                return false;

            field = value;
            OnPropertyChangedAsync(propertyName);
            return true;
        }
        #endregion

        #region invoke

        /// <summary>
        /// Invoke sync with current Dispatcher
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        public DispatcherOperation InvokeAsync(Action action)
            => this.Dispatcher.InvokeAsync(action);

        /// <summary>
        /// Invoke sync with current Dispatcher
        /// </summary>
        /// <param name="func"></param>
        /// <returns></returns>
        public DispatcherOperation<T0> InvokeAsync<T0>(Func<T0> func)
            => this.Dispatcher.InvokeAsync(func);
        #endregion
    }
}
