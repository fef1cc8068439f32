/*
 * Reads fixed-size values from a scanner object at an index and subindex address through the
 * client library's transceive call. A typed Read method picks a byte count, and the count selects
 * the header letter the reply must carry. A four-byte request is then built and sent through the
 * retry loop. The reply is checked for length, matching address, an error header and the expected
 * letter, and the payload bytes after its four-byte header are decoded. All methods are static and
 * keep no state; head, axis, timeout and tries come from the settings passed in.
 */
using System;
using OBNELIN.SPICE3.ClientLib;

namespace ScannerConfig
{
    /// <summary>
    /// Object address carried in request bytes 1 to 3; only the low byte of SubIndex goes into the
    /// request.
    /// </summary>
    struct Address
    {
        public ushort Index;
        public ushort SubIndex;
        public Address(ushort index, ushort subIndex)
        {
            Index = index;
            SubIndex = subIndex;
        }
    }

    internal class ScannerCommunication
    {
        public static string ErrorCodeToMessage(UInt32 errnum)
        {
            // Clears the top bit before printing, so 0x80000005 and 0x00000005 both read as
            // "Scanner error code 0x00000005".
            return String.Format("Scanner error code 0x{0:X8}", errnum & 0x7fffffff);
        }

        /// <summary>
        /// Tries the exchange up to NumTries times and returns the first reply. Only a remote
        /// exception whose inner exception is exactly TimeoutException is retried; any other remote
        /// failure, and a timeout on the last try, is rethrown. With NumTries of zero or less the
        /// loop never runs and the ArgumentException below is thrown.
        /// </summary>
        private static byte[] transceive(ScannerCommunicationAPI api, ScannerCommunicationSettings settings, byte[] payload)
        {
            for (var tries = 0; tries < settings.NumTries; ++tries)
            {
                try
                {                    
                    return api.TransceiveObnelin(settings.Head, settings.Axis, payload, settings.TimeoutMilliseconds);
                }
                catch (OBNELIN.MsgPack.Rpc.RpcRemoteException e)
                {
                    if (e.InnerException == null || e.InnerException.GetType() != typeof(TimeoutException))
                    {
                        throw;
                    }
                    else if (tries + 1 == settings.NumTries)
                    {
                        throw;
                    }
                }
            }
            throw new ArgumentException("Number must not be zero!");
        }

        /// <summary>
        /// Builds the marker byte, then Index low and high byte, then SubIndex low byte; Index
        /// 0x2204 with SubIndex 2 gives 80 04 22 02.
        /// </summary>
        private static byte[] buildAbortHeader(Address info)
        {
            return new byte[] {
                        0x80, 
                        (byte)(info.Index & 0xff),
                        (byte)((info.Index >> 8) & 0xff),
                        (byte)(info.SubIndex & 0xff),
            };
        }

        /// <summary>
        /// Throws unless the reply has at least four bytes and echoes bytes 1 to 3 of the request.
        /// A reply starting with 0x80 is an error reply whose code sits in bytes 4 to 7, read by
        /// BitConverter in machine byte order.
        /// </summary>
        private static void checkForError(byte[] answer, byte[] header)
        {
            // Pre check for errors
            if (answer.Length < 4)
            {
                throw new OBNELIN.SPICE3.ScannerCommunicationException("Received message length is too short to contain a header");
            }
            if (header[1] != answer[1] || header[2] != answer[2])
            {
                throw new OBNELIN.SPICE3.ScannerCommunicationException("Received message has unmatched RL index");
            }
            if (header[3] != answer[3] )
            {
                throw new OBNELIN.SPICE3.ScannerCommunicationException("Received message has unmatched RL subindex");
            }
            if (answer[0] == 0x80)
            {
                if (answer.Length < 8)
                {
                    throw new OBNELIN.SPICE3.ScannerCommunicationException(
                        String.Format("Received message contains an error header but message length ({0}) is too short to contain an error code", answer.Length));
                }
                throw new OBNELIN.SPICE3.ScannerCommunicationException(ErrorCodeToMessage(BitConverter.ToUInt32(answer, 4)));
            }
        }

        /// <summary>
        /// Accepts only the four header letters that the count-based readBytes maps to; any other
        /// first byte is reported in hex.
        /// </summary>
        private static void checkForHeader(byte[] answer) {
            if (answer[0] != 0x4F /*O*/ && answer[0] != 0x4B /*K*/ &&  answer[0] != 0x43 /*C*/ && answer[0] != 0x42 /*B*/)
            {
                throw new OBNELIN.SPICE3.ScannerCommunicationException(
                    String.Format("Received message does not contain read header: {0:x}", answer[0]));
            }
        }


