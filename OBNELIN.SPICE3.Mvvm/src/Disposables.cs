/*
 * Collects IDisposable objects and disposes them newest first when the container itself is
 * disposed, and also exposes that moment as a cancellation token and as an awaitable task. Push
 * records each object with an increasing sequence number. Dispose completes the task, cancels the
 * token source, then drains the records in descending order. Objects pushed after disposal are
 * disposed at once instead of being stored.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

#nullable enable

namespace OBNELIN.SPICE3.Mvvm
{
    /// <summary>
    /// A disposable object that disposes the pushed disposables in a LIFO manner when disposed
    /// </summary>
    public class Disposables : IDisposable
    {
        public bool IsDisposed => _IsDisposed != 0;

        /// <summary>
        /// The token source is disposed during Dispose, so reading Token afterwards lands in the
        /// catch and returns an already-cancelled token.
        /// </summary>
        public CancellationToken Token
        {
            get
            {
                try { return DisposedCts.Token; }
                catch (ObjectDisposedException) { return new CancellationToken(true); }
            }
        }
        public Task<bool> Task => DisposedTcs.Task;

        /// <summary>
        /// Lets callers await the container itself; the await resumes with true once Dispose runs,
        /// without returning to the captured context.
        /// </summary>
        public ConfiguredTaskAwaitable<bool>.ConfiguredTaskAwaiter GetAwaiter() => Task.ConfigureAwait(false).GetAwaiter();

        #region IDispoable.Implementation

        private readonly ConcurrentDictionary<IDisposable, long> DisposableObjects = new();
        private readonly CancellationTokenSource DisposedCts = new();
        private readonly TaskCompletionSource<bool> DisposedTcs = new();
        private long pushOrder = 0;
        private int _IsDisposed = 0;

        /// <summary>
        /// Tie a IDisposable object to this Disposables object lifetime
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="disposable"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"></exception>
        public T Push<T>(T disposable) where T : IDisposable
        {
            if (disposable is null) throw new ArgumentNullException(nameof(disposable));
            // After disposal the object is disposed here and still returned. Pushing the same
            // object twice keeps one entry with the newer number: pushes A(1), B(2), A(3) dispose
            // A before B.
            if (IsDisposed) disposable.Dispose();
            else DisposableObjects[disposable] = Interlocked.Increment(ref pushOrder);
            return disposable;
        }

        public IDisposable Push(Action actionAtDisposal) => Push(new DisposableAction(actionAtDisposal));

        public bool TryDispose(IDisposable disposable)
        {
            // Removing before disposing means an object is disposed at most once through this
            // method; objects not held here return false and are left alone.
            if (!DisposableObjects.TryRemove(disposable, out _))
                return false;

            disposable.Dispose();
            return true;
        }
        protected virtual void Dispose(bool disposing)
        {
            if (Interlocked.Exchange(ref _IsDisposed, -1) == 0)
            {
                if (disposing)
                {
                    DisposedTcs.TrySetResult(disposing);
                    DisposedCts.Cancel();
                    DisposedCts.Dispose();

                    // Each pass takes a newest-first snapshot; the outer loop repeats until the
                    // map is empty, so entries that arrive during a pass are handled by a later
                    // one.
                    while (!DisposableObjects.IsEmpty)
                        foreach (var disposable in DisposableObjects.OrderByDescending(kvp => kvp.Value).Select(kvp => kvp.Key).ToList())
                            if (disposable != null)
                                TryDispose(disposable);
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion

        #region class-DisposableAction
        private class DisposableAction : IDisposable
        {
            private Action AtDisposal { get; set; }

            public DisposableAction(Action atDisposal)
            {
                AtDisposal = atDisposal ?? throw new ArgumentNullException(nameof(atDisposal));
            }

            public void Dispose()
            {
                this.AtDisposal.Invoke();
            }
        }
        #endregion
    }
}
