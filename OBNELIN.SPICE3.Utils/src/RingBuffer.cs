using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;

/// <summary>
/// Circular buffer with one always-free slot so head==tail can mean empty without a shared counter.
/// One reader and one writer may run at once; the read lock, write lock and a separate wait lock
/// keep several readers or several writers apart.
/// </summary>
public class RingBuffer<T> : IDisposable
{
    readonly T[] _buffer;
    volatile bool _interrupted = false;

    /// <summary>
    /// Points to the next free write position.
    /// </summary>
    volatile int _head;
    /// <summary>
    /// Points to the next free read position.
    /// </summary>
    volatile int _tail;
    /// <summary>
    /// true, if the ringbuffer is empty
    /// </summary>
    public bool Empty => _head == _tail;
    /// <summary>
    /// True, if the ringbuffer is full and TryWrite would fail.
    /// </summary>
    public bool Full => ((_head + 1) % _buffer.Length) == _tail;
    /// <summary>
    /// Number of elements in the buffer. This might include the internal buffer field for one extra element to facilitate 
    /// lockless implemention. When it is used it cannot be written to - so it will be excluded from both Count and Available.
    /// </summary>
    public int Count
    {
        get {
            // Head and tail are read once into locals because the other side may move them during
            // the calculation. Example: length 5, head 1, tail 3 gives 5-3+1 = 3 items.
            int head = _head;
            int tail = _tail;
            if( head<tail )
                return _buffer.Length - tail + head;
            else
                return head - tail;
        }
    }
    /// <summary>
    /// Available (free) space in the buffer. 
    /// </summary>
    public int Available => _buffer.Length - Count - 1;
    /// <summary>
    /// The actual size of the buffer.
    /// </summary>
    public int Capacity => _buffer.Length-1;

    readonly object _readLock = new object();
    readonly object _writeLock = new object();
    readonly object _blockingLock = new object();

    /// <summary>
    /// The RingBuffer is implemented as a circular buffer. Reading and Writing from one thread at the same time 
    /// is supported. Multiple writers or readers requires explicit locking.
    /// </summary>
    /// <param name="bufferSize"></param>
    public RingBuffer(int bufferSize)
    {
        // One extra slot, so a buffer made with 4 holds at most 4 items while the array has 5.
        _buffer = new T[bufferSize + 1];
    }

    public bool TryRead(out T value, int timeoutMs=-1)
    {
        lock( _readLock )
        {
            // An empty buffer waits only for one item; a timeout ends with a TimeoutException from
            // the wait, not a false return.
            if( Empty )
                waitForItems(1, timeoutMs);

            int tail = _tail;
            // This check still matters after an interrupted wait is reset, and when no wait
            // happened because items were already present.
            if( _head==tail )
            {
                value = default(T);
                return false;
            }
            else
            {
                value = _buffer[tail];
                // The tail is moved only after the value is copied out, so the writer never reuses
                // the slot while it is still being read.
                _tail = (tail+1)%_buffer.Length;
                return true;
            }
        }
    }

    public T Read(int timeoutMs = -1)
    {
        if( !TryRead(out T value, timeoutMs) )
            throw new IndexOutOfRangeException("Buffer is empty!");
        return value;
    }

    public void Skip(int count, int timeoutMs=-1)
    {
        lock( _readLock )
        {
            // Count is not checked against Capacity; a count larger than Capacity can only end in
            // timeout or interrupt.
            waitForItems(count, timeoutMs);

            int tail = _tail;
            _tail = (tail + count) % _buffer.Length;
        }
    }

    public void Read(T[] readBlock, int offset, int count, int timeoutMs=-1)
    {
        lock( _readLock )
        {
            waitForItems(count, timeoutMs);

            int head = _head;
            int tail = _tail;
            // The first copy runs from tail to head, or to the array end when the data wraps.
            // Example: length 8, tail 6, head 2, count 3 gives 2 items from 6..7, then 1 item from
            // 0.
            int firstCopyCount = Math.Min((head > tail ? head : _buffer.Length) - tail, count);
            Array.Copy(_buffer, tail, readBlock, offset, firstCopyCount);
            if( firstCopyCount<count )
                Array.Copy(_buffer, 0, readBlock, offset+firstCopyCount, count-firstCopyCount);
            _tail = (tail+count) % _buffer.Length;
        }
    }

