/*
 * Exposes a window of a base stream, starting at an offset and spanning a length, as a stream of
 * its own whose positions start at zero. A length of 0 leaves the window open up to the end of the
 * base stream. Each Read or Write moves the base stream to offset plus window position only when
 * it is elsewhere, so the window keeps its own position even if the base stream is moved between
 * calls.
 */
using System;
using System.IO;

public class SubStream : Stream
{
    Stream _baseStream;

    readonly long _length;
    long _position;
    long _offset;

    bool _leaveOpen;

    public SubStream(Stream baseStream, long offset, long length, bool leaveOpen = false)
    {
        if (baseStream == null) 
            throw new ArgumentNullException("baseStream");

        // An offset of -1 starts the window at the base stream's current position; the second
        // constructor uses this together with length 0.
        if (offset == -1)
            offset = baseStream.Position;

        if( offset < 0L)
            throw new ArgumentOutOfRangeException("offset");
        if(length < 0)
            throw new ArgumentOutOfRangeException("length");


        _leaveOpen = leaveOpen;

        _baseStream = baseStream;
        _length = length;
        // Setting Position requires a base stream that supports seeking.
        _baseStream.Position = offset;
        _position = 0L;
        _offset = offset;
    }

    public SubStream(Stream baseStream, bool leaveOpen = false)
        : this(baseStream, -1, 0, leaveOpen)
    { }

    public override int Read(byte[] buffer, int offset, int count)
    {
        if( !_baseStream.CanRead )
            throw new ArgumentException("Reading not supported");

        CheckDisposed();

        if (_length > 0L)
        {
            // A bounded window cuts the read at its end: with length 100, position 90 and count
            // 32, only 10 bytes are requested.
            count = (int)Math.Min(_length - _position, count);
        }

        if (_baseStream.Position != _offset + _position)
            _baseStream.Position = _offset + _position;

        var res = _baseStream.Read(buffer, offset, count);
        _position += res;
        return res;
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        if( !_baseStream.CanWrite )
            throw new ArgumentException("Writing not supported");
        CheckDisposed();

        if (_length > 0L)
        {
            // Unlike Read, an oversized write is not shortened but throws.
            if( count > (_length-_position) )
                throw new ArgumentOutOfRangeException("count exceeds the size of the substream.");
        }
        if (_baseStream.Position != _offset + _position)
            _baseStream.Position = _offset + _position;
        _baseStream.Write(buffer, offset, count);
        _position += count;
    }

    void CheckDisposed()
    {
        if (_baseStream == null)
        {

            throw new ObjectDisposedException(GetType().Name);
        }
    }

    public override long Length
    {
        get {
            CheckDisposed();
            if (_length > 0L)
                return _length;
            return _baseStream.Length-_offset;
        }
    }

    public override bool CanRead
    {
        get {
            CheckDisposed();
            // Always true; Read itself checks the base stream and throws ArgumentException when it
            // cannot read.
            return true;
        }
    }

    public override bool CanWrite 
    { 
        get {
            CheckDisposed();
            return _baseStream.CanWrite;
        }
    }

    public override bool CanSeek { 
        get {
            CheckDisposed();
            return _baseStream.CanSeek;
        }
    }

    public override long Position
    {
        get {
            CheckDisposed();
            return _position;
        }
        set {
            CheckDisposed();
            if( _length>0L && value >_length)
                throw new EndOfStreamException("Position exceeded the size of this substream.");
            // Only the window position changes; the base stream is moved on the next Read or
            // Write.
            _position = value;
        }
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        switch (origin)
        {
            case SeekOrigin.Begin:

                _position = offset;
                break;
            case SeekOrigin.Current:
                _position += offset;
                break;
            // End is measured from the window's end, or from the base stream's end when the window
            // is open-ended.
            case SeekOrigin.End:
                if (_length > 0)
                    _position = _length + offset;
                else
                    _position = _baseStream.Length + offset - _offset;
                break;
        }
        if (_position < 0)
            throw new ArgumentOutOfRangeException("Negative position!");
        else if (_length > 0 && _position > _length)
            throw new ArgumentOutOfRangeException("Position exceeds the end of the stream!");

        return _position;
    }
    public override void SetLength(long value)
    {
        throw new NotSupportedException();
    }

    public override void Flush()
    {
        CheckDisposed();
        _baseStream.Flush();
    }

    protected override void Dispose(bool disposing)
    {
        // Disposes the base stream unless leaveOpen was set, ignoring any error, then nulls it so
        // later CheckDisposed calls throw ObjectDisposedException.
        base.Dispose(disposing);
        if (disposing && _baseStream != null && !_leaveOpen)
        {
            try {
                _baseStream.Dispose();
            }
            catch { }
            _baseStream = null;
        }
    }
}
