/*
 * Base for input and output packets, holding the stream, the packet type, an optional message ID
 * and the framing constants. A frame starts with a two-byte header, a start byte followed by the
 * type byte, then four bytes of body length, six bytes in all. The static constructor builds one
 * header array per PacketType value so writers reuse them rather than allocating.
 */
using System.Collections.Generic;
using System.IO;
using System;


namespace OBNELIN.MsgPack.Rpc.Serialization
{
    internal abstract class Packet
    {
        protected const byte PacketStart = 148; // MsgPack Array ( 'fixarray' with 4 elements )

        internal const int HeaderLen = 2;
        /// <summary>
        /// Shared array that gives the length field its size and serves as the placeholder
        /// OutputPacket writes before Close fills in the real length.
        /// </summary>
        protected internal static readonly byte[] MessageLen = new byte[4];

        private static readonly Dictionary<PacketType, byte[]> _constHeader;
        protected readonly Stream Stream;

        private PacketType _type = PacketType.Invalid;
        
        protected internal static readonly int FullHeaderLen;

        protected internal PacketType Type
        {
            get { return _type; }
            protected set { _type = value; }
        }

        protected internal uint? MessageID
        {
            get;
            protected set;
        }

        protected internal bool IsRequest
        {
            get { return _type == PacketType.Request; }
        }

        /// <summary>
        /// IsRequest compares for equality while these properties test single bits, so one type
        /// value can satisfy several of them.
        /// </summary>
        protected internal bool IsResponse
        {
            get { return (_type & PacketType.Response) != 0; }
        }

        protected internal bool IsNotification
        {
            get { return (_type & PacketType.Notification) != 0; }
        }

        protected internal bool IsError
        {
            get { return (_type & PacketType.Error) != 0; }
        }


        static Packet()
        {
            _constHeader = new Dictionary<PacketType, byte[]>();
            foreach (PacketType type in Enum.GetValues(typeof(PacketType)))
            {
                // Each header array is shared by every packet of that type, so callers must not
                // modify it.
                _constHeader.Add(type, new byte[] { PacketStart, (byte)type});
            }

            // 2 header bytes plus 4 length bytes gives 6.
            FullHeaderLen = HeaderLen + MessageLen.Length;
        }

        protected static byte[] GetHeader(PacketType type)
        {
            return _constHeader[type];
        }


        protected Packet(Stream s, PacketType type = PacketType.Invalid, uint? id = null)
        {
            MessageID = id;
            _type = type;
            Stream = s;
        }

        protected void dispose()
        {
            // The empty using block just disposes the stream.
            using (Stream)
            {
                // Only for using statement
            }
        }
    }
}
