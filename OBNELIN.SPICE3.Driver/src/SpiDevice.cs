/*
 * Drives one SPI module through a character device. A background receiver thread keeps reading raw
 * bytes, rebuilds them into 32-bit words and, only while a transfer has reading enabled, queues
 * them in a ring buffer. Transceive writes words in blocks of up to 255, starts each block through
 * SpiSysOperations and reads the same number of words back into the caller's array. A counter of
 * running transfers, a monitor pulse and the last recorded exception let
 * WaitForActiveTransfersDone block until transfers end and then rethrow their failure.
 */
namespace OBNELIN.SPICE3.Driver
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Threading;

    using NLog;

    /// <summary>
    /// Manages an SpiDevice instance and his reading/writing buffers.
    /// </summary>
    public class SpiDevice : IDisposable
    {
        /// <summary>
        /// Upper bound of words per write/start/read cycle; it is also the ring buffer capacity,
        /// and at 4 bytes a word it matches the 1020-byte read buffer.
        /// </summary>
        private const int maxTransferCount = 255;
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();
        private readonly object _devLock = new object();
        private readonly object _transmitLock = new object();
        private readonly object _transferLock = new object();
        private readonly int _module;
        private readonly RingBuffer<uint> _receiveBuffer;
        private readonly NativeFileStream _fd;
        private readonly Thread _readerThread;
        /// <summary>
        /// Number of Transceive calls now running; it is changed only through Interlocked and read
        /// by TransferInProgress.
        /// </summary>
        private int _activeTransceives;
        private bool _isDisposed;
        /// <summary>
        /// Gate checked by the receiver thread: while it is false, words read from the device are
        /// dropped instead of queued.
        /// </summary>
        private bool _readEnabled;
        /// <summary>
        /// Exception from the latest failed Transceive, rethrown by WaitForActiveTransfersDone; it
        /// is cleared only when that method starts.
        /// </summary>
        private Exception _lastError;

        /// <summary>
        /// Initializes a new instance of the <see cref="SpiDevice"/> class.
        /// </summary>
        /// <param name="module">Number of SPI module used for transfer.</param>
        public SpiDevice(int module)
        {
            _isDisposed = false;

            _module = module;
            _receiveBuffer = new RingBuffer<uint>(maxTransferCount);
            _fd = new NativeFileStream(Utils.HardwarePath("/dev/spice3/spi" + _module), System.IO.FileAccess.ReadWrite, 1024, false);

            _readerThread = new Thread(this.receiver);
            _readerThread.Name = "SpiDevice Receiver";
            _readerThread.Priority = ThreadPriority.Normal;

            _readEnabled = false;
            // The receiver runs at once, but it discards data until a Transceive enables reading.
            _readerThread.Start();
            _activeTransceives = 0;
            _lastError = null;
        }

        /// <summary>
        /// Gets an array of SpiDevice instances that encapsulate access to custom Spi Modules.
        /// Should be equal to the value of <see cref="SpiSysOperations.ModuleCount"/>
        /// </summary>
        public static SpiDevice[] Instances
        {
            // The array is sized by SpiSysOperations.ModuleCount, and its entries stay null until
            // they are assigned.
            get;
        } = new SpiDevice[SpiSysOperations.ModuleCount];

        public bool TransferInProgress
        {
            get
            {
                // CompareExchange with equal values reads the counter atomically without changing
                // it.
                return Interlocked.CompareExchange(ref _activeTransceives, 0, 0) != 0;
            }
        }

        public void Init()
        {
            _readEnabled = false;
            ClearBuffer();
        }

        /// <summary>
        /// This overload exists to allow 'using' to be used correctly.
        /// </summary>
        public void Dispose()
        {
            _fd.Dispose();
            _isDisposed = true;
            // The receiver checks _isDisposed only between reads, so Dispose gives it up to 2100
            // ms to leave its loop.
            if (!_readerThread.Join(2100))
            {
                _log.Fatal("_readerThread still not finished after 2100ms.");
            }
        }

        /// <summary>
        /// This method will be used by a separate thread to read from SPI in background.
        /// </summary>
        private void receiver()
        {
            try
            {
                var data = new byte[1020];
                var offset = 0;
                while (!_isDisposed)
                {
                    // Reads up to 1020 bytes (255 words); only whole 4-byte words are converted,
                    // and the word count is (offset + result) / 4.
                    var result = _fd.Read(data, offset, 1020 - offset);
                    var total = offset + result;

                    // Example: with a carried offset of 2 and a read of 10 bytes, total is 12, so
                    // 3 words are converted and offset goes back to 0; a total of 13 would carry 1
                    // byte.
                    offset = total % 4;
                    var count = total / 4;

                    if (_readEnabled)
                    {
                        // When the ring buffer lacks room, the whole chunk is dropped, not just
                        // the part that would not fit.
                        if (_receiveBuffer.Available >= count)
                        {
                            var received = new uint[count];

                            for (var i = 0; i < count; i++)
                            {
                                received[i] = BitConverter.ToUInt32(data, i * 4);
                            }

                            _receiveBuffer.Write(received, 0, count);
                        }
                        else
                        {
                            _log.Warn("SPI receiveBuffer is full. Discarded new data!");
                        }
                    }

                    if (offset > 0)
                    {
                        // Moves the trailing partial word to the front so the next read completes
                        // it; this happens whether or not reading is enabled.
                        Array.Copy(data, count * 4, data, 0, offset);
                    }
                }
            }
            catch (ThreadInterruptedException)
            {
                // Nothing to do
            }
            catch (ThreadAbortException)
            {
                // Nothing to do
            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }

            // Reached when the loop ends or an exception stops it, so no further data is queued.
            _readEnabled = false;
        }

        public void ClearBuffer()
        {
            // Reading is paused so the receiver cannot queue words while both buffers are emptied;
            // the previous state is then restored.
            var wasInterrupted = _readEnabled;
            _readEnabled = false;

            _fd.Clear();
            _receiveBuffer.Clear();

            _readEnabled = wasInterrupted;
        }

        public void Transmit(uint[] buffer, int count, bool async, bool disableRead)
        {
            // The lock serializes callers, but in async mode it is held only while the worker
            // thread is started, not for the transfer itself.
            lock (_transmitLock)
            {
                if (async)
                {
                    new Thread(() =>
                    {
                        try
                        {
                            // A failure here is logged, and Transceive also stores it for
                            // WaitForActiveTransfersDone.
                            Transceive(buffer, count, 1000, disableRead);
                        }
                        catch (Exception ex)
                        {
                            _log.Error(ex, $"Error when transmitting data using Spi Module {_module}.");
                        }
                    }).Start();
                }
                else
                {
                    Transceive(buffer, count, 1000, disableRead);
                }
            }
        }

        /// <summary>
        /// Sends count words from ioBuffer and, unless disableRead is set, overwrites the same
        /// positions with the words received. Example: count 600 runs blocks of 255, 255 and 90;
        /// count 0 still runs one empty block and one StartTransfer.
        /// </summary>
        public void Transceive(uint[] ioBuffer, int count, int timeoutMs, bool disableRead = false)
        {
            // The counter is incremented before waiting for _devLock, so a transfer that is still
            // queued already counts as in progress.
            Interlocked.Increment(ref _activeTransceives);
            try
            {
                lock (_devLock)
                {
                    try
                    {
                        // Ignore "garbage" data in receive buffer from last transmission
                        ClearBuffer();

                        _readEnabled = !disableRead;

                        var total = 0;
                        do
                        {
                            var blockCount = Math.Min(count - total, maxTransferCount);

                            _fd.WriteUnbuffered(ioBuffer, total, blockCount);
                            SpiSysOperations.Instance.StartTransfer(_module);

                            if (!disableRead)
                            {
                                // Blocks for up to timeoutMs until the receiver thread has pushed
                                // blockCount words.
                                _receiveBuffer.Read(ioBuffer, total, blockCount, timeoutMs);
                            }

                            total += blockCount;
                        }
                        while (total < count);
                    }
                    finally
                    {
                        // Reading is disabled again even on failure, so stray words after the
                        // transfer are not queued.
                        _readEnabled = false;
                    }
                }
            }
            catch (Exception e)
            {
                _lastError = e;
                throw;
            }
            finally
            {
                Interlocked.Decrement(ref _activeTransceives);
                // The pulse under _transferLock wakes WaitForActiveTransfersDone so it rechecks
                // the counter.
                lock (_transferLock)
                {
                    Monitor.PulseAll(_transferLock);
                }
            }
        }

        public uint[] Receive(int receiveCount, int timeoutMs)
        {
            // A zeroed buffer is transmitted, so the words sent are zeros and the result holds the
            // replies.
            var buffer = new uint[receiveCount];
            Transceive(buffer, receiveCount, timeoutMs);
            return buffer;
        }

        /// <summary>
        /// Waits for currently scheduled SPI transfers to finish.
        /// </summary>
        public void WaitForActiveTransfersDone()
        {
            // Clearing the error here means only errors recorded after this call starts are
            // reported.
            _lastError = null;
            lock (_transferLock)
            {
                while (this.TransferInProgress)
                {
                    // The 5000 ms timeout makes the loop recheck the counter and the error even if
                    // no pulse arrives.
                    Monitor.Wait(_transferLock, 5000);

                    if (_lastError != null)
                    {
                        throw _lastError;
                    }
                }
            }
        }
    }
}
