/*
 * Separates obtaining a task from starting it. Start completes as soon as InvokeAsync hands over
 * the work and End completes when that work does, so a caller can await a run before it begins.
 * Cancel is one-shot and cancels the token given to the work; if it comes first, InvokeAsync
 * returns a cancelled task without calling the delegate. The generic subclass hides End and
 * InvokeAsync to carry a result of type T.
 */
#nullable enable

using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace OBNELIN.SPICE3.Mvvm
{
    /// <summary>
    /// Future Task. Get a future task and build the future
    /// </summary>
    public class FutureTask : IDisposable
    {
        protected readonly TaskCompletionSource<Task> Tcs = new();
        protected readonly CancellationTokenSource Cts = new();

        public virtual Task Start => Tcs.Task;

        public virtual Task End => Tcs.Task.Unwrap();

        public virtual Task InvokeAsync(Func<CancellationToken, Task> asyncTask)
        {
            var end = this.Cts.IsCancellationRequested
                    ? Task.FromCanceled(this.Cts.Token)
                    : asyncTask(this.Cts.Token);
            // Only the first call publishes its task; a later call still runs its delegate and
            // returns that task, but Start and End stay bound to the first.
            this.Tcs.TrySetResult(end);
            return end;
        }

        #region IDisposable
        protected int _IsCancelled = 0;
        protected int _IsDisposed = 0;

        public bool IsCancellationRequested => _IsCancelled != 0;
        public bool IsDisposed => this._IsDisposed != 0;

        public void Cancel()
        {
            if (Interlocked.Exchange(ref _IsCancelled, -1) == 0)
                Cts.Cancel();
        }

        protected virtual void Dispose(bool disposing)
        {
            if (Interlocked.Exchange(ref _IsDisposed, -1) == 0)
            {
                if (disposing)
                {
                    Cts.Dispose();
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }

    // generic version
    /// <summary>
    /// Future Task. Get a future task and build the future
    /// </summary>
    public class FutureTask<T> : FutureTask
    {
        /// <summary>
        /// Waits for Start, reads the published task as Task&lt;T&gt; and awaits it, so End yields
        /// the run's result.
        /// </summary>
        public new Task<T> End => this.Tcs.Task.ContinueWith(async t => await (await t.ConfigureAwait(false) as Task<T>).ConfigureAwait(false)).Unwrap();
        public new Task<T> InvokeAsync(Func<CancellationToken, Task<T>> asyncTask)
        {
            var end = this.Cts.IsCancellationRequested
                    ? Task.FromCanceled<T>(this.Cts.Token)
                    : asyncTask(this.Cts.Token);
            this.Tcs.TrySetResult(end);
            return end;
        }
    }
}
