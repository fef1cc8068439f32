/*
 * Wraps one attribute file opened through NativeFileStream and turns its text into strings,
 * booleans and numbers. Each read rewinds to position 0, reads the whole content into a byte
 * buffer and decodes it as ASCII into a char buffer. Line parsers then slice that char buffer.
 * Each line parse drops everything up to ": " and keeps the newline in the span. Reads and writes
 * share one lock so the shared buffers are not overwritten mid-parse. Every Write overload formats
 * its values into text and ends in Write(string), which appends a newline, writes and flushes.
 */
namespace OBNELIN.SPICE3.Driver
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;

    using NLog;

    /// <summary>
    /// A class encapsulating file READ/WRITE operations.
    /// </summary>
    internal class SysFile : IDisposable
    {
        /// <summary>
        /// Wrapper over one sysfs attribute; reads always start from position 0 and parse the whole
        /// content again.
        /// </summary>
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// a special variable for SpiBridge (SPICE3 standalone version).
        /// If set SysFile instances will not write to their path.
        /// </summary>
        internal static bool HardwareAccessDisabled = false;

        private readonly FileAccess _fileAccess;
        private readonly NativeFileStream _fileStream;
        private readonly byte[] _writeBuffer;
        private readonly byte[] _readBuffer;
        private readonly char[] _readCharBuffer;
        /// <summary>
        /// Guards the shared buffers and the stream position; monitor locks are re-entrant, so
        /// public readers can hold it while ReadToBuffer takes it again.
        /// </summary>
        private object _lock;

        public string Name { get; private set; }

        internal SysFile(string sysFilePath, string sysFileName, FileAccess access, int bufferSize = 2048)
        {
            // The full path is used in every log line and exception message.
            this.Name = Path.Combine(sysFilePath, sysFileName);
            _fileAccess = access;
            // The buffer size also limits how large a read can be: a read that fills the buffer is
            // rejected as possibly cut off.
            _fileStream = new NativeFileStream(Name, _fileAccess, FileMode.Open, bufferSize, true);
            // On a write-only file the read buffers stay null; read paths reach them only through
            // ReadToBuffer, whose access check throws first.
            if (_fileAccess != FileAccess.Write)
            {
                _readBuffer = new byte[bufferSize];
                // One char per byte, as ASCII decoding yields one char for each byte read.
                _readCharBuffer = new char[bufferSize];
            }

            if (_fileAccess != FileAccess.Read)
            {
                _writeBuffer = new byte[bufferSize];
            }

            _lock = new object();
        }

        private void CheckIllegalAccess(FileAccess illegalAccess)
        {
            if (_fileAccess == illegalAccess)
            {
                throw new NotSupportedException();
            }
        }

        private int ReadToBuffer()
        {
            // The check sits outside the try, so ReadToBuffer throws NotSupportedException
            // directly; callers going through ReadLine still see it wrapped in an IOException.
            this.CheckIllegalAccess(FileAccess.Write);

            try
            {
                lock (_lock)
                {
                    // Rewinding makes each call return the current value from the start instead of
                    // continuing after the previous read.
                    _fileStream.Position = 0;
                    var charCount = _fileStream.Read(_readBuffer, 0, _readBuffer.Length);

                    // With the default 2048-byte buffer, a 2048-byte read is refused, so the
                    // largest content accepted is 2047 bytes.
                    if (charCount == _readBuffer.Length)
                    {
                        throw new ArgumentException("Read buffer to small!");
                    }

                    // For ASCII the char count equals the byte count; bytes outside ASCII decode
                    // to '?'.
                    var count = Encoding.ASCII.GetChars(_readBuffer, 0, charCount, _readCharBuffer, 0);

                    if (_log.IsDebugEnabled)
                    {
                        // Concatenates the whole char array, so stale chars from a longer earlier
                        // read appear in the log.
                        _log.Debug(Name + ": '" + string.Concat(_readCharBuffer) + "'");
                    }

                    return count;
                }
            }
            catch (Exception ex)
            {
                // Every failure, including the too-small buffer, leaves this method as an
                // IOException carrying the cause.
                _log.Error(ex, "Unable to read from '{0}'", Name);
                throw new IOException($"Unable to read from sysfs '{Name}'", ex);
            }
        }

        /// <summary>
        /// Scans from start to the next newline. With "speed: 42\n" and start 0, the colon at 5
        /// sets start to 7 and the newline at 9 sets end to 10. The value span "42\n" includes the
        /// newline.
        /// </summary>
        private void ReadAndParseSingleLine(ref int start, ref int end, int len)
        {
            for (var i = start; i < len; i++)
            {
                if (_readCharBuffer[i] == ':')
                {
                    // Skips ": " after a colon so only the value is kept; the latest colon on the
                    // line wins.
                    start = (i + 2);
                }
                else if (_readCharBuffer[i] == '\n')
                {
                    // End points one past the newline, so passing it back as start continues on
                    // the next line.
                    end = i + 1;
                    return;
                }
            }

            // -1 signals no more complete lines; a last line without a newline is ignored.
            end = -1;
        }

        internal List<string> ReadLines()
        {
            this.CheckIllegalAccess(FileAccess.Write);

            var lines = new List<string>();
            try
            {
                lock (_lock)
                {
                    int start = 0;
                    int end = -1;
                    int len = this.ReadToBuffer();
                    do
                    {
                        this.ReadAndParseSingleLine(
                            ref start,
                            ref end,
                            len);

                        if (end >= 0)
                        {
                            // Each entry keeps its trailing '\n' and, after a colon, only the
                            // value part.
                            lines.Add(new string(_readCharBuffer, start, end - start));
                        }

                        // When end is -1 the loop ends, so the negative start is never used.
                        start = end;
                    }
                    while (end >= 0);
                }

                // An empty file or one without a newline counts as an error.
                if (lines.Count == 0)
                {
                    // This exception is thrown inside the try, so the catch below logs it again
                    // and wraps it in a second IOException.
                    _log.Error("Could not read any lines from '{0}'", Name);
                    throw new IOException($"Could not read any lines from sysfs '{Name}'");
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Unable to read from '{0}'", Name);
                throw new IOException($"Unable to read from sysfs '{Name}'", ex);
            }

            return lines;
        }

        /// <summary>
        /// Takes no lock itself; callers hold _lock so the char buffer cannot change between
        /// parsing and slicing the returned span.
        /// </summary>
        private void ReadLine(out int outStart, out int outEnd, int skipLines)
        {
            try
            {
                var start = 0;
                var end = -1;
                var len = this.ReadToBuffer();
                // skipLines is the zero-based line index; for index 2 two complete lines are
                // parsed and discarded first.
                for (int i = 0; i < skipLines; i++)
                {
                    ReadAndParseSingleLine(
                        ref start,
                        ref end,
                        len);

                    // Next search starts just after the newline of the skipped line.
                    start = end;

                    if (end < 0)
                    {
                        throw new FormatException("Unexpected format when reading from sysfs!");
                    }
                }

                ReadAndParseSingleLine(
                    ref start,
                    ref end,
                    len);

                if (end < 0)
                {
                    throw new FormatException("Unexpected format when reading from sysfs!");
                }

                outStart = start;
                outEnd = end;
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Unable to read from '{0}'", Name);
                throw new IOException($"Unable to read from sysfs '{Name}'", ex);
            }
        }

        internal static string[] Tokenize(string line)
        {
            // Splits on spaces only and drops empty entries, so "a  b" gives two tokens; a
            // trailing newline stays attached to the last token.
            return line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        internal string[] ReadItems(int lineIndex)
        {
            lock (_lock)
            {
                this.ReadLine(out int start, out int end, lineIndex);
                // Splitting on '\n' as well removes the newline kept in the span; e.g. "3 17 1\n"
                // gives "3", "17", "1".
                return new string(_readCharBuffer, start, end - start).Split(new[] { ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        internal string ReadItem(int lineIndex, int itemIndex)
        {
            // An itemIndex past the last item throws IndexOutOfRangeException, not wrapped in an
            // IOException.
            return this.ReadItems(lineIndex)[itemIndex];
        }

        internal bool ReadBool()
        {
            return this.ReadBool(0);
        }

        internal bool ReadBool(int lineIndex)
        {
            lock (_lock)
            {
                this.ReadLine(out int start, out int end, lineIndex);

                // Only the first char of the value is checked; "10" reads as true.
                if (_readCharBuffer[start] != '1' && _readCharBuffer[start] != '0')
                {
                    throw new FormatException("Expected value 0 or 1");
                }

                // Any value starting with '0' returns false.
                return _readCharBuffer[start] == '1';
            }
        }

        internal int ReadDecimal()
        {
            return this.ReadDecimal(0);
        }

        internal int ReadDecimal(int lineIndex)
        {
            lock (_lock)
            {
                this.ReadLine(out int start, out int end, lineIndex);
                var value = 0;
                // Stops at the first non-digit; no sign is handled, and an empty value gives 0.
                for (var i = start; i < end; i++)
                {
                    // E.g. "42\n" builds 4, then 42, and stops at the newline.
                    if (_readCharBuffer[i] >= '0' && _readCharBuffer[i] <= '9')
                    {
                        value *= 10;
                        value += _readCharBuffer[i] - '0';
                    }
                    else
                    {
                        break;
                    }
                }

                return value;
            }
        }

        internal uint ReadHex32()
        {
            return ReadHex32(0);
        }

        internal uint ReadHex32(int lineIndex)
        {
            var uval64 = this.ReadHex64(lineIndex);
            // E.g. "0x1FFFFFFFF" fits in 64 bits but is rejected here.
            if (uval64 > uint.MaxValue)
            {
                throw new FormatException("Value is larger than 32 bit.");
            }

            return (uint)uval64;
        }

        internal ulong ReadHex64()
        {
            return this.ReadHex64(0);
        }

        internal ulong ReadHex64(int lineIndex)
        {
            lock (_lock)
            {
                this.ReadLine(out int start, out int end, lineIndex);
                var hex = 0UL;
                var isHex = false;
                for (var i = start; i < end; i++)
                {
                    // Digits start after the first 'x', so "0x1F" and "value x1F" both parse.
                    if (_readCharBuffer[i] == 'x')
                    {
                        isHex = true;
                        start = i + 1;
                        break;
                    }
                }

                // Only lowercase 'x' is looked for, so "0X1F" fails here.
                if (!isHex)
                {
                    throw new FormatException("String is not in hex format");
                }

                // Digits past 16 overflow silently; ReadHex32 detects values over 32 bits only while
                // they still fit in 64.
                for (var i = start; i < end; i++)
                {
                    if (_readCharBuffer[i] >= '0' && _readCharBuffer[i] <= '9')
                    {
                        // Each digit shifts the value one hex place, e.g. "1F" gives 1, then 1 *
                        // 16 + 15 = 31.
                        hex *= 16;
                        hex += (ulong)(_readCharBuffer[i] - '0');
                    }
                    else if (_readCharBuffer[i] >= 'A' && _readCharBuffer[i] <= 'F')
                    {
                        hex *= 16;
                        hex += (ulong)(_readCharBuffer[i] - 'A' + 10);
                    }
                    else if (_readCharBuffer[i] >= 'a' && _readCharBuffer[i] <= 'f')
                    {
                        hex *= 16;
                        hex += (ulong)(_readCharBuffer[i] - 'a' + 10);
                    }
                    else
                    {
                        break;
                    }
                }

                return hex;
            }
        }

        internal string ReadAll()
        {
            // Returns the raw text with colons and newlines unparsed.
            this.CheckIllegalAccess(FileAccess.Write);

            try
            {
                lock (_lock)
                {
                    int len = ReadToBuffer();
                    return new string(_readCharBuffer, 0, len);
                }
            }
            catch (IOException ex)
            {
                // ReadToBuffer has already logged and wrapped the error, so it is logged a second
                // time here.
                _log.Error(ex, "Unable to read from '{0}'", Name);
                throw;
            }
        }

        internal void Write(string text, bool suppressErrorLogging = false)
        {
            this.CheckIllegalAccess(FileAccess.Read);
            // When disabled, writes are silently dropped, with no error and no log.
            if (!HardwareAccessDisabled)
            {
                lock (_lock)
                {
                    try
                    {
                        int offset = 0;
                        // Text plus newline must fit in the write buffer; a longer text makes
                        // GetBytes throw ArgumentException, which the IOException handler below
                        // does not catch.
                        offset += Encoding.ASCII.GetBytes(text, 0, text.Length, _writeBuffer, 0);
                        // Environment.NewLine depends on the platform; on Linux it is the single
                        // character '\n'.
                        var newLine = Environment.NewLine.Length;
                        // Each write ends with a newline, as sysfs attributes expect one value per
                        // write.
                        offset += Encoding.ASCII.GetBytes(Environment.NewLine, 0, newLine, _writeBuffer, offset);

                        _fileStream.Write(_writeBuffer, 0, offset);
                        // Flushing hands the value to the file in this call instead of leaving it
                        // buffered in the stream.
                        _fileStream.Flush();

                        if (_log.IsDebugEnabled)
                        {
                            _log.Debug(Name + ": '" + text + "'");
                        }
                    }
                    catch (IOException ioex)
                    {
                        // Clears the stream after a failed write so a rejected value is not resent
                        // with the next write.
                        _fileStream.Clear();
                        if (!suppressErrorLogging)
                        {
                            _log.Error(ioex, $"Unable to write '{text}' to '{Name}'");
                        }

                        throw;
                    }
                }
            }
        }

        internal void Write(bool value)
        {
            Write(value ? "1" : "0");
        }

        internal void Write(int index, bool value)
        {
            // E.g. Write(3, true) sends "3 1" followed by the newline.
            Write("{0} {1}", index, value ? "1" : "0");
        }

        internal void Write(int index, int value, bool flag)
        {
            // E.g. Write(2, 500, false) sends "2 500 0".
            Write("{0} {1} {2}", index, value, flag ? "1" : "0");
        }

        internal void Write(int value)
        {
            Write(value.ToString());
        }

        internal void Write(int index, int value)
        {
            Write("{0} {1}", index, value);
        }

        internal void Write(uint value)
        {
            Write(value.ToString());
        }

        internal void Write(int index, uint value)
        {
            Write("{0} {1}", index, value);
        }

        internal void Write(ulong value)
        {
            Write(value.ToString());
        }

        internal void Write(int index, ulong value)
        {
            Write("{0} {1}", index, value);
        }

        internal void Write(string format, params object[] args)
        {
            // Formatting happens before Write(string), so HardwareAccessDisabled and the error
            // handling apply to every overload alike.
            Write(string.Format(format, args));
        }

        public void Dispose()
        {
            _fileStream.Dispose();
        }
    }
}
