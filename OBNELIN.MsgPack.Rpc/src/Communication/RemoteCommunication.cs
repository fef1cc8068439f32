/*
 * Wraps a connected TcpClient for framed packet exchange. Read fills a pooled receive buffer with
 * exactly one packet. It first reads the fixed header, then takes the little-endian body length
 * from its last four bytes and reads the body, growing the buffer when allowed. Write sends a
 * MemoryStream's bytes in chunks no larger than the socket's send buffer, under a lock, so
 * concurrent writers do not interleave. Dispose closes the socket once and returns the receive
 * buffer to the shared pool; after that, Connected reports false.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Math = System.Math;
using NLog;
using OBNELIN.SPICE3.Utils;
using OBNELIN.MsgPack.Rpc.Serialization;


namespace OBNELIN.MsgPack.Rpc.Communication
{
    /// <summary>
    /// Holds the byte array that the receive buffer pool hands out and takes back; Clear zeroes its
    /// contents and Dispose drops the array.
    /// </summary>
    internal class BufferWrapper : IDisposable, IClearable
    {
        private byte[] _buffer;

        internal byte[] Buffer => _buffer;
        internal int Size => _buffer.Length;

        internal BufferWrapper(int bufferSize)
        {
            _buffer = new byte[bufferSize];
        }

        private BufferWrapper() : this(1024 * 1024) {}

        internal void ResizeBuffer(int newSize)
        {
            if (newSize != Buffer.Length)
            {
                byte[] resized = _buffer;
                // Array.Resize keeps the existing bytes up to the smaller length, so data already
                // received stays at the start of the buffer.
                Array.Resize(ref resized, newSize);
                _buffer = resized;
            }
        }

        public void Dispose()
        {
            _buffer = null;
        }

        public void Clear()
        {
            Array.Clear(_buffer, 0, _buffer.Length);
        }
    }

    public class RemotePoint
    {
        public TcpClient RawClient { get; }
        public object ClientInfo { get; set; }

        public RemotePoint(TcpClient client)
        {
            RawClient = client;
        }
    }

    internal sealed class RemoteCommunication : IDisposable
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        private readonly int _bufferSize;
        private readonly bool _constantBufferSize;
        /// <summary>
        /// The pool is static, so every RemoteCommunication draws from the same buffers; a reused
        /// buffer may still have the size a previous owner left, which is why the constructor
        /// resizes it.
        /// </summary>
        private static readonly ObjectPool<BufferWrapper> _receiveBufferPool = new ObjectPool<BufferWrapper>(8, 4);
        internal readonly BufferWrapper ReceiveBuffer;
        internal readonly RemotePoint _client;

        private bool _isDisposed;
        internal bool Connected => !_isDisposed && _client.RawClient.Connected;
        public bool IsDisposed => _isDisposed;

        private readonly object _sendLock = new object();

        internal RemoteCommunication(TcpClient client, int bufferSize, bool constantBufferSize = false)
        {
            _client = new RemotePoint(client);
            ReceiveBuffer = _receiveBufferPool.GetOrCreate();
            if (ReceiveBuffer.Buffer.Length != bufferSize)
            {
                ReceiveBuffer.ResizeBuffer(bufferSize);
            }

            _bufferSize = bufferSize;
            _constantBufferSize = constantBufferSize;
        }

        internal int Read()
        {
            int totalReceived = 0;

            // Without a constant size, an earlier large packet may have grown the buffer, so it is
            // set back to the configured size before each read.
            if (!_constantBufferSize)
            {
                ReceiveBuffer.ResizeBuffer(_bufferSize);
            }

            // Exactly FullHeaderLen bytes are read first; ReadWithRetry may return fewer, so it
            // loops until remaining reaches zero.
            int remaining = Serialization.Packet.FullHeaderLen;

            do
            {
                ReadWithRetry(ReceiveBuffer.Buffer, ref totalReceived, ref remaining);
            } while (remaining > 0);

            //Dissect header and get rest length
            int len = (ReceiveBuffer.Buffer[5] << 24) | (ReceiveBuffer.Buffer[4] << 16) | (ReceiveBuffer.Buffer[3] << 8) | (ReceiveBuffer.Buffer[2] << 0);

            // Bytes 2 to 5 hold the body length with byte 2 lowest, as OutputPacket.Close writes
            // it: for 10 00 00 00 the body is 16 bytes and the packet 22. A set top bit makes len
            // negative, and the upper bound keeps len + FullHeaderLen from overflowing.
            if (len < 0 || len > int.MaxValue - Serialization.Packet.FullHeaderLen)
            {
                throw new InvalidDataException($"Invalid packet length {len} in packet header.");
            }

            int packetSize = len + Serialization.Packet.FullHeaderLen;

            // In constant mode, a packet that does not fit is refused before any of its body is
            // read.
            if (packetSize > ReceiveBuffer.Size && _constantBufferSize)
            {
                throw new IndexOutOfRangeException($"Receive buffer size is {ReceiveBuffer.Size} but packet size is {packetSize}. RPC messages are not allowed to be larger than the buffer size!");
            }

            while (totalReceived < packetSize)
            {
                // The buffer grows only when full, doubling each time but never past packetSize. A
                // 1,000,000-byte buffer and a 3,000,000-byte packet give 2,000,000, then
                // 3,000,000; the long cast keeps the doubling from overflowing int.
                if (totalReceived >= ReceiveBuffer.Size)
                {
                    // Grow the buffer along with the data actually received
                    ReceiveBuffer.ResizeBuffer((int)Math.Min(packetSize, (long)ReceiveBuffer.Size * 2));
                }

                // Each read asks for the smaller of the free buffer space and the rest of the
                // packet, so it never consumes bytes of the next packet.
                int chunk = Math.Min(packetSize, ReceiveBuffer.Size) - totalReceived;
                ReadWithRetry(ReceiveBuffer.Buffer, ref totalReceived, ref chunk);
            }

            log.Trace("Received packet containing {0} bytes", totalReceived);
            return totalReceived;
        }

        /// <summary>
        /// Returns after one successful read, having advanced received and reduced remaining by the
        /// count read.
        /// </summary>
        private int ReadWithRetry(byte[] buffer, ref int received, ref int remaining, [CallerLineNumber] int callerLine = 0)
        {
            int count = 0;
            do
            {
                try
                {
                    if (!_client.RawClient.Connected)
                    {
                        log.Error($"Client disconnected while reading. CallerLine={callerLine}");
                        throw new SocketException((int)SocketError.InvalidArgument);
                    }

                    int iLen = _client.RawClient.GetStream().Read(buffer, received, remaining);
                    // A zero-length read means the peer closed the stream; it is reported as a
                    // connection reset so callers treat it like other disconnects.
                    if (iLen < 1)
                    {
                        throw new SocketException((int)SocketError.ConnectionReset);
                    }

                    received += iLen;
                    remaining -= iLen;

                    return iLen;
                }
                catch (IOException e)
                {
                    //Workaround to ignore spurious connection timeout
                    if (++count < 3 && e.InnerException is SocketException se && se.Message.Contains("Connection timed out"))
                    {
                        // NOTE: SocketException.ErrorCode and SocketException.NativeErrorCode are _not_ identical on Mono!!!
                        log.Error(se, $"Unexpected SocketException in Read(): {se.Message}. Retry #{count}. " +
                            $"SocketErrorCode={se.SocketErrorCode}, " +
                            $"ErrorCode={se.ErrorCode}, " +
                            $"Received={received}, CallerLine={callerLine}");
                    }
                    else
                    {
                        // Reached for any other IOException, or on the third timed-out attempt,
                        // since count allows only two retries; the exception is rethrown to Read's
                        // caller.
                        log.Error(e, "Unexpected IOException in Read(): " + e.Message + ". " +
                        $"Connected={_client.RawClient.Connected}, buffer.Length={buffer.Length}, received={received}, remaining={remaining}, CallerLine={callerLine}.");

                        throw;
                    }
                }
            } while (true);
        }

        internal void Write(MemoryStream stream, bool flush = false)
        {
            // GetBuffer exposes the stream's internal array, which can be longer than the data, so
            // only the first Length bytes are sent.
            byte[] buf = stream.GetBuffer();
            int len = (int)stream.Length;

            // The lock keeps all chunks of one packet together when a response and an event are
            // written to this socket at the same time.
            lock (_sendLock)
            {
                int sent = 0;
                while (sent < len)
                {
                    int currentLen = Math.Min(_client.RawClient.Client.SendBufferSize, len - sent);
                    int bytesSent = 0;
                    if (flush)
                    {
                        // With flush, Nagle's algorithm is switched off around each Send so the
                        // chunk goes out at once instead of waiting to be coalesced.
                        _client.RawClient.NoDelay = true;
                        bytesSent = _client.RawClient.Client.Send(buf, sent, currentLen, SocketFlags.None);
                        _client.RawClient.NoDelay = false;
                    }
                    else
                    {
                        bytesSent = _client.RawClient.Client.Send(buf, sent, currentLen, SocketFlags.None);
                    }

                    if (bytesSent == 0)
                    {
                        throw new Exception("Connection closed before all data was sent.");
                    }
                    
                    sent += bytesSent;
                }
            }
        }

        public void Dispose()
        {
            // Locking on _client and checking _isDisposed makes the close and the return of the
            // buffer to the pool happen only once, even with repeated or concurrent calls.
            lock (_client)
            {
                if (!_isDisposed)
                {
                    // Each shutdown step is wrapped on its own so one failure does not skip the
                    // rest; the using blocks then dispose the stream, socket and client.
                    using (_client.RawClient)
                    using (_client.RawClient.Client)
                    using (_client.RawClient.GetStream())
                    {
                        try { _client.RawClient.NoDelay = true; } catch (Exception) { }
                        try { _client.RawClient.GetStream().Close(); } catch (Exception) { }
                        try { _client.RawClient.Client.Shutdown(SocketShutdown.Both); } catch (Exception) { }
                        try { _client.RawClient.Client.Disconnect(false); } catch (Exception) { }
                    }
                    _receiveBufferPool.InsertOrDispose(ReceiveBuffer);
                    _isDisposed = true;
                }
            }
        }
    }
}
