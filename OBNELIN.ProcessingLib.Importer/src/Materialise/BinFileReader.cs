/*
 * Parses a binary file of nested segments, each an Int32 type and an Int32 byte length followed by
 * its payload, and turns coordinate payloads into jump and mark commands on a CommandList. Read
 * seeks to an offset and parses one segment. Container segments recurse into ReadSegment,
 * Datablock segments loop over their children, and a DatablockType segment stores how the next
 * Coordinates segment is decoded. Every read method returns the bytes it consumed so that parents
 * can compare progress against declared lengths. Open must come before Read.
 */
using System;
using System.IO;
using OBNELIN.SPICE3;
using OBNELIN.SPICE3.ClientLib;
using System.Text;

namespace OBNELIN.ProcessingLib.Importer.Materialise
{
    internal class BinFileReader : IDisposable
    {
        private BinaryReader? _br = null;
        /// <summary>
        /// Set by a DatablockType segment and read by the next Coordinates segment, so the type
        /// segment must come first within a block.
        /// </summary>
        private DatablockType _currentDatablockType;

        private bool _disposedValue;

        public bool IsOpen { get { return _br is not null; } }

        /// <summary>
        /// Consumes size bytes as text and returns size so that the caller's byte count advances.
        /// </summary>
        private int ReadCharacters(int size)
        {
            Encoding.Default.GetString(_br!.ReadBytes(size));
            return size;
        }

        /// <summary>
        /// Consumes size/4 Int32 values; with size 10 it reads two integers and returns 8.
        /// </summary>
        private int ReadIntegers(int size)
        {
            int result = 0;
            var entries = size / sizeof(int);
            while (--entries >= 0)
            {
                _br!.ReadInt32();
                result += sizeof(int);
            }
            return result;
        }

        /// <summary>
        /// Reads child segments until their summed sizes, headers included, reach size; the total
        /// can exceed size if the last child runs past it.
        /// </summary>
        private int ReadDatablock(CommandList list, int size)
        {
            int result = 0;
            while (result < size)
            {
                result += this.ReadSegment(list);
            }
            return result;
        }

        /// <summary>
        /// Each entry is four floats, start X/Y and end X/Y, each scaled by 1000 from metres to
        /// millimetres; at 16 bytes per entry, size 40 gives two entries and returns 32.
        /// </summary>
        private int ReadVectorSequence(CommandList list, int size)
        {
            int result = 0;
            double lastX = double.MinValue, lastY = double.MinValue;
            var entries = size / (sizeof(float) * 4);
            while (--entries >= 0)
            {
                /* X-coordinate in floating-point in meters */
                var x = _br!.ReadSingle() * 1000.0f;
                /* Y-coordinate in floating-point in meters */
                var y = _br!.ReadSingle() * 1000.0f;
                var a = _br!.ReadSingle() * 1000.0f;
                var b = _br!.ReadSingle() * 1000.0f;
                result += sizeof(float) * 4;
                /* Jump to first if needed */
                if (Math.Abs(x - lastX) > 0.001 || Math.Abs(y - lastY) > 0.001)
                {
                    // The first entry always jumps because lastX/lastY start at double.MinValue.
                    // After that a jump is added only when the start differs from the previous end
                    // by more than 0.001 on either axis, so end (1,0) followed by start (1,0)
                    // marks on without a jump.
                    list.AppendJumpAbs(x, y);
                }
                /* Mark first and every call to the end of the vector list block */
                list.AppendMarkAbs(a, b);
                lastX = a;
                lastY = b;
            }
            return result;
        }

