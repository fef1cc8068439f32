/*
 * Wraps one received frame for reading. Create checks that the frame is at least 3 bytes long and
 * starts with 0x94, takes the packet type from the second byte, and exposes the bytes after
 * FullHeaderLen through an Unpacker. For anything other than a notification, the message ID is
 * read first, so Message is left at the next field. Decoding errors are logged and rethrown as
 * ArgumentException. Dispose frees the unpacker and then the base packet's resources.
 */
using System;
using System.IO;
using MsgPack;
using NLog;

namespace OBNELIN.MsgPack.Rpc.Serialization
{
    internal sealed class InputPacket : Packet, IDisposable
    {
        internal Unpacker Message;

        private InputPacket(Stream s, PacketType type)
            : base(s, type, null)
        {
            Message = Unpacker.Create(s, false);
        }

        internal static InputPacket Create(byte[] raw, int offset, int count)
        {
            if (raw == null || count < 3 || raw[offset] != 0x94)
            {
                throw new ArgumentException($"Invalid packet! Packet length is {(raw == null ? "null" : raw.Length.ToString())}");
            }
            try
            {
                // The MemoryStream is a read-only view over the caller's array, starting after the
                // header. The packet type is cast straight from the header byte.
                InputPacket p = new InputPacket(new MemoryStream(raw, offset + FullHeaderLen, count - FullHeaderLen, false), (PacketType)raw[offset + 1]);

                if (!p.IsNotification)
                {
                    uint messageId;
                    p.Message.ReadUInt32(out messageId);
                    p.MessageID = messageId;
                }
                return p;
            }
            catch (Exception e)
            {
                _log.Error(e, "Invalid packet!");
            }
            // This is reached only after the catch above has logged the failure.
            throw new ArgumentException($"Invalid packet! Type was {raw[offset + 1]}.");
        }

        public void Dispose()
        {
            Message.Dispose();
            dispose();
        }
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();
    }
}
