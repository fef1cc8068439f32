/*
 * Turns event notifications from the card into blocking waits and callbacks. Each Spice3Event
 * keeps a queue of event IDs and a wait handle. AddAndInvoke enqueues an ID, wakes a waiter, then
 * raises Handler, which reaches the registered callbacks only after RegisterCallbackHandle.
 * ListEvents owns five such events and one pending error shared by all of them. An incoming error
 * clears every queue, wakes every waiter, and is thrown by the next CheckAndClearError, which
 * WaitForEvent calls both before and after it blocks.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace OBNELIN.SPICE3.ClientLib
{
    /// <summary>
    /// The ID is taken from args.ID by boxing and then unboxing, so that value must box to exactly
    /// type ID or the cast throws InvalidCastException.
    /// </summary>
    internal class Spice3Event<T, ID> where T : RpcSpice3EventArgs where ID : struct, IComparable
    {
        private readonly string _eventName;
        private readonly ListEvents _listEvents;
        /// <summary>
        /// Starts with an empty handler so raising it never needs a null check.
        /// </summary>
        public event EventHandler<T> Handler = (_, __) => { };
        private AutoResetEvent _waitingForEvent = new AutoResetEvent(false);
        private Queue<ID> _eventList = new Queue<ID>();
        private bool _interrupt;
        private HashSet<Action<ClientAPI, ID>> _callbacks = new HashSet<Action<ClientAPI, ID>>();

        internal Spice3Event(string eventName, ListEvents listEvents)
        {
            _eventName = eventName;
            _listEvents = listEvents;
        }

        internal void EventSet()
        {
            _waitingForEvent.Set();
        }

        internal void OnEventReceived(object sender, T args)
        {
            lock (_callbacks)
            {
                if (_callbacks.Count > 0)
                {
                    // Iterates over a copy because Monitor locks are reentrant: a callback on this
                    // thread that registers or unregisters would otherwise change the set
                    // mid-enumeration and make the foreach throw.
                    foreach (Action<ClientAPI, ID> callback in new List<Action<ClientAPI, ID>>(_callbacks))
                    {
                        callback.Invoke(_listEvents.Client, (ID)(object)args.ID);
                    }
                }
            }
        }

        /// <summary>
        /// Each call adds one more subscription, so calling it twice makes every callback run twice
        /// per event; each RemoveCallbackHandle call undoes one.
        /// </summary>
        internal void RegisterCallbackHandle()
        {
            Handler += OnEventReceived;
        }

        internal void RemoveCallbackHandle()
        {
            Handler -= OnEventReceived;
        }

        internal void AddAndInvoke(T evnt)
        {
            lock (_eventList)
            {
                _eventList.Enqueue((ID)(object)evnt.ID);
                // Setting inside the lock pairs with the Reset in WaitForEvent. An ID enqueued
                // after a waiter found the queue empty is always followed by a Set after that
                // Reset, so the wakeup is not lost.
                _waitingForEvent.Set();
            }
            // Raised outside the lock, so callbacks run without holding up producers or waiters on
            // the queue.
            Handler(this, evnt);
        }

        /// <summary>
        /// Leaves the wait handle alone; a waiter woken by an earlier Set then finds the queue
        /// empty and returns false.
        /// </summary>
        internal void Clear()
        {
            lock (_eventList)
            {
                _eventList.Clear();
            }
        }

        /// <summary>
        /// Returns true with the oldest queued ID, or false with null. Example: with IDs 3 and 5
        /// queued, two calls return 3 and then 5 at once without blocking, and a third call blocks
        /// for up to the timeout.
        /// </summary>
        internal bool WaitForEvent(out ID? id, int? timeout = null)
        {
            _listEvents.Client.Adapter.Log($"WaitFor{_eventName}");
            _listEvents.CheckAndClearError();
            lock (_eventList)
            {
                if (_eventList.Count > 0)
                {
                    id = _eventList.Dequeue();
                    return true;
                }

                _interrupt = false;
                // Clears the interrupt flag and any stale signal, so only a Set after this point
                // ends the wait.
                _waitingForEvent.Reset();
            }

            if (!timeout.HasValue)
            {
                timeout = _listEvents.Client.Timeout;
            }

            // The timeout goes straight to WaitOne: -1 waits without limit and 0 only polls.
            // WaitOne's own result is not used; the queue decides the outcome.
            _waitingForEvent.WaitOne(timeout.Value);
            // OnErrorReceived also sets this handle, so a woken waiter throws the stored error
            // here instead of returning false.
            _listEvents.CheckAndClearError();

            if (_interrupt)
            {
                throw new ThreadInterruptedException($"WaitFor{_eventName} was interrupted!");
            }

            lock (_eventList)
            {
                if (_eventList.Count > 0)
                {
                    id = _eventList.Dequeue();
                }
                else
                {
                    id = null;
                }
            }

            return id != null;
        }
        internal void InterruptWaitForEvent()
        {
            _listEvents.Client.Adapter.Log($"InterruptWaitFor{_eventName}");
            // If no thread is waiting, the flag and signal stay until a later WaitForEvent reaches
            // its reset step.
            _interrupt = true;
            _waitingForEvent.Set();
        }

        internal void RegisterEventCallback(Action<ClientAPI, ID> action)
        {
            lock (_callbacks)
            {
                // A delegate equal to one already held (same target and method) is ignored, so one
                // unregister removes it fully.
                if (!_callbacks.Contains(action))
                {
                    _callbacks.Add(action);
                }
            }
        }

        internal void UnregisterEventCallback(Action<ClientAPI, ID> action)
        {
            lock (_callbacks)
            {
                _callbacks.Remove(action);
            }
        }
    }

    internal class ListEvents : Spice3API
    {
        internal readonly Spice3Event<RpcProgressEventArgs, int> ProgressEvent;
        internal readonly Spice3Event<RpcListIdleEventArgs, int> ListIdleEvent;
        internal readonly Spice3Event<RpcListDoneEventArgs, int> ListDoneEvent;
        internal readonly Spice3Event<RpcHomeDoneEventArgs, int> HomeDoneEvent;
        internal readonly Spice3Event<RpcMoveDoneEventArgs, int> MoveDoneEvent;
        private RpcErrorEventArgs _pendingError;
        /// <summary>
        /// Guards only _pendingError; each callback set uses its own lock.
        /// </summary>
        private object _Lock = new object();

        public event EventHandler<RpcErrorEventArgs> ErrorReceived = (_, __) => { };
        private HashSet<Action<ClientAPI, int, Exception>> _errorEventCallbacks = new HashSet<Action<ClientAPI, int, Exception>>();

        internal ListEvents(ClientAPI client) : base(client)
        {
            ProgressEvent = new Spice3Event<RpcProgressEventArgs, int>("Progress", this);
            ListIdleEvent = new Spice3Event<RpcListIdleEventArgs, int>("ListIdle", this);
            ListDoneEvent = new Spice3Event<RpcListDoneEventArgs, int>("ListDone", this);
            HomeDoneEvent = new Spice3Event<RpcHomeDoneEventArgs, int>("HomeDone", this);
            MoveDoneEvent = new Spice3Event<RpcMoveDoneEventArgs, int>("MoveDone", this);
        }

        internal void RegisterEventCallbacks()
        {
            ProgressEvent.RegisterCallbackHandle();
            ListIdleEvent.RegisterCallbackHandle();
            ListDoneEvent.RegisterCallbackHandle();
            HomeDoneEvent.RegisterCallbackHandle();
            MoveDoneEvent.RegisterCallbackHandle();
            ErrorReceived += OnErrorReceived;
        }

        internal void RemoveEventCallbacks()
        {
            ErrorReceived -= OnErrorReceived;
            MoveDoneEvent.RemoveCallbackHandle();
            HomeDoneEvent.RemoveCallbackHandle();
            ListDoneEvent.RemoveCallbackHandle();
            ListIdleEvent.RemoveCallbackHandle();
            ProgressEvent.RemoveCallbackHandle();
        }

        internal void AddAndInvoke(RpcErrorEventArgs evnt)
        {
            ErrorReceived(this, evnt);
        }

        private void OnErrorReceived(object sender, RpcErrorEventArgs args)
        {
            lock (_Lock)
            {
                // Only one error is kept; a newer one replaces an older one that was not yet
                // thrown.
                _pendingError = args;
                clearEventQueues();
                // Waking every event lets a thread blocked in any WaitForEvent throw the error.
                // Because CheckAndClearError clears it, only the first thread to check throws.
                ProgressEvent.EventSet();
                ListIdleEvent.EventSet();
                ListDoneEvent.EventSet();
                HomeDoneEvent.EventSet();
                MoveDoneEvent.EventSet();
            }

            lock (_errorEventCallbacks)
            {
                // Callbacks run only when the error carries an InnerException, and they receive -1
                // in place of an ID.
                if (_errorEventCallbacks.Count > 0 && args.Error.InnerException != null)
                {
                    foreach (Action<ClientAPI, int, Exception> action in new List<Action<ClientAPI, int, Exception>>(_errorEventCallbacks))
                    {
                        action(Client, -1, args.Error.InnerException);
                    }
                }
            }
        }

        internal void ClearPendingEvents()
        {
            if (!Client.Connected || Client.System.GetUniversalTime().Ticks >= 0)
            {
                ClearError();
                clearEventQueues();
            }
        }

        private void clearEventQueues()
        {
            ProgressEvent.Clear();
            ListIdleEvent.Clear();
            ListDoneEvent.Clear();
            HomeDoneEvent.Clear();
            MoveDoneEvent.Clear();
        }

        internal void CheckAndClearError()
        {
            lock (_Lock)
            {
                if (_pendingError != null)
                {
                    Exception exception = _pendingError.Error;
                    _pendingError = null;
                    // A pending error with no Exception still throws, as an ApplicationException.
                    throw exception ?? new ApplicationException("MW_TODO: the error is empty, eh?");
                }
            }
        }

        internal void ClearError()
        {
            lock (_Lock)
            {
                if (_pendingError != null)
                {
                    _pendingError = null;
                }
            }
        }

        internal void RegisterErrorEventCallback(Action<ClientAPI, int, Exception> action)
        {
            lock (_errorEventCallbacks)
            {
                if (!_errorEventCallbacks.Contains(action))
                {
                    _errorEventCallbacks.Add(action);
                }
            }
        }

        internal void UnregisterErrorEventCallback(Action<ClientAPI, int, Exception> action)
        {
            lock (_errorEventCallbacks)
            {
                _errorEventCallbacks.Remove(action);
            }
        }
    }
}