    /// <summary>
    /// Must be called under the read lock. Returns once count items are present, otherwise throws
    /// TimeoutException or ThreadInterruptedException.
    /// </summary>
    void waitForItems(int count, int timeoutMs)
    {
        lock( _blockingLock ) { 

           //This is a specialized condition wait that looks for count available items, it fails
           //if they does not appear within the timeout, or if the wait is interrupted.


            if( timeoutMs >= 0 )
            {
                // If a timeout is specified, we use a timestamp based wait that might wake up in the
                // middle of the wait loop to check if the buffer was interruped or has items in it

                long startTimestamp = Stopwatch.GetTimestamp(),
                     elapsedMs      = 0;

                while( !_interrupted && Count < count  )
                {
                    // Elapsed time is measured from the first wait, so repeated wake-ups do not
                    // restart the timeout.
                    elapsedMs = (Stopwatch.GetTimestamp() - startTimestamp) * 1000L / Stopwatch.Frequency;
                    int waitTime = (int)Math.Max(timeoutMs - elapsedMs, 0);
                    // A wait time of 0 makes Monitor.Wait return false at once once the time is
                    // used up, which throws the timeout.
                    if( waitTime < 0 || !Monitor.Wait(_blockingLock, waitTime) )
                        throw new TimeoutException($"The requested number of {count} values was not available within the given timespan of {timeoutMs}ms.");
                }
            } 
            else 
            {
               //If timeout is not specified, we just do a standard condition check
                while( !_interrupted && Count < count )
                    Monitor.Wait(_blockingLock);
            }

            // The interrupt flag is cleared here, so only one waiter sees each Interrupt and later
            // reads block again.
            if( _interrupted == true )
            {
                _interrupted = false;
                throw new ThreadInterruptedException("Wait was interrupted!");
            }
        }
    }

    public bool TryWrite(T value)
    {
        lock (_writeLock) {
            int head = _head;
            int newHead = (head + 1) % _buffer.Length;

            // Implementation detail: When head would meet tail, we require that the buffer is considered 
            // to be full, and leave one item empty. 
            // If count==BufferSize, the n+1 write index would be the same as the current reader index, and
            // we could not differentiate between no bytes to read and increases at the write index by one. 
            if( newHead == _tail )
                return false;
            // The slot is filled before head is published so a reader never sees a slot that has
            // not been written.
            _buffer[head] = value;
            _head = newHead;
            // Readers sleep on the wait lock, so they are woken only after head has moved.
            lock (_blockingLock) 
            {
                Monitor.PulseAll(_blockingLock);
            }
            return true;
        }
    }

    public void Write(T value)
    {
        if( !TryWrite(value) )
            throw new IndexOutOfRangeException("Buffer is full!");
    }

    public void Write(T[] sourceArray, int offset, int count)
    {
        if( offset + count > sourceArray.Length )
            throw new IndexOutOfRangeException("Source array was not long enough.");

        lock( _writeLock )
        {
            // More data than fits writes as much as fits and then throws, so the caller cannot tell
            // how many items were kept.
            if(count>Available)
            {
                Write(sourceArray, offset, Available);
                throw new IndexOutOfRangeException("Buffer is full!");
            }

            int head = (_head + count) % _buffer.Length;
            // Copies up to the array end first, then the wrapped rest. Example: length 8, head 6,
            // count 4 gives 2 items at 6..7, then 2 at 0..1, and the new head is 2.
            int firstCycleCount = Math.Min(count, _buffer.Length-_head);
            Array.Copy(sourceArray, offset, _buffer, _head, firstCycleCount);
            if(_head+count > _buffer.Length)
                Array.Copy(sourceArray, offset+firstCycleCount, _buffer, 0, head);

            _head = head;

            lock( _blockingLock )
                Monitor.PulseAll(_blockingLock);
        }
    }

    /// <summary>
    /// Wakes all waiting readers; the next one to check the flag throws and clears it.
    /// </summary>
    public void Interrupt()
    {
        lock( _blockingLock ) {
            _interrupted = true;
            Monitor.PulseAll(_blockingLock);
        }
    }

    public void Clear()
    {
        // The read lock is taken before the write lock, so writers go on while Clear waits for a
        // reader that waits for items; any other code taking both must keep this order or risk deadlock.
        lock (_readLock) {
            lock (_writeLock) {
                _head = 0;
                _tail = 0;
            }
        }
    }

    public void Dispose()
    {
        Interrupt();
    }
}
