/*
 * Runs one background thread that takes RPC events out of a ring buffer and passes each one to the
 * server transport's ProcessClientEvent. An interlocked counter tracks events that have been
 * enqueued but not yet processed. WaitUntilAllCurrentEventsAreSent writes a private Notification
 * marker into the same buffer and blocks until the worker signals it. This relies on the buffer
 * handing out items in the order they were written, so every event written before the marker has
 * been handled when the marker fires. Dispose stops and joins the worker, then disposes any
 * leftover buffered items and the marker pool.
 */
using System;
using System.Threading;
using OBNELIN.MsgPack.Rpc.Communication;
using OBNELIN.SPICE3.Utils;
using NLog;

namespace OBNELIN.MsgPack.Rpc
{
    internal class EventQueue : IDisposable
    {
        private readonly ServerTransport _transport;
        private readonly RingBuffer<RpcEventArgs> _eventBuffer;
        private readonly Thread _eventWorker;
        /// <summary>
        /// Notification markers are taken from and returned to this pool, so each wait does not
        /// need a new ManualResetEvent.
        /// </summary>
        private readonly ObjectPool<Notification> _notificationPool = new ObjectPool<Notification>(128, 27);

        private volatile bool _stop;
        /// <summary>
        /// Changed only by Enqueue (increment) and by the worker after ProcessClientEvent
        /// (decrement). Markers never touch it, so zero means no real event is pending.
        /// </summary>
        private volatile int _eventsToSend;

        internal EventQueue(ServerTransport transport, int capacity)
        {
            _transport = transport;
            _eventBuffer = new RingBuffer<RpcEventArgs>(capacity);
            _eventWorker = new Thread(EventWorker);
            _eventWorker.Name = "Event Worker.";
            _eventWorker.Priority = ThreadPriority.Normal;
            _eventWorker.Start();
        }

        public void Dispose()
        {
            // _stop is set before Interrupt. A worker blocked in Read then gets
            // ThreadInterruptedException, which is caught inside the loop. The loop sees _stop and
            // exits, and Join waits for that exit.
            _stop = true;
            _eventWorker.Interrupt();
            _eventWorker.Join();

            _eventBuffer.Dispose();
            // Whatever the worker never processed is drained here, and items that implement
            // IDisposable, such as pending Notification markers, are disposed.
            while (!_eventBuffer.Empty)
            {
                (_eventBuffer.Read() as IDisposable)?.Dispose();
            }

            _notificationPool.Dispose();
        }

        private void EventWorker()
        {
            while (!_stop)
            {
                try
                {
                    RpcEventArgs @event = _eventBuffer.Read();
                    Notification notification = @event as Notification;
                    // A marker is not sent to the client. Setting its event releases the caller
                    // blocked in WaitUntilAllCurrentEventsAreSent.
                    if (notification != null)
                    {
                        notification.Event.Set();
                    }
                    else
                    {
                        _transport.ProcessClientEvent(@event);
                        // The counter is decremented only after the event has been handed to the
                        // transport.
                        Interlocked.Decrement(ref _eventsToSend);
                    }
                }
                catch (ThreadInterruptedException)
                {
                    //ignore because the thread is exiting
                }
                catch (Exception ex)
                {
                    _log.Error(ex);
                }
            }
        }

        internal void WaitUntilAllCurrentEventsAreSent()
        {
            // Nothing is pending, so no marker is queued and the call returns at once.
            if (_eventsToSend == 0)
            {
                return;
            }
            Notification notification = _notificationPool.GetOrCreate();
            try
            {
                // The marker lands behind every event already written. WaitOne blocks until the
                // worker reaches the marker and sets it.
                _eventBuffer.Write(notification);
                notification.Event.WaitOne();
            }
            finally
            {
                // The marker goes back to the pool even when Write or the wait throws.
                _notificationPool.InsertOrDispose(notification);
            }
        }

        internal void Enqueue(RpcEventArgs @event)
        {
            // The counter is incremented before the write, so a concurrent wait already counts
            // this event as pending.
            Interlocked.Increment(ref _eventsToSend);
            _eventBuffer.Write(@event);
        }

        /// <summary>
        /// This is a queue marker rather than an event. Clear resets its wait handle for reuse, and
        /// Dispose releases that handle.
        /// </summary>
        private class Notification : RpcEventArgs, IDisposable, IClearable
        {
            internal ManualResetEvent Event = new ManualResetEvent(false);

            public void Clear()
            {
                Event.Reset();
            }

            public void Dispose()
            {
                Event.Dispose();
            }
        }

        private static readonly Logger _log = LogManager.GetCurrentClassLogger();
    }
}
