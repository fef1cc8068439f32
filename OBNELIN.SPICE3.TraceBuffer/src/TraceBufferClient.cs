/*
 * Talks over TCP to a trace buffer server: it sends control commands and decodes the streamed
 * trace words into TraceEvent objects. A reader thread started by Connect picks command responses
 * out of the byte stream for writeCommand, which waits on _responseLock, and queues all other
 * bytes as chunks in _rawTracePackets. TryRead takes those chunks. splitAndUnpack cuts them into
 * little-endian 64-bit words, processEvent makes each timestamp absolute using the current
 * overflow base, and unpackEvents splits packed words into sub-events, holding back those that do
 * not fit. Connect must come first and Start enables streaming; Read and Acquire build on TryRead.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Threading;

using OBNELIN.SPICE3;

namespace OBNELIN.SPICE3.TraceBuffer
{
    /// <summary>
    /// Holds the socket, the reader thread and the decoding state that TryRead, splitAndUnpack and
    /// unpackEvents share across calls; Dispose disconnects while still connected.
    /// </summary>
    public class TraceBufferClient : IDisposable
    {
        #region Private Constants

        /// <summary>
        /// Default for ReadTimeout, 10 seconds.
        /// </summary>
        private const int    _DefaultReadTimeoutMs = 10000;
        /// <summary>
        /// Multiplier from ticks to microseconds: one tick counts as 1/64 µs, so 64 ticks make 1.0.
        /// </summary>
        private const double _TicksPerMicroSecond = 1.0 / 64.0;
        /// <summary>
        /// Width of the payload half of a trace word; packed types split it into 32 / width
        /// sub-values, e.g. 4 for 8-bit types.
        /// </summary>
        private const int    _numPayloadBits      = 32;
        /// <summary>
        /// Bit 31 of a trace word, copied into TraceEvent.Overflow.
        /// </summary>
        private const ulong  _overflowMask        = 0x0000_0000_8000_0000;
        private const int    _eventTypeShift      = 24;
        /// <summary>
        /// Bits 24–30 hold the event type; bit 31 is excluded by the mask.
        /// </summary>
        private const ulong  _eventTypeMask       = 0x0000_0000_7F00_0000;
        private const int    _payloadShift        = 32;    // shift right to convert (re-sizing not required because in C# Int is already 32 bits)
        /// <summary>
        /// Bits 0–23 hold the raw timestamp within one overflow period of 2^24 ticks.
        /// </summary>
        private const ulong  _timestampMask       = 0x0000_0000_00FF_FFFF;
        private const int    _timestampNumberOfBits=24;
        /// <summary>
        /// Size of the socket read buffer, 16 KiB; a completely filled buffer is what makes reader
        /// move a partial response header to the front.
        /// </summary>
        private const int    _bufferSize          = 16 * 1024;

        #endregion Private Constants

        #region Private Member Variables

        private TcpClient                 _client;
        private bool                      _traceBufferStarted;
        /// <summary>
        /// Chunks of raw trace bytes handed from the reader thread to TryRead; clear() replaces the
        /// queue, dropping anything not yet read.
        /// </summary>
        private BlockingCollection<byte[]> _rawTracePackets;
        /// <summary>
        /// Absolute timestamp of the first decoded event, the zero point of every Time value; 0
        /// means not yet set, and clear() leaves it alone, so Start after Stop keeps the same zero
        /// point.
        /// </summary>
        private ulong                     _firstTime;
        /// <summary>
        /// Base tick count of the current overflow period, set from the last TimerOverflow word
        /// (its value shifted left by 24).
        /// </summary>
        private ulong                     _timestamp;
        /// <summary>
        /// Base of the previous period, used to move already written events back when a wrap is
        /// detected.
        /// </summary>
        private ulong                     _lastTimestamp;
        /// <summary>
        /// Raw in-period timestamp of the last event, compared with the next one to spot a wrap.
        /// </summary>
        private ulong                     _lastTime;
        private Thread                    _executionThread;
        /// <summary>
        /// Guards Connected together with the socket shutdown, shared by Disconnect and the reader
        /// thread's exit path.
        /// </summary>
        private readonly object           _socketLock    = new object();
        /// <summary>
        /// Held only around the stream write in writeCommand.
        /// </summary>
        private readonly object           _writetLock    = new object();
        /// <summary>
        /// Monitor on which writeCommand waits and which the reader thread pulses once it has found
        /// a response.
        /// </summary>
        private readonly object           _responseLock  = new object();
        /// <summary>
        /// Serializes whole commands, so only one request awaits a response at a time.
        /// </summary>
        private readonly object           _writeLock     = new object();

        /// <summary>
        /// Bytes of a 64-bit word cut off at the end of one chunk, placed little-endian; _partShift
        /// is 8 times the number of bytes held, 0 when none.
        /// </summary>
        private ulong                     _partValue;
        private int                       _partShift;
        /// <summary>
        /// Chunk currently being decoded; between calls _activeBufferPos counts its bytes already
        /// consumed.
        /// </summary>
        private byte[]                    _activeBuffer;
        private int                       _activeBufferPos;
        /// <summary>
        /// Set by writeCommand before sending and cleared by the reader when the response is found;
        /// while set, the reader scans for a response frame.
        /// </summary>
        private bool                      _waitForResponse;
        private int                         _remainingEventsPos;
        /// <summary>
        /// Sub-events that did not fit the caller's array, delivered first by the next TryRead; 32
        /// slots match the most sub-events one word can yield, 32 one-bit values.
        /// </summary>
        private TraceEvent[]                 _remainingEvents = new TraceEvent[32];

        /// <summary>
        /// Response payload passed from the reader thread to writeCommand; null for responses
        /// without payload.
        /// </summary>
        private byte[] _responseMessage;

        #endregion Private Member Variables

        #region Properties
        /// <summary>
        /// show if socket is connected to trace buffer server
        /// </summary>
        public bool Connected { get; private set; }

        /// <summary>
        /// Milliseconds TryRead waits for the first events; 0 makes it poll, and -1 waits without
        /// limit because it is passed through to BlockingCollection.TryTake.
        /// </summary>
        public int ReadTimeout { get; set; } = _DefaultReadTimeoutMs;

        #endregion Properties

        #region Public Constructor

        /// <summary>
        /// Creates an unconnected client; Connect must be called before any other member.
        /// </summary>
        public TraceBufferClient() { }

        /// <summary>
        /// Create an instance of TraceBufferClient and connect to a trace buffer server
        /// </summary>
        /// <param name="serverAddress"></param>
        public TraceBufferClient(string serverAddress)
        {
            // Connects at once, so connection failures surface from the constructor.
            Connect(serverAddress);
        }

        #endregion Public Constructor

        #region TcpClient

        /// <summary>
        /// Opens the connection on the fixed port 9495, starts the reader thread and then sends
        /// DisableRead, so the server does not stream until Start is called.
        /// </summary>
        public void Connect(string serverAddress)
        {
            // Throws while a connection is active; once the reader thread has dropped the
            // connection, Connected is false and Connect may be called again.
            if (Connected)
            {
                throw new NotSupportedException("Already connected to trace buffer server, disconnect first!");
            }
            // Resets decoding state before any data arrives, including the time zero point, which
            // clear() keeps.
            _traceBufferStarted = false;
            _firstTime = 0;
            clear();

            lock (_socketLock)
            {
                // The TcpClient constructor resolves the host and connects synchronously, throwing
                // SocketException on failure.
                _client = new TcpClient(serverAddress, 9495);
                Connected = true;
            }
            // The reader must already run before Stop, because every command waits for the reader
            // to detect the server's response.
            _executionThread = new Thread(reader);
            _executionThread.Start();

            try
            {
                // Stop also serves as a handshake: if the server does not answer within 2000 ms,
                // the connection is torn down.
                Stop();
            }
            catch (Exception)
            {
                try
                {
                    Disconnect();
                }
                catch (Exception)
                {
                    // the original error is reported below
                }
                // Rethrows the exception from Stop, not any exception from Disconnect.
                throw;
            }
        }

        /// <summary>
        /// Marks the client disconnected, then shuts down and disposes the socket, stream and
        /// TcpClient, which makes the reader thread's blocking Read fail and its loop end.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                lock (_socketLock)
                {
                    // Cleared first so the reader loop and its exit path see the disconnect and do
                    // not shut the socket down a second time.
                    Connected = false;
                    using (_client)
                    using (_client.Client)
                    using (_client.GetStream())
                    {
                        _client?.Client?.Shutdown(SocketShutdown.Both);
                        _client?.Client?.Disconnect(false);
                    }
                }
            }
            finally
            {
                // Runs even if shutdown throws, so decoding state and the queue are reset
                // regardless.
                clear();
                _traceBufferStarted = false;
            }
        }

        #endregion TcpClient

        #region TraceBuffer Server Methods

        /// <summary>
        /// Enables streaming on the server; does nothing if already started.
        /// </summary>
        public void Start()
        {
            if (!_traceBufferStarted)
            {
                // Checks the socket's own state, not the Connected property.
                if (!_client.Connected)
                {
                    throw new NotConnectedException("Connection to trace buffer server not established!");
                }

                // Starts from an empty queue and fresh timestamp state, so data left from before a
                // Stop is dropped.
                clear();

                // Set before EnableRead is sent, so the reader forwards trace bytes arriving right
                // after the command; reverted if the command fails.
                _traceBufferStarted = true;
                try
                {
                    writeCommand(TraceCommandCode.EnableRead);
                }
                catch (Exception)
                {
                    _traceBufferStarted = false;
                    throw;
                }
            }
        }

        /// <summary>
        /// Disables streaming; the server must acknowledge within 2000 ms, otherwise a
        /// TimeoutException is thrown and the started flag stays set.
        /// </summary>
        public void Stop()
        {
            if (!_client.Connected)
            {
                throw new NotConnectedException("Connection to trace buffer server not established!");
            }

            writeCommand(TraceCommandCode.DisableRead);
            // Outside command responses the reader now drops incoming bytes.
            _traceBufferStarted = false;
        } 

        /// <summary>
        /// Restarts a running trace, which through Start empties the local queue; a stopped client
        /// is left as it is.
        /// </summary>
        public void Clear()
        {
            if (_traceBufferStarted)
            {
                Stop();
                Start();
            }
        }

        /// <summary>
        /// Sends GetConfig and decodes the response payload into the four event configuration
        /// registers.
        /// </summary>
        public TraceBufferConfig GetConfig()
        {
            if (!_client.Connected)
            {
                throw new NotConnectedException("Connection to trace buffer server not established!");
            }

            var response = writeCommand(TraceCommandCode.GetConfig, null, true);
            uint ioEvents, positionEvents, powerEvents, controlEvents;
            // ConfigValuesFromByte needs at least 13 payload bytes; with fewer than 17,
            // powerEvents comes back 0.
            TraceBufferLib.ConfigValuesFromByte(response, out ioEvents, out positionEvents, out powerEvents, out controlEvents);
            return new TraceBufferConfig {
                IOEvents        = TraceBufferConfig0.FromRegValue(ioEvents),
                PositionEvents  = TraceBufferConfig1.FromRegValue(positionEvents),
                PowerEvents     = TraceBufferConfig2.FromRegValue(powerEvents),
                ControlEvents   = TraceBufferConfig3.FromRegValue(controlEvents),
            };
        }

        /// <summary>
        /// Packs the four register values into the 17-byte SetConfig payload and waits for the
        /// acknowledgement.
        /// </summary>
        public void SetConfig(TraceBufferConfig config)
        {
            if (!_client.Connected)
            {
                throw new NotConnectedException("Connection to trace buffer server not established!");
            }

            writeCommand(TraceCommandCode.SetConfig, TraceBufferLib.ConfigValuesToByte(config.IOEvents.ToRegValue(), config.PositionEvents.ToRegValue(), config.PowerEvents.ToRegValue(), config.ControlEvents.ToRegValue()));
        }

        /// <summary>
        /// Builds a 19-byte control message (header byte, command byte and 17 payload bytes, zero
        /// when payload is null), sends it and blocks until the reader thread reports the response,
        /// returning its payload when expectResponse is set.
        /// </summary>
        private byte[] writeCommand(TraceCommandCode command, byte[] payload = null, bool expectResponse = false)
        {
            lock (_writeLock)
            {
                byte[] command_package = new byte[TraceBufferLib.ControlMessageLength];
                command_package[0] = (byte)TraceCommandCode.MessageHeader;
                command_package[1] = (byte)command;

                if (payload!=null)
                {
                    // Any payload must fill exactly the 17 bytes after header and command.
                    if (payload.Length != TraceBufferLib.RequestPayloadLength)
                    {
                        throw new ArgumentException("Illegal number of payload bytes!");
                    }
                    Array.Copy(payload, 0, command_package, 2, payload.Length);
                }

                // The flag is set and the message written while this thread holds _responseLock,
                // and Monitor.Wait releases it; the reader needs this lock to pulse, so it cannot
                // pulse before this thread waits and a fast response is not missed.
                lock (_responseLock)
                {
                    _waitForResponse = true;
                    lock (_writetLock)
                    {
                        _client.GetStream().Write(command_package, 0, TraceBufferLib.ControlMessageLength);
                    }
                    // Waits at most 2000 ms regardless of ReadTimeout; clearing the flag on
                    // timeout returns the reader to plain forwarding.
                    if (!Monitor.Wait(_responseLock, 2000))
                    {
                        _waitForResponse = false;
                        throw new TimeoutException("Could not receive a response from the trace buffer server within 2000ms");
                    }
                    if (expectResponse)
                    {
                        // Takes the payload and resets the field so a later command cannot see a
                        // stale response.
                        byte[] result = _responseMessage;
                        _responseMessage = null;
                        if (result == null)
                        {
                            throw new ArgumentException("Expected a response message but received nothing!");
                        }
                        return result;
                    } else
                    {
                        return null;
                    }

                }

            }
        }

        /// <summary>
        /// Fills buffer[index..index+count) with up to count decoded events and returns how many
        /// were written, in three stages: held-back sub-events, then the rest of a partly decoded
        /// chunk, then new chunks from the queue.
        /// </summary>
        public int TryRead(TraceEvent[] buffer, int index, int count)
        {
            if (!Connected)
            {
                throw new NotConnectedException("No connection to trace buffer server established.");
            }

            if (buffer == null)
            {
                throw new NullReferenceException("buffer may not be null");
            }
            if ((index + count) > buffer.Length)
            {
                throw new IndexOutOfRangeException($"Size of buffer is {buffer.Length} but index+count is {index + count}");
            }

            int result = 0;
            // Held-back events come first to keep order. Example: with 5 held and count 3, it
            // copies 3, moves the other 2 to the front and leaves _remainingEventsPos at 2.
            if (_remainingEventsPos > 0)
            {
                int i;
                for (i=0;i < _remainingEventsPos && count > 0; i++, count--)
                {
                    buffer[index++] = _remainingEvents[i];
                    _remainingEvents[i] = null;
                }
                result += i;

                if (i < _remainingEventsPos)
                {
                    int j = 0;
                    while (i < _remainingEventsPos)
                    {
                        _remainingEvents[j] = _remainingEvents[i];
                        _remainingEvents[i] = null;
                        i++;
                        j++;
                    }
                    _remainingEventsPos = j;
                } else
                {
                    _remainingEventsPos = 0;
                }

                // The caller's space is used up by held-back events alone.
                if (count == 0)
                {
                    return result;
                }

            }

            // Resumes a chunk that an earlier call left because the caller's array was full.
            if ((_activeBuffer != null) && (_activeBufferPos < _activeBuffer.Length))
            {
                int read = splitAndUnpack(buffer, index, count);
                index  += read;
                count  -= read;
                result += read;
            }

            // Remaining wait in milliseconds; the stopwatch measures each wait so the total stays
            // within ReadTimeout.
            long timeoutMs = ReadTimeout;
            var sw = new Stopwatch();
            sw.Start();
            // Keeps taking chunks while space remains and a chunk arrives, or while nothing has
            // been decoded yet and time is left (or ReadTimeout is negative); a failed TryTake
            // leaves _activeBuffer null.
            while (count > 0 && (_rawTracePackets.TryTake(out _activeBuffer, (int)timeoutMs) || (result == 0 && (ReadTimeout < 0 || timeoutMs > 0))))
            {

                // Null after a timed-out TryTake; a chunk may also decode to zero events, e.g. one
                // holding only a TimerOverflow word or part of a word.
                if (_activeBuffer != null)
                {
                    int read = splitAndUnpack(buffer, index, count);
                    index  += read;
                    count  -= read;
                    result += read;

                }
                sw.Stop();
                // Once something is decoded the timeout drops to 0, so further chunks are taken
                // only if they are already queued.
                if (result > 0)
                {
                    timeoutMs = 0;
                }
                else if (ReadTimeout >= 0)
                {
                    // Example: with ReadTimeout 10000, a TryTake that times out after 10000 ms
                    // leaves 0, which ends the loop through its condition; a negative remainder
                    // breaks out at once.
                    timeoutMs -= sw.ElapsedMilliseconds;
                    if (timeoutMs < 0)
                    {
                        break;
                    }
                    sw.Restart();
                }
            }

            return result;
        }

        /// <summary>
        /// Works like TryRead but treats zero events as an error, except when ReadTimeout is 0,
        /// where an empty result is a normal poll.
        /// </summary>
        public int Read(TraceEvent[] buffer, int index, int count)
        {
            int read = TryRead(buffer, index, count);
            if (read > 0 || ReadTimeout == 0)
            {
                return read;
            } else
            {
                throw new TimeoutException($"Nothing received from trace buffer server within the specified timeout of {ReadTimeout}ms");
            }
        }

        /// <summary>
        /// Reads until the event with label endLabel and returns the events from startLabel on,
        /// ordered by timestamp, with Time made relative to the start label; blocks as Read does
        /// and lets its TimeoutException through.
        /// </summary>
        public List<TraceEvent> Acquire(ushort startLabel, ushort endLabel)
        {
            // Reads up to 4096 events at a time; entries taken into events are set to null in this
            // array.
            var buffer       = new TraceEvent[4096];
            long debugcount  = 0;
            var events       = new List<TraceEvent>();
            double startTime = 0;
            double endTime   = 0;
            bool startLabelSeen = false;
            bool endLabelSeen = false;



            do
            {
                // Index of the last event before this read; count + 1 is where the new events
                // begin for reSort.
                int count        = events.Count - 1;
                int readCount    = 0;
                if ((readCount=Read(buffer, 0, 4096)) > 0)
                {
                    for (int i = 0; i < readCount; i++)
                    {
                        debugcount++;
                        if (buffer[i].EventType == TraceEventType.Label)
                        {

                            // Label values are compared on their low 16 bits; a repeated start
                            // label moves the start time again.
                            if ((ushort)buffer[i].Value == startLabel)
                            {
                                startTime = buffer[i].Time;
                                startLabelSeen = true;
                                buffer[i] = null;
                                continue;
                            }
                            else if ((ushort)buffer[i].Value == endLabel)
                            {
                                // An end label that arrives before any start label is an error.
                                if (!startLabelSeen)
                                {
                                    throw new ArgumentException("Expected start label but got end label!");
                                }
                                // Events up to 1 µs after the end label are still kept, since Time
                                // is in microseconds.
                                endTime = buffer[i].Time + 1;
                                endLabelSeen = true;
                                buffer[i] = null;
                                continue;
                            }
                        }

                        // Events before the start label are skipped.
                        if (startLabelSeen)
                        {
                            // Once the end label is seen, the first event later than endTime ends
                            // the scan of this block, and the do loop then ends.
                            if (endLabelSeen && (endTime < buffer[i].Time))
                            {
                                break;
                            }
                            // Time becomes microseconds since the start label; Timestamp stays
                            // absolute.
                            buffer[i].Time -= startTime;
                            events.Add(buffer[i]);
                            buffer[i] = null;
                        }
                    }

                    // New events may start earlier than the last stored ones, so the seam between
                    // old and new is re-sorted.
                    if (readCount > 0)
                        reSort(events, count + 1);
                }

            } while (!endLabelSeen);

            return events;
        }

        #endregion TraceBuffer Server Methods

        #region Private Methods

        /// <summary>
        /// Read all bytes in the stream, detect command responses and forward trace buffer output to the trace packet queue
        /// </summary>
        private void reader()
        {
            // Reused for every socket read; only copies of the bytes are queued.
            byte[] buffer = new byte[_bufferSize];
            if (buffer == null)
            {
                throw new OutOfMemoryException("Trace buffer reader unable to allocate enough memory!");
            }

            try
            {
                // The reader owns the TcpClient, its socket and stream and disposes them when it
                // exits.
                using (_client)
                using (_client.Client)
                using (_client.GetStream())
                {
                    try
                    {
                        while (Connected)
                        {
                            // Blocks until data arrives; 0 bytes means the server closed the
                            // connection.
                            int read = _client.GetStream().Read(buffer, 0, _bufferSize);
                            if (read > 0)
                            {
                                // While a command waits, the chunk is scanned for a response
                                // frame: four MessageHeader bytes, a length byte, that many
                                // payload bytes and two EoR bytes.
                                if (_waitForResponse)
                                {
                                    int responseStart = 0;
                                    int responseEnd = 0;
                                    int responseEoR = 0;
                                    int searchIndex = 0;
                                    bool foundResponse = false;

                                    while (_waitForResponse)
                                    {
                                        // A responseStart above 0 means a header was cut off; the
                                        // scan then resumes at searchIndex instead of restarting.
                                        if (responseStart <= 0)
                                        {
                                            responseStart = 0;
                                            responseEnd = 0;
                                            responseEoR = 0;
                                            searchIndex = 0;
                                        }
                                        _responseMessage = null;
                                        for (; searchIndex < read; searchIndex++)
                                        {
                                            // responseStart counts consecutive MessageHeader
                                            // bytes; any other byte resets it.
                                            if (buffer[searchIndex] == (byte)TraceCommandCode.MessageHeader)
                                            {
                                                responseStart++;
                                            }
                                            else
                                            {
                                                responseStart = 0;
                                            }
                                            if (responseStart == TraceBufferLib.ResponseHeaderLength)
                                            {
                                                // Index of the first header byte, which equals the
                                                // number of trace bytes that precede the response.
                                                responseEnd = searchIndex - (TraceBufferLib.ResponseHeaderLength - 1);
                                                // The length byte and, for an empty payload, both
                                                // EoR bytes must already be in the buffer.
                                                if ((searchIndex + 3) < read)
                                                {
                                                    int responsePayloadLength = buffer[searchIndex + 1];
                                                    if (responsePayloadLength > 0)
                                                    {
                                                        //the rest of the message is not received yet, read more bytes and check this header again
                                                        if ((searchIndex + 3 + responsePayloadLength) >= read)
                                                        {
                                                            // Incomplete frame: responseStart is set to 3 and
                                                            // searchIndex stays on the fourth header byte, so
                                                            // after more bytes are read that byte counts again
                                                            // as the fourth and the frame is checked anew.
                                                            responseStart = TraceBufferLib.ResponseHeaderLength - 1;
                                                            break;
                                                        }
                                                        byte[] payload = new byte[responsePayloadLength];
                                                        Array.Copy(buffer, searchIndex + 2, payload, 0, responsePayloadLength);
                                                        //if a proper response is detected the EoR have to be directly after the payload
                                                        if (buffer[searchIndex + responsePayloadLength + 2] == (byte)TraceCommandCode.EoR &&
                                                            buffer[searchIndex + responsePayloadLength + 3] == (byte)TraceCommandCode.EoR)
                                                        {
                                                            // First index after the second EoR, where trace data
                                                            // resumes. Example: a header ending at 10 with 2
                                                            // payload bytes puts the payload at 12–13, the EoR
                                                            // bytes at 14–15, and this at 16.
                                                            responseEoR = searchIndex + responsePayloadLength + 3 + 1;
                                                            foundResponse = true;
                                                            _responseMessage = payload;
                                                            break;

                                                        }
                                                    } else
                                                    {
                                                        // Empty payload: the EoR bytes follow the length
                                                        // byte directly and _responseMessage stays null.
                                                        if (buffer[searchIndex + 2] == (byte)TraceCommandCode.EoR && buffer[searchIndex + 3] == (byte)TraceCommandCode.EoR)
                                                        {
                                                            responseEoR = searchIndex + 3 + 1;
                                                            foundResponse = true;
                                                            break;
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    // Not even the length byte has arrived; the same
                                                    // re-check mechanism as for an incomplete payload
                                                    // applies.
                                                    responseStart = TraceBufferLib.ResponseHeaderLength - 1;
                                                    break;
                                                }
                                            }
                                        }
                                        if (foundResponse)
                                        {
                                            responseStart = 0;
                                            // Taken under the lock writeCommand waits on; PulseAll
                                            // wakes it once this thread leaves the lock.
                                            lock (_responseLock)
                                            {
                                                _waitForResponse = false;
                                                Monitor.PulseAll(_responseLock);
                                                // Trace bytes before and after the frame are queued
                                                // in stream order as two chunks, whether or not
                                                // tracing is started.
                                                if (responseEnd > 0)
                                                {
                                                    byte[] tempBuffer = new byte[responseEnd];
                                                    Array.Copy(buffer, tempBuffer, responseEnd);
                                                    _rawTracePackets.Add(tempBuffer);
                                                }
                                                if (responseEoR < read)
                                                {
                                                    byte[] tempBuffer = new byte[read - responseEoR];
                                                    Array.Copy(buffer, responseEoR, tempBuffer, 0, tempBuffer.Length);
                                                    _rawTracePackets.Add(tempBuffer);
                                                }

                                            }
                                            // At most one response is taken per wait.
                                            break;
                                        }
                                        else if (responseStart > 0)
                                        {
                                            // Room only needs to be made when the buffer is full;
                                            // otherwise more bytes are appended after the current
                                            // ones.
                                            if (read == _bufferSize)
                                            {
                                                // The buffer is full, so the trace data before the
                                                // header is queued and the header moved to the front.
                                                int headerStart = searchIndex - responseStart;
                                                // Example: read 16384 with two header bytes at
                                                // 16382–16383 gives headerStart 16382, so 16382
                                                // bytes are queued and the two header bytes move to
                                                // positions 0–1.
                                                if (headerStart > 0)
                                                {
                                                    byte[] tempBuffer = new byte[headerStart];
                                                    Array.Copy(buffer, tempBuffer, headerStart);
                                                    _rawTracePackets.Add(tempBuffer);
                                                    Array.Copy(buffer, headerStart, buffer, 0, read - headerStart);
                                                    read -= headerStart;
                                                    searchIndex -= headerStart;
                                                }
                                            }
                                            // Appends to the buffer so a header split across reads
                                            // is seen whole.
                                            read += _client.GetStream().Read(buffer, read, _bufferSize - read);
                                        }
                                        else
                                        {
                                            // No header in this chunk: all of it is trace data,
                                            // and the next chunk replaces the buffer.
                                            byte[] tempBuffer = new byte[read];
                                            Array.Copy(buffer, tempBuffer, read);
                                            _rawTracePackets.Add(tempBuffer);
                                            read = _client.GetStream().Read(buffer, 0, _bufferSize);
                                        }
                                    }
                                    // Reached when writeCommand timed out and cleared the flag;
                                    // the bytes held are queued as trace data.
                                    if (!foundResponse)
                                    {
                                        byte[] tempBuffer = new byte[read];
                                        Array.Copy(buffer, tempBuffer, read);
                                        _rawTracePackets.Add(tempBuffer);                                    
                                    }
                                }
                                else if (_traceBufferStarted)
                                {
                                    // Without a pending command, bytes are queued only while
                                    // tracing is started and dropped otherwise.
                                    byte[] tempBuffer = new byte[read];
                                    Array.Copy(buffer, tempBuffer, read);
                                    _rawTracePackets.Add(tempBuffer);
                                    
                                }

                                
                            }
                            else // socket closed
                            {
                                // Closed socket: thrown to leave the loop through the finally
                                // block below.
                                throw new SocketException();
                            }
                        }
                    }
                    finally
                    {
                        // Also runs when the server closes the socket or a read fails, so
                        // Connected turns false and later TryRead calls throw
                        // NotConnectedException.
                        lock (_socketLock)
                        {
                            if (Connected)
                            {
                                Connected = false;
                                _client?.Client?.Shutdown(SocketShutdown.Both);
                                _client?.Client?.Disconnect(false);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                if (Connected)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Process buffered bytes and copy TraceEvents to provided output buffer
        /// </summary>
        /// <param name="eventBuffer">output buffer to which events are written</param>
        /// <param name="index">array index in output buffer from which events are written</param>
        /// <param name="count">number of events to write</param>
        /// <returns>number of events written in output buffer</returns>
        private int splitAndUnpack(TraceEvent[] eventBuffer, int index, int count)
        {
            //bytes in buffer need to be handled as 64-bit values, but each buffer element must be interpreted as 8-bit values!
            int startIndex       = index;
            // Exclusive end of the caller's range.
            int end_index        = index + count;
            int numEventsWritten = 0;

            // continue computations from last call
            if (_partShift > 0)
            {
                // A pending partial word may only be completed at the start of a fresh chunk.
                if (_activeBufferPos != 0)
                {
                    throw new InvalidOperationException("Error while parsing TraceBuffer data!");
                }

                // copy remaining bytes of previous packet (if any)
                while (_partShift <=56)
                {
                    // Fills the missing high bytes from the new chunk until all 8 are present.
                    // Example: with 5 bytes held (_partShift 40), it takes 3 new bytes, leaving
                    // _activeBufferPos at 3.
                    _partValue |= ((ulong)_activeBuffer[_activeBufferPos++] << _partShift);
                    _partShift += 8;
                }

                bool overflow;
                var evt=processEvent(_partValue, out overflow);
                if (evt != null)
                {
                    numEventsWritten = unpackEvents(evt, eventBuffer, ref index, end_index);
                }
                // The partial-word state is consumed whether or not the word produced events.
                _partValue = 0;
                _partShift = 0;
                if (index == end_index)
                {
                    return numEventsWritten;           // output buffer is full return processed packets
                }

                // Inside the loop _activeBufferPos marks the end of the word being read, so that
                // word spans bytes pos-8 to pos-1; between calls it holds the number of bytes
                // already consumed.
                _activeBufferPos += 8;
            }
            else
            {
                _activeBufferPos += 8;
            }

            // split all bytes within the active buffer to 64 bit values and process each of them after each other
            while (_activeBufferPos <= _activeBuffer.Length)
            {
                bool overflow;
                // Bytes are assembled little-endian: the lowest address is the least significant
                // byte.
                var evt = processEvent(
                    ((ulong)_activeBuffer[_activeBufferPos-1]<<56) | ((ulong)_activeBuffer[_activeBufferPos - 2] << 48) | ((ulong)_activeBuffer[_activeBufferPos - 3] << 40) | ((ulong)_activeBuffer[_activeBufferPos - 4] << 32) |
                    ((ulong)_activeBuffer[_activeBufferPos-5]<<24) | ((ulong)_activeBuffer[_activeBufferPos-6]<<16) | ((ulong)_activeBuffer[_activeBufferPos-7]<< 8) | _activeBuffer[_activeBufferPos-8]
                    , out overflow);
                if (evt != null)
                {
                    int count_k;
                    // A wrap was detected: events already written in this call that are not
                    // earlier than the new event are moved back by the difference between the
                    // current and previous period base, and their Time is recomputed.
                    if (overflow && numEventsWritten > 0)
                    {
                        for (int k = index - 1; k >= startIndex; k--)
                        {
                            if (eventBuffer[k].Timestamp < evt.Timestamp)
                                break;
                            eventBuffer[k].Timestamp -= _timestamp - _lastTimestamp;
                            eventBuffer[k].Time = TickToMicroSecond(eventBuffer[k].Timestamp - _firstTime);
                        }
                    }
                    // If the new event is earlier than the last written one, the range written in
                    // this call is re-sorted after unpacking.
                    if (numEventsWritten > 0 && eventBuffer[index - 1].Timestamp > evt.Timestamp)
                    {
                        count_k = 1;
                    }
                    else
                    {
                        count_k = 0;
                    }
                    var writtenEvents = unpackEvents(evt, eventBuffer, ref index, end_index);
                    if (count_k == 1)
                    {
                        reSort(eventBuffer, startIndex, index, writtenEvents);
                    }

                    numEventsWritten += writtenEvents;
                    // Stops when the caller's array is full but bytes remain; if the chunk is also
                    // used up, the tail handling below still runs and releases it.
                    if ((index == end_index) && (_activeBufferPos < _activeBuffer.Length))
                    {
                        return numEventsWritten; // output buffer is full return processed packets
                    }
                }

                _activeBufferPos += 8;
            }
            // Fewer than 8 bytes are left over; they are kept in _partValue for the next chunk.
            // Example: a 13-byte chunk leaves bytes 8–12, so _partShift ends at 40.
            if (_activeBufferPos-8 < _activeBuffer.Length)
            {
                _partValue = 0;
                for (int i = _activeBufferPos-8; i < _activeBuffer.Length; i++)
                {
                    _partValue |= ((ulong)_activeBuffer[i]<<_partShift);
                    _partShift += 8;
                }
            }

            // The chunk is fully consumed, so the next call needs a new one from the queue.
            _activeBuffer = null;
            _activeBufferPos = 0;

            return numEventsWritten;
        }

        /// <summary>
        /// Restores timestamp order after new events were appended at [end - count, end), then
        /// swaps held-back sub-events that are earlier than the array's last entry into the array.
        /// </summary>
        private void reSort(TraceEvent[] eventBuffer, int start, int end, int count)
        {
            int event_start = end - count;
            for (int i = event_start - 1; i >= start; i--)
            {
                // Narrows the range to sort to begin at the last older event not later than the
                // first new one; if none qualifies, sorting starts at start.
                if (eventBuffer[i].Timestamp <= eventBuffer[event_start].Timestamp)
                {
                    start = i;
                    break;
                }
            }

            Array.Sort(eventBuffer, start, end - start, new TraceEventComparer());

            //check remaining events from last reads
            if (_remainingEventsPos > 0)
            {
                int j = 0;
                for (; j < _remainingEventsPos; j++)
                {
                    // A held-back event earlier than the last written one trades places with it,
                    // and a single backward pass moves the swapped-in event down toward its
                    // position.
                    if(_remainingEvents[j].Timestamp < eventBuffer[end - 1].Timestamp)
                    {
                        var tmp = _remainingEvents[j];
                        _remainingEvents[j] = eventBuffer[end - 1];
                        eventBuffer[end - 1] = tmp;
                        for (int i = end-2; i > start; i--)
                        {
                            if (eventBuffer[i].Timestamp > eventBuffer[i+1].Timestamp)
                            {
                                tmp = eventBuffer[i+1];
                                eventBuffer[i+1] = eventBuffer[i];
                                eventBuffer[i] = tmp;
                            }
                        }
                    }
                }
                // After the loop j equals _remainingEventsPos, so all held-back events are put
                // back in order.
                if (j > 1)
                {
                    Array.Sort(_remainingEvents,0,j, new TraceEventComparer());
                }
            }
        }

        /// <summary>
        /// Merges the events appended at firstNew into the ordered list by sorting only the
        /// overlap. Example: 10, 20, 30 with new 25, 28, 40 gives the range 2 to 5, sorted to 10,
        /// 20, 25, 28, 30, 40.
        /// </summary>
        private void reSort(List<TraceEvent> events,int firstNew)
        {
            // Nothing before the new events, or nothing new, so there is no seam to fix.
            if ((firstNew - 1) < 0 || firstNew == events.Count)
            {
                return;
            }
            int startIndex = firstNew - 1;

            int tmp_index = 0;
            int reSortEnd = events.Count;

            // tmp_index becomes the first old position whose event is not earlier than the first
            // new event, or 0 if there is none.
            for (int i = startIndex; i >= 0; i--)
            {
                if (events[i].Timestamp < events[firstNew].Timestamp)
                {
                    tmp_index = i + 1;
                    break;
                }
            }
            // If that position is firstNew itself, the new block already follows the old one.
            if (firstNew != tmp_index)
            {
                for (int i = firstNew; i < events.Count; i++)
                {
                    // reSortEnd becomes the position of the first new event later than the last
                    // old one, or the list end.
                    if (events[i].Timestamp > events[startIndex].Timestamp)
                    {
                        reSortEnd = i;
                        break;
                    }
                }
                events.Sort(tmp_index, reSortEnd - tmp_index, new TraceEventComparer());
            }
        }

        /// <summary>
        /// Turns one 64-bit word into an event with absolute Timestamp and Time, or updates the
        /// period base and returns null for a TimerOverflow word; overflow reports that the raw
        /// timestamp went back by more than 32 ticks since the last event.
        /// </summary>
        private TraceEvent processEvent(ulong value, out bool overflow)
        {
            var evt = createPackedEvent(value);
            if (evt.EventType == TraceEventType.TimerOverflow)
            {
                //beginning of new overflow circle next package will contain first events after overflow
                _lastTime = 0;
                //store timestamp before overflow
                _lastTimestamp = _timestamp;
                //set new timestamp to the counted overflow timestamp times the length of an overflow
                _timestamp = (ulong)evt.Value << 24;
                // A zero point recorded as a raw 24-bit value is rebased into the period just
                // before the new base: new base minus 2^24 plus the raw value.
                if (_firstTime != 0 && _firstTime <= _timestampMask)
                {
                    _firstTime = (_timestamp - (_timestampMask + 1)) + _firstTime;
                }
                overflow = false;
                return null;
            }
            //id pack with direct timestamp adapt the timestamp to the position
            evt.Timestamp += (ulong)(_numPayloadBits - getNumberOfBits(evt.EventType));
            // Example: a last raw value of 0xFFFFF0 followed by 0x000010 differs by far more than
            // 32, so overflow is set.
            overflow = _lastTime > evt.Timestamp && (_lastTime - evt.Timestamp) > 32;
            _lastTime = evt.Timestamp;
            // Absolute timestamp equals the period base plus the in-period value.
            evt.Timestamp = _timestamp + evt.Timestamp;
            // The first event becomes the zero point of Time.
            if (_firstTime == 0)
            {
                _firstTime = evt.Timestamp;
            }
            // Example: 128 ticks after the zero point gives a Time of 2.0.
            evt.Time = TickToMicroSecond(evt.Timestamp - _firstTime);
            return evt;
        }

        /// <summary>
        /// Splits a word into bits 0–23 raw timestamp, bits 24–30 type, bit 31 overflow flag and
        /// bits 32–63 payload. Example: 0x0000_0005_0300_0010 gives timestamp 16, type byte 3, flag
        /// false and value 5.
        /// </summary>
        private TraceEvent createPackedEvent(ulong value)
        {
            return new TraceEvent
            {
                Timestamp = (uint)(value & _timestampMask),
                EventType = (TraceEventType)(byte)((value & _eventTypeMask) >> _eventTypeShift),
                Overflow  = ((value & _overflowMask) != 0),
                Value     = (int)(value >> _payloadShift),
            };
        }

        /// <summary>
        /// Writes the events encoded in one word to outBuffer at index, advancing index, and
        /// returns how many it wrote there; sub-events past maxIndex go to _remainingEvents
        /// instead.
        /// </summary>
        private int unpackEvents(TraceEvent packedEvent,TraceEvent[] outBuffer,ref int index,int maxIndex)
        {
            int events = 0;
            // Each call starts the held-back list anew.
            _remainingEventsPos = 0;
            int shift_count = _numPayloadBits;

            int numBits = getNumberOfBits(packedEvent.EventType);

            // A 32-bit type carries one value and is written as it is.
            if (numBits == _numPayloadBits)
            {
                outBuffer[index++] = packedEvent;
                events++;
                return events;
            }
            
            var eventPos = _numPayloadBits - numBits;     // shift for retrieving next encoded subevent;
            var retValue = (uint)packedEvent.Value;
            var currentTimestamp = packedEvent.Timestamp;
            var currentTime = packedEvent.Time;
            var currentOverflow = packedEvent.Overflow;

            // Selects the top numBits bits; the value is shifted left each round, so sub-values
            // are read most significant first.
            var mask = (uint)((1L << numBits) - 1) << eventPos;

            // Starts at a value no sub-value can reach, so the first sub-value is always written.
            uint lastResult = 0xffffffff;            
            do
            {
                uint current = (retValue & mask) >> eventPos;
                // Only changes are written. Example: an 8-bit type with payload 0x11112233 yields
                // 0x11 at T, 0x22 at T+2 and 0x33 at T+3.
                if (current != lastResult)
                {
                    var newE = new TraceEvent()
                    {
                        Value = (int) current,
                        Timestamp = currentTimestamp,
                        Time = currentTime,
                        Overflow = currentOverflow,
                        EventType = packedEvent.EventType
                    };

                    if (index < maxIndex) {
                        outBuffer[index++] = newE;
                        events++;
                    }
                    else
                    {
                        _remainingEvents[_remainingEventsPos++] = newE;                        
                    }

                    // A label yields only its first 16-bit value.
                    if (packedEvent.EventType == TraceEventType.Label)
                        break;
                }
                retValue = retValue << numBits;

                // Each later sub-value lies one tick (1/64 µs) further on, and only the first
                // keeps the overflow flag.
                currentTimestamp++;
                currentTime += _TicksPerMicroSecond;
                currentOverflow = false;
                lastResult = current;

                // Runs 32 / numBits rounds, e.g. 32 for 1-bit types.
                shift_count -= numBits;            
            } while (shift_count>0);

            return events;
        }

        /// <summary>
        /// Returns the width in bits of one value for each event type: 32 means one value per word,
        /// smaller widths pack 32 / width values; any other type throws NotSupportedException,
        /// which reaches the caller of TryRead.
        /// </summary>
        private static int getNumberOfBits(TraceEventType type)
        {
            switch (type)
            {
                case TraceEventType.Head0TxX:
                case TraceEventType.Head0TxY:
                case TraceEventType.Head0TxZ:
                case TraceEventType.Head0RxX:
                case TraceEventType.Head0RxY:
                case TraceEventType.Head0RxZ:
                case TraceEventType.Head1TxX:
                case TraceEventType.Head1TxY:
                case TraceEventType.Head1TxZ:
                case TraceEventType.Head1RxX:
                case TraceEventType.Head1RxY:
                case TraceEventType.Head1RxZ:

                case TraceEventType.Spi0Rx:
                case TraceEventType.Spi1Rx:
                case TraceEventType.Spi2Rx:
                case TraceEventType.Spi3Rx:
                case TraceEventType.IOEvents:
                case TraceEventType.PositionEvents:
                case TraceEventType.ControlEvents:
                    return 32;

                case TraceEventType.PortA:
                case TraceEventType.PortB:
                case TraceEventType.PortC:
                case TraceEventType.PortDLow:
                case TraceEventType.PortELow:
                case TraceEventType.Dac0:
                case TraceEventType.Dac1:
                case TraceEventType.LaserPower16:
                case TraceEventType.LaserPower0_16:
                case TraceEventType.LaserPower1_16:
                    return 16;
                case TraceEventType.Label:
                    //fast solution to handle label bit length
                    return 16;


                case TraceEventType.PortDHigh:
                case TraceEventType.PortEHigh:
                case TraceEventType.LaserPower8:
                case TraceEventType.LaserPower0_8:
                case TraceEventType.LaserPower1_8:
                    return 8;
                case TraceEventType.PortLaserOut:
                case TraceEventType.LaserPower4:
                case TraceEventType.LaserPower0_4:
                case TraceEventType.LaserPower1_4:
                    return 4;
                case TraceEventType.PortLaserIn:
                case TraceEventType.LaserPower2:
                case TraceEventType.LaserPower0_2:
                case TraceEventType.LaserPower1_2:
                    return 2;
                case TraceEventType.PortLaserIn0:
                case TraceEventType.PortLaserIn1:
                case TraceEventType.PortLaserOut0:
                case TraceEventType.PortLaserOut1:
                case TraceEventType.PortLaserOut2:
                case TraceEventType.LaserPower1:
                case TraceEventType.Fps:
                case TraceEventType.Gate:
                case TraceEventType.Lm:
                case TraceEventType.LaserTriggered:
                case TraceEventType.StartMark:
                case TraceEventType.AbortMark:

                case TraceEventType.LaserPower0_1:
                case TraceEventType.LaserPower1_1:
                case TraceEventType.Quadrature0I:
                case TraceEventType.Quadrature0A:
                case TraceEventType.Quadrature0B:
                case TraceEventType.Quadrature1I:
                case TraceEventType.Quadrature1A:
                case TraceEventType.Quadrature1B:
                    return 1;
                default:
                    throw new NotSupportedException($"TraceEventType {type} not supported!");
            }
        }

        #endregion Private Methods

        #region Static Methods
        /// <summary>
        /// Group TraceEvents by timestamp into a dictionary
        /// </summary>
        /// <param name="events">the events to group</param>
        /// <returns></returns>
        public static Dictionary<ulong, List<TraceEvent>> ToGroup(IEnumerable<TraceEvent> events)
        {
            // Groups by absolute Timestamp, keeping input order within each list.
            var result = new Dictionary<ulong, List<TraceEvent>>();
            foreach(var event_x in events)
            {
                var key = event_x.Timestamp; 
                if (!result.ContainsKey(key))
                {
                    result.Add(key, new List<TraceEvent>());
                }
                result[key].Add(event_x);
            }
            return result;
        }

        /// <summary>
        /// Like ToGroup but keyed by type inside each timestamp; two events of the same type at the
        /// same timestamp make Dictionary.Add throw ArgumentException.
        /// </summary>
        public static Dictionary<ulong, Dictionary<TraceEventType, TraceEvent>> ToEventGroup(IEnumerable<TraceEvent> events)
        {
            var result = new Dictionary<ulong, Dictionary<TraceEventType, TraceEvent>>();
            foreach (var event_x in events)
            {
                var key = event_x.Timestamp;
                if (!result.ContainsKey(key))
                {
                    result.Add(key, new Dictionary<TraceEventType, TraceEvent>());
                }
                result[key].Add(event_x.EventType, event_x);
            }
            return result;
        }

        /// <summary>
        /// Sign-extends the low 20 bits: when bit 19 is set, bits 19–31 are filled with ones.
        /// Example: 0xFFFFF gives -1, 0x80000 gives -524288, and 0x7FFFF stays 524287.
        /// </summary>
        public static int ToSignedPosition(long value)
        {
            int result = (int)(value & 0x0007_FFFF);
            //if the signed bit is inactive then the value is returned, otherwise the complement is taken.
            return ((value & 0x0008_0000) == 0) ? result : (~result) ^ 0x0007_FFFF;
        }

        /// <summary>
        /// Rewrites Value in place for position event types and leaves other types untouched; X
        /// values are also negated, only for head 0 unless isDualHead is set, then for both heads.
        /// </summary>
        public static void ToSignedPosition(IEnumerable<TraceEvent> traceEvents, bool isDualHead = false)
        {
            if (!isDualHead)
            {
                foreach (var traceEvent in traceEvents)
                {
                    switch (traceEvent.EventType)
                    {
                        case TraceEventType.Head0TxX:
                        case TraceEventType.Head0RxX:
                            traceEvent.Value = -ToSignedPosition(traceEvent.Value);
                            break;
                        case TraceEventType.Head0TxY:
                        case TraceEventType.Head0TxZ:
                        case TraceEventType.Head0RxY:
                        case TraceEventType.Head0RxZ:
                        case TraceEventType.Head1TxX:
                        case TraceEventType.Head1TxY:
                        case TraceEventType.Head1TxZ:
                        case TraceEventType.Head1RxX:
                        case TraceEventType.Head1RxY:
                        case TraceEventType.Head1RxZ:
                            traceEvent.Value = ToSignedPosition(traceEvent.Value);
                            break;
                    }
                }
            } else
            {
                foreach (var traceEvent in traceEvents)
                {
                    switch (traceEvent.EventType)
                    {
                        case TraceEventType.Head0TxX:
                        case TraceEventType.Head0RxX:
                        case TraceEventType.Head1TxX:
                        case TraceEventType.Head1RxX:
                            traceEvent.Value = -ToSignedPosition(traceEvent.Value);
                            break;
                        case TraceEventType.Head0TxY:
                        case TraceEventType.Head0TxZ:
                        case TraceEventType.Head0RxY:
                        case TraceEventType.Head0RxZ:
                        case TraceEventType.Head1TxY:
                        case TraceEventType.Head1TxZ:
                        case TraceEventType.Head1RxY:
                        case TraceEventType.Head1RxZ:
                            traceEvent.Value = ToSignedPosition(traceEvent.Value);
                            break;
                    }
                }
            }

        }

        /// <summary>
        /// Source of every Time value, including the per-tick offsets of unpacked sub-events.
        /// </summary>
        public static double TickToMicroSecond(ulong ticks)
        {
            return ticks * _TicksPerMicroSecond;
        }
        #endregion Static Methods

        #region IDisposable

        /// <summary>
        /// Disconnects only while Connected and ignores errors, so a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (Connected)
            {
                try
                {
                    Disconnect();
                }
                catch (Exception)
                {
                    // on errors (e.g. already closed) simply ingnore
                }
            }
        }

        #endregion IDisposable

        #region TraceEvent Comparer

        /// <summary>
        /// Orders events by Timestamp only; events with equal timestamps compare as equal.
        /// </summary>
        private class TraceEventComparer : IComparer<TraceEvent>
        {
            public int Compare(TraceEvent a, TraceEvent b)
            {
                if (a.Timestamp < b.Timestamp)
                {
                    return -1;
                }
                else
                if (a.Timestamp > b.Timestamp)
                {
                    return +1;
                }
                return 0;
            }
        }

        #endregion TraceEvent Comparer


        /// <summary>
        /// Resets decoding state and replaces the packet queue; _firstTime is reset only in
        /// Connect, not here.
        /// </summary>
        private void clear()
        {
            _timestamp             = 0;
            _lastTimestamp         = 0;
            _lastTime              = 0;
            _partValue             = 0;
            _partShift             = 0;
            // A new queue rather than an emptied one; the reader adds to whichever queue the field
            // refers to at that moment.
            _rawTracePackets       = new BlockingCollection<byte[]>(new ConcurrentQueue<byte[]>());
            _activeBuffer          = null;
            _activeBufferPos       = 0;
            //empty remaining event queue
            _remainingEventsPos    = 0;
        }

    }
}
