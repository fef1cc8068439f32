using System;

namespace OBNELIN.SPICE3.RTB
{
    /// <summary>
    /// Wait for an event to get triggered.
    /// 
    /// During waiting, we can receive the event or the wait will be aborted.
    /// When waiting is aborted and the event was triggered while waiting, then the next call to WaitForEvent will return true. 
    /// There can be multiple waits, so we need to count the events!
    /// </summary>
    internal class MotorAxisEventSettings
    {
        /// <summary>
        /// While true, client-side event handling is treated as off; setting it from either side
        /// also resets the count and wakes waiters.
        /// </summary>
        private bool _clientEventsDisabled;
        private bool _waitAborted;
        private int _abortCount;
        private readonly FpgaPcuEvent _eventHandler;
        private int _eventCount;
        private readonly object _lock = new object();

        internal MotorAxisEventSettings(FpgaPcuEvent pcuEvents)
        {
            _eventHandler = pcuEvents;
        }

        internal bool ClientEventDisabled
        {
            get
            {
                return _clientEventsDisabled;
            }
            set
            {
                // Clearing the count and setting the abort flag under the lock makes every thread
                // blocked in WaitForEvent return false.
                lock (_lock)
                {
                    _clientEventsDisabled = value;
                    _eventCount = 0;
                    _waitAborted = true;
                    _abortCount++;
                    System.Threading.Monitor.PulseAll(_lock);
                }
            }
        }

        /// <summary>
        /// called from another thread, when event occurs
        /// </summary>
        internal void ApplyEventOccured()
        {
            lock (_lock)
            {
                // Events are counted rather than flagged so that several waiters, or an event
                // arriving between waits, are each consumed once.
                _eventCount++;
                System.Threading.Monitor.PulseAll(_lock);
            }
        }
        internal void ClearEventCount()
        {
            lock (_lock)
            {
                _eventCount = 0;
            }
        }
        internal void AbortWait()
        {
            ClientEventDisabled = false;
        }

        internal bool WaitForEvent(int timeOutMs)
        {
            lock (_lock)
            {
                if (_eventHandler.AbortInProgress)
                    return false; // abort in progress


                //restart waiting
                _waitAborted = false;
                int abortCount = _abortCount;
                int deadline = Environment.TickCount + timeOutMs;

                if (_eventCount > 0)
                {
                    _eventCount--;
                    return true; // the event we are waiting for
                }

                // Zero or a negative timeout waits without limit.
                while (_eventCount <= 0)
                {
                    if (timeOutMs > 0)
                    {
                        int remainingMs = deadline - Environment.TickCount;
                        if (remainingMs <= 0 || System.Threading.Monitor.Wait(_lock, remainingMs) == false)
                            throw new TimeoutException($"WaitForEvent did not finish within the given timespan of {timeOutMs} ms");
                    }
                    else
                        System.Threading.Monitor.Wait(_lock);

                    //came from wait or timeout?
                    if (_abortCount != abortCount)
                        return false; // wait was aborted
                }
                //else : we come here, when the event occurred

                _eventCount--;
                return true; // the event we are waiting for
            }
        }


    }
}
