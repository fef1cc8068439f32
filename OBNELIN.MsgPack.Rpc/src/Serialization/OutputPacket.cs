/*
 * Builds outgoing packets in pooled MemoryStreams. Each Create method takes an instance from a
 * static pool and writes the two-byte header and a four-byte length placeholder. For requests and
 * responses it also writes the message ID, and callers then pack the body through Message. Close
 * patches the real body length into the placeholder and returns the stream for sending. Release
 * hands the packet back to the pool.
 */
using System;
using System.IO;
using MsgPack;
using MsgPack.Serialization;
using OBNELIN.SPICE3.Utils;


namespace OBNELIN.MsgPack.Rpc.Serialization
{
    internal sealed class OutputPacket : Packet, IDisposable, IClearable
    {
        private const int _maxPoolSize = 100;

        private static readonly ObjectPool<OutputPacket> _pool = new ObjectPool<OutputPacket>(_maxPoolSize);
        private static PackingOptions _options = new PackingOptions();

        internal Packer Message;


        private OutputPacket()
            : base(new MemoryStream())
        {
            Message = Packer.Create(Stream, PackerCompatibilityOptions.None);
        }

        private void init(PacketType type, uint? id = null)
        {
            Stream.Position = 0;

            MessageID = id;
            Type = type;

            // GetHeader supplies the start byte and type byte; the length bytes written next are a
            // placeholder that Close overwrites.
            Stream.Write(GetHeader(type), 0, 2);
            Stream.Write(MessageLen, 0, MessageLen.Length);
            if (id.HasValue)
            {
                // The message ID is packed as the first MsgPack value after the header.
                Message.Pack(id.Value);
            }
        }

        internal static OutputPacket CreateRequest(uint messageID)
        {
            OutputPacket result = _pool.GetOrCreate();
            result.init(PacketType.Request, messageID);
            return result;
        }

        internal static OutputPacket CreateResponse(InputPacket request, Exception e = null)
        {
            OutputPacket result = _pool.GetOrCreate();
            // The response carries the request's ID so the peer can match it, with the type
            // switched to ErrorResponse when an exception is given.
            result.init(e == null ? PacketType.Response : PacketType.ErrorResponse, request.MessageID);
            if (e != null)
            {
                RpcRemoteException re = null;
                if (e.GetType() == typeof(RpcRemoteException) || e.GetType().IsSubclassOf(typeof(RpcRemoteException)))
                {
                    // Use given exception, if it is a RpcRemoteException or a subclass
                    re = (RpcRemoteException)e;
                }
                else
                {
                    // Create new RpcRemoteException and transmit the original stack trace and type with it
                    re = new RpcRemoteException("Rpc error occurred during invoking.", e);
                }

                // The exception is packed as the whole body of the error response.
                re.PackToMessage(result.Message, _options);
            }

            return result;
        }

        internal static OutputPacket CreateNotification(bool error = false)
        {
            OutputPacket result = _pool.GetOrCreate();
            // Notifications carry no ID, so nothing follows the header until the caller packs the
            // event.
            result.init(error ? PacketType.ErrorNotification : PacketType.Notification);
            return result;
        }

        internal Stream Close()
        {
            if (Stream.CanSeek)
            {
                // The body is everything written after the header: a stream at position 22 gives
                // 16, written as 10 00 00 00 over bytes 2 to 5. SetLength trims bytes left over
                // from a longer earlier use of the pooled stream.
                int len = (int)Stream.Position - FullHeaderLen;
                Stream.Position = 2;
                byte[] l = new byte[] { (byte)(len >> 0), (byte)(len >> 8), (byte)(len >> 16), (byte)(len >> 24) };
                Stream.Write(l, 0, l.Length);
                Stream.Position = 0;
                Stream.SetLength(len + FullHeaderLen);
                return Stream;
            }
            throw new NotSupportedException("Stream does not support seeking.");
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        internal void Release()
        {
            // The packet must not be touched after Release, because the pool can hand it to
            // another caller.
            _pool.InsertOrDispose(this);
        }

        public void Dispose()
        {
            using (Message)
            {
                // Only for using statement
            }

            dispose();
        }

        public void Clear()
        {
            // Only rewinds the stream without erasing it; stale bytes past the new content are cut
            // off by Close.
            Stream.Position = 0;
            Type = PacketType.Invalid;
            MessageID = null;
        }
    }
}