        /// <summary>
        /// Turns the request into a read by replacing the first byte with 0x40. The error check
        /// must run first: it guarantees four bytes before answer[0] is read, and an 0x80 error
        /// reply then reports its scanner code instead of a header mismatch.
        /// </summary>
        private static byte[] readBytes(ScannerCommunicationAPI api, ScannerCommunicationSettings settings, Address address)
        {
            var abortHeader = buildAbortHeader(address);
            abortHeader[0] = 0x40;
            var answer = transceive(api, settings, abortHeader);
            checkForError(answer, abortHeader);
            checkForHeader(answer);
            return answer;
        }

        private static void _checkReadDataLength(int length, int count)
        {
            if (length < count + 4)
            {
                throw new OBNELIN.SPICE3.ScannerCommunicationException(string.Format("Received message length ({0} < {1}) is too short to contain payload of {2} and header of 4",
                    length, count + 4, count));                
            }
        }

        /// <summary>
        /// Requires the reply header to match the requested size and at least count bytes after the
        /// four-byte header, then copies only those bytes, so extra trailing bytes are dropped;
        /// count 4 with a 10-byte reply returns bytes 4 to 7.
        /// </summary>
        private static byte[] _readBytes(ScannerCommunicationAPI api, ScannerCommunicationSettings settings, Address address, byte rxHeader, Int32 count)
        {
            // Read older version of data block, where we have all the relevant data ourselves:
            var answer = readBytes(api, settings, address);
            if (answer[0] != rxHeader)
            {
                throw new OBNELIN.SPICE3.ScannerCommunicationException("Server responded with wrong length header");
            }
            _checkReadDataLength(answer.Length, count);
            // The scanner does return more though, also in newer firmware version, so we would need to filter these elements:
            byte[] payload = new byte[count];
            Buffer.BlockCopy(answer, 4, payload, 0, count);
            return payload;   
        }

        /// <summary>
        /// Maps the payload size to the header letter the reply must carry; sizes other than 1, 2,
        /// 4 and 8 throw before anything is sent.
        /// </summary>
        private static byte[] readBytes(ScannerCommunicationAPI api, ScannerCommunicationSettings settings, Address address, Int32 count)
        {
            switch (count)
            {
                case 1:
                    return _readBytes(api, settings, address, 0x4F /*O*/ , 1);
                case 2:
                    return _readBytes(api, settings, address, 0x4B /*K*/, 2);
                case 4:
                    return _readBytes(api, settings, address, 0x43 /*C*/ , 4);
                case 8:
                    return _readBytes(api, settings, address, 0x42 /*B*/ , 8);
                default:
                    throw new OBNELIN.SPICE3.ScannerCommunicationException(
                        String.Format("Invalid read payload length request {0} bytes, possible are 1, 2, 4 or 8 bytes", count));
            }
        }

        /// <summary>
        /// Each typed reader asks for the size of its type and decodes from offset 0 in machine
        /// byte order.
        /// </summary>
        public static float ReadFloat(ScannerCommunicationAPI api, ScannerCommunicationSettings settings, Address address)
        {
            Int32 count = sizeof(float);
            return BitConverter.ToSingle(readBytes(api, settings, address, count), 0);
        }
        public static UInt64 ReadUInt64(ScannerCommunicationAPI api, ScannerCommunicationSettings settings, Address address)
        {
            Int32 count = sizeof(UInt64);
            return BitConverter.ToUInt64(readBytes(api, settings, address, count), 0);
        }
        public static UInt32 ReadUInt32(ScannerCommunicationAPI api, ScannerCommunicationSettings settings, Address address)
        {
            Int32 count = sizeof(UInt32);
            return BitConverter.ToUInt32(readBytes(api, settings, address, count), 0);
        }
        public static Int32 ReadInt32(ScannerCommunicationAPI api, ScannerCommunicationSettings settings, Address address)
        {
            Int32 count = sizeof(Int32);
            return BitConverter.ToInt32(readBytes(api, settings, address, count),0);
        }
        public static UInt16 ReadUInt16(ScannerCommunicationAPI api, ScannerCommunicationSettings settings, Address address)
        {
            Int32 count = sizeof(UInt16);
            return BitConverter.ToUInt16(readBytes(api, settings, address, count), 0);
        }
        public static Int16 ReadInt16(ScannerCommunicationAPI api, ScannerCommunicationSettings settings, Address address)
        {
            Int32 count = sizeof(Int16);
            return BitConverter.ToInt16(readBytes(api, settings, address, count),0);
        }
    }
}
