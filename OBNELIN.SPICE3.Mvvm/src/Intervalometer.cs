/*
 * Runs an async delegate on a schedule of time offsets measured from the start of each run, either
 * evenly spaced by Interval or taken from Ticks. Restart replaces the active Run, which loops on
 * its own. Each time round, it waits until its stopwatch reaches the next offset, resolves a
 * still-running previous invocation according to OverlapStrategy, rotates its Current and Next
 * FutureTask slots, and starts the delegate. Stopping cancels the pending delay and ends the loop;
 * a Run also disposes itself when its ticks run out.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

#nullable enable

namespace OBNELIN.SPICE3.Mvvm
{
    public class Intervalometer : IDisposable
    {
        #region member
        private Run? _Run;
        private Func<CancellationToken, Task> _AsyncFunc = null!;
        public enum Strategy
        {
            None = 0,
            Skip = 1,
            Cancel = 2,
            CancelAndAwait = 3, // awaiting cancelation and current task is completed
            Await = 4,
        }

        public Run? Running => _Run;

        public Func<CancellationToken, Task> AsyncFunc
        {
            get => this._AsyncFunc;
            set => this._AsyncFunc = value ?? throw new ArgumentNullException(nameof(AsyncFunc));
        }
        /// <summary>
        /// Offsets from the run start, not gaps between calls; read only when Interval is null, so
        /// it must be set in that case.
        /// </summary>
        public IEnumerable<TimeSpan> Ticks { get; set; }

        /// <summary>
        /// When non-null it takes precedence over Ticks. It is re-read at every step, so changing
        /// it mid-run changes later spacing, and setting it to null ends the run.
        /// </summary>
        public TimeSpan? Interval { get; set; } = null;

        /// <summary>
        /// When this property is set, waits shorter than the thread switching interval block the thread and are re-checked with a stopwatch.
        /// else, use Task.Delay that is not accurate as thread  interrupution time (expected error: Windows 15.625ms like 256Hz/Linux 1-60Hz).
        /// </summary>
        public bool IsHighAccuracy { get; set; }
        public Strategy OverlapStrategy { get; set; }

        public bool IsRunning => Running?.IsRunning ?? false;

        public TimeSpan Elapsed => Running?.Elapsed ?? TimeSpan.Zero;

        private bool IsDisposed = false;

        #endregion

        #region init
        public Intervalometer()
        { }

        public Intervalometer(Func<CancellationToken, Task> asyncFunc)
        {
            this.AsyncFunc = asyncFunc;
        }

        private IEnumerable<TimeSpan> TicksFromInterval()
        {
            TimeSpan next = TimeSpan.Zero;
            while (true)
            {
                if (Interval is not { } t)
                    yield break;

                // Offsets accumulate: an Interval of 100 ms yields 100, 200, 300 ms and so on.
                next += t;
                yield return next;
            }
        }
        #endregion

        #region method
        public Run Restart(bool immediately = false)
        {
            var next = new Run(this, immediately);
            // The new run is already looping when it is published; the run it replaced is then
            // disposed, which ends that run's loop.
            var overwritten = Interlocked.Exchange(ref _Run, next);
            overwritten?.Dispose();
            return next;
        }

        public void Stop()
            => _Run?.Dispose();

        /// <summary>
        /// Run instance
        /// </summary>
        public sealed class Run : IDisposable
        {
            public bool IsTickingByInteval { get; }
            public Task End { get; }

            private readonly Intervalometer Parent;
            private readonly Stopwatch Stopwatch = new();
            private readonly IEnumerator<TimeSpan> Ticks;

            public Func<CancellationToken, Task> AsyncFunc => this.Parent.AsyncFunc;
            public bool IsHighAccuracy => Parent.IsHighAccuracy;
            public Strategy Strategy => Parent.OverlapStrategy;
            public TimeSpan Elapsed => Stopwatch.Elapsed;

            /// <summary>
            /// Current running FutureTask
            /// </summary>
            public FutureTask? Current => this._Current;
            /// <summary>
            /// Next running FutureTask
            /// </summary>
            public FutureTask? Next => this._Next;

            /// <summary>
            /// Returns true if this Running is not stopped/disposed
            /// </summary>
            public bool IsRunning => _IsDisposed == 0;

            private readonly CancellationTokenSource DelayCts = new();

            /// <summary>
            /// This is 156,250 ticks, i.e. 15.625 ms.
            /// </summary>
            private static readonly TimeSpan WindowsThreadSwitchingInterval = TimeSpan.FromTicks(TimeSpan.TicksPerSecond / 64);

            public Run(Intervalometer parent, bool immediately)
            {
                Parent = parent;
                if (IsTickingByInteval = parent.Interval.HasValue)
                    Ticks = parent.TicksFromInterval().GetEnumerator();
                else
                    Ticks = parent.Ticks.GetEnumerator();

                // The loop starts inside the constructor and runs synchronously until its first
                // real wait, so with immediately set the delegate has already been started when
                // the constructor returns.
                End = LoopAsync(immediately);
            }

            private async Task LoopAsync(bool immediately)
            {
                Stopwatch.Start();
                using var _ = this; // when the task is over, call Dispose

                // Current starts as a finished no-op, or as the delegate when immediately is set,
                // so the overlap check on the first tick has a task to inspect.
                this._Next = new FutureTask();
                this._Current = new FutureTask();
                this._Current.InvokeAsync(immediately ? this.AsyncFunc : (_) => Task.CompletedTask); // empty method for fake

                while (IsRunning && Ticks.MoveNext())
                {
                    // wait to expired for the next loop ticks
                    for (var delay = Ticks.Current - Stopwatch.Elapsed; IsRunning && delay > TimeSpan.Zero; delay = Ticks.Current - Stopwatch.Elapsed)
                    {
                        try
                        {
                            // The delay is recomputed after every wake-up because sleeps can
                            // return early or late. With high accuracy on, waits under 1/64 s
                            // block the thread. A tick already in the past gives a non-positive
                            // delay, so late ticks fire back to back.
                            if (IsHighAccuracy && delay < WindowsThreadSwitchingInterval)
                                // block the thread for short waits
                                Thread.Sleep(delay);
                            else
                                await Task.Delay(delay, DelayCts.Token).ConfigureAwait(false);
                        }
                        catch (TaskCanceledException)
                        {
                            // Dispose cancels DelayCts; leaving the wait lets the IsRunning check
                            // below end the loop.
                            break;
                        }
                    }

                    if (!IsRunning)
                        break;

                    // resolving overlap
                    if (!this._Current.End.IsCompleted)
                    {
                        try
                        {
                            // The previous invocation is still running. Skip drops this tick,
                            // Cancel signals it and starts the next at once, CancelAndAwait
                            // signals it and waits, Await just waits, and None starts the next
                            // alongside it.
                            if (this.Strategy == Strategy.Skip)
                                continue;
                            else if (this.Strategy == Strategy.Cancel)
                                this._Current.Cancel();
                            else if (this.Strategy == Strategy.CancelAndAwait)
                            {
                                this._Current.Cancel();
                                await this._Current.End.ConfigureAwait(false);
                            }
                            else if (this.Strategy == Strategy.Await)
                                await this._Current.End.ConfigureAwait(false);
                        }
                        catch (OperationCanceledException)
                        { }

                        // A cancelled run surfaces as OperationCanceledException and is ignored;
                        // other exceptions leave the loop and fault End. The run may have been
                        // stopped during the wait, hence the re-check.
                        if (!IsRunning)
                            break;
                    }

                    // go next Task
                    var current = Interlocked.Exchange(ref this._Current, this._Next);
                    // The prepared Next becomes Current before its delegate starts, and a fresh
                    // Next is exposed, so observers already holding Next can await its Start and
                    // End. The variable next is that same object, now in Current.
                    var next = Interlocked.Exchange(ref this._Next, new FutureTask());
                    // Under None or Cancel the replaced task's work may still be running when its
                    // token source is disposed here.
                    current?.Dispose();
                    next.InvokeAsync(AsyncFunc);
                }
            }

            public void Stop()
                => Dispose();

            #region IDisposable
            public void Dispose()
            {
                // One-shot. Cancelling DelayCts wakes a pending Task.Delay so the loop exits
                // promptly, and disposing the enumerator ends an iterator-based tick source.
                if (Interlocked.Exchange(ref _IsDisposed, -1) == 0)
                {
                    this._Next?.Dispose();
                    this._Current?.Dispose();
                    this.DelayCts.Cancel();
                    this.DelayCts.Dispose();
                    Ticks.Dispose();
                }
            }

            private FutureTask? _Current;
            private FutureTask? _Next;
            private int _IsDisposed = 0;
            #endregion
        }

        public void Dispose()
        {
            this.Dispose(true);
        }
        protected virtual void Dispose(bool disposing)
        {
            // The flag turns repeated Dispose calls into no-ops; disposing stops the active run.
            if (!this.IsDisposed)
            {
                if (disposing)
                {
                    this.Stop();
                }

                this.IsDisposed = true;
            }
        }
        #endregion
    }
}