        /// <summary>
        /// Ignores size and reads chains until a zero Int32 terminator. The code treats each
        /// leading count as the number of points: it jumps to the first and marks to the rest, so a
        /// count of 3 adds one jump and two marks and consumes 4 + 8 + 16 = 28 bytes.
        /// </summary>
        private int ReadChainSequence(CommandList list, int size)
        {
            int result = 0;
            while (true)
            {
                int from;
                /* Starting index of next vector chain */
                from = _br!.ReadInt32();
                result += sizeof(int);
                /*The from value contains the starting index of the next vector chain, or is zero to indicate the end of the chain data. */
                if (from == 0) break;
                float x, y;
                /* X-coordinate in floating-point in meters */
                x = _br!.ReadSingle() * 1000.0f;
                /* Y-coordinate in floating-point in meters */
                y = _br!.ReadSingle() * 1000.0f;
                result += sizeof(float) * 2;
                /* Jump to first if needed */
                list.AppendJumpAbs(x, y);
                /* How many entries would this chain have? */
                --from;
                /* Mark first and every call to the end of the vector list block */
                while (--from >= 0)
                {
                    /* X-coordinate in floating-point in meters */
                    x = _br!.ReadSingle() * 1000.0f;
                    /* Y-coordinate in floating-point in meters */
                    y = _br!.ReadSingle() * 1000.0f;
                    result += sizeof(float) * 2;
                    list.AppendMarkAbs(x, y);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the bytes consumed including the 8-byte header; an unknown type throws
        /// FormatException.
        /// </summary>
        private int ReadSegment(CommandList list)
        {
            var type = (SegmentType)_br!.ReadInt32();
            var length = _br!.ReadInt32();
            var result = 2 * sizeof(int); //Data type and length fields
            switch (type)
            {
                case SegmentType.Root:
                case SegmentType.Layers:
                case SegmentType.Layer:
                    // Container types read exactly one nested segment as their payload, whatever
                    // their length.
                    result += ReadSegment(list);
                    break;
                case SegmentType.Datablock:
                    result += ReadDatablock(list, length);
                    break;
                case SegmentType.DatablockType:
                    {
                        // The type payload is a single byte, so any other length is rejected
                        // before reading.
                        if (length != sizeof(byte)) throw new FormatException($"{nameof(SegmentType)}: {type} must have a length value of {sizeof(byte)} bytes but the length is {length}");
                        _currentDatablockType = (DatablockType)_br!.ReadByte();
                        result += sizeof(byte);
                    }
                    break;
                case SegmentType.FixedHeader:
                    result += ReadCharacters(length);
                    break;
                case SegmentType.Version:
                case SegmentType.NumberOfLayers:
                case SegmentType.NumberOfDatablocks:
                    result += ReadIntegers(length);
                    break;
                case SegmentType.Coordinates:
                    // Throws unless a DatablockType segment has set Vector or Chain since the last
                    // Read.
                    if (_currentDatablockType == DatablockType.Vector)
                    {
                        result += ReadVectorSequence(list, length);
                    }
                    else if (_currentDatablockType == DatablockType.Chain)
                    {
                        result += ReadChainSequence(list, length);
                    }
                    else
                    {
                        throw new FormatException($"Invalid {nameof(SegmentType)}: {type} for a {nameof(_currentDatablockType)}: {_currentDatablockType} in {nameof(ReadSegment)}");
                    }
                    break;
                case SegmentType.Deprecated12:
                case SegmentType.Deprecated210:
                case SegmentType.Deprecated2121:
                case SegmentType.Deprecated2122:
                case SegmentType.Deprecated2123:
                    _br!.ReadBytes(length);
                    result += length;
                    break;
                default: throw new FormatException($"Invalid segment type {type} with size {length} in {nameof(ReadSegment)}");
            }
            return result;
        }

        //Methods
        public void Open(string path)
        {
            _br = new BinaryReader(File.OpenRead(path));
        }

        public void Close()
        {
            _br?.Close();
        }

        /// <summary>
        /// Requires Open. position is the byte offset of a segment header, and each call starts
        /// with the datablock type reset to None.
        /// </summary>
        public void Read(CommandList list, long position)
        {
            _currentDatablockType = DatablockType.None;
            _br!.BaseStream.Position = position;
            ReadSegment(list);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    // Nulling the reader makes IsOpen false after disposal.
                    _br?.Dispose();
                    _br = null;
                }

                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
