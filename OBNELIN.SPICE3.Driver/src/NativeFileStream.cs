using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using NLog;

namespace OBNELIN.SPICE3.Driver
{
  /// <summary>
  /// Custom <see cref="Stream"/> that uses buffered native syscalls to minimize the number of
  /// costly transitions between C# and C.
  /// </summary>
  /// <remarks>
  /// This class is meant as a drop-in replacement to the default <see cref="FileStream"/>, which
  /// performs its own internal (default) buffering in a way that can result in a very high number
  /// of expensive syscalls.
  /// </remarks>
  public class NativeFileStream : Stream, IDisposable
  {
    static readonly Logger _log = LogManager.GetCurrentClassLogger();

    #region [    DLL-Functions    ]

    [DllImport("libc", EntryPoint = "open", SetLastError = true)]
    static extern int libc_open([MarshalAs(UnmanagedType.LPStr)]
                                string path,
                                int    flag);

    [DllImport("libc", EntryPoint = "close", SetLastError = true)]
    static extern int libc_close(int handle);

    [DllImport("libc", EntryPoint = "lseek", SetLastError = true)]
    static extern int libc_lseek(int       fd,
                                 int       offset,
                                 int       whence);

    #endregion
    #region [    Fields ]

    bool   _shouldLog;
    /// <summary>
    /// Both blocks are allocated with BufferSize bytes by InitBuffer, so every copy into them must
    /// stay within BufferSize.
    /// </summary>
    IntPtr _writeBuffer, _readBuffer;
    FileAccess _fileAccess;
    /// <summary>
    /// Number of bytes pending in _writeBuffer; always between 0 and BufferSize after a buffered
    /// write.
    /// </summary>
    int    _writeCount;
    int    _BufferSize;
    int _handle = -1, _logHandle = -1;
    bool _canSeek;

    #endregion
    #region [    Methods ]

    /// <summary>
    /// Forwards the SeekFlags value to the native lseek as a plain int whence.
    /// </summary>
    static int libc_lseek(int fd, int offset, SeekFlags whence) => libc_lseek(fd, offset, (short)whence);

    public string Name { get; private set; }
    public bool IsOpen { get; private set; }

    /// <summary>
    /// Buffer-Size in byte.
    /// Cannot be changed while the file is open!
    /// </summary>
    public int BufferSize
    {
      get => _BufferSize;
      set
      {
        // The buffers are sized from this value, so resizing while open would leave pending data
        // in a block of a different size.
        if (IsOpen)
        {
          throw new IOException($"Cannot change the buffer size of the following file while open: '{this.Name}'");
        }
        _BufferSize = value;
        // Frees any previous buffers before allocating two new blocks of the new size; a size of
        // zero or less leaves both pointers null.
        InitBuffer();
      }
    }

    public override bool CanRead => _fileAccess != FileAccess.Write;
    public override bool CanSeek => _canSeek;
    public override bool CanWrite => _fileAccess != FileAccess.Read;
    public override long Length
    {
      get
      {
        // Each Seek flushes pending writes first, so reading Length also writes out the buffer.
        // This calls Seek with SeekOrigin.End, which Seek rejects, so Length throws
        // NotSupportedException.
        var oldPos = this.Position;
        var endPos = this.Seek(0L, SeekOrigin.End);
        this.Seek(oldPos, SeekOrigin.Begin);
        return endPos;
      }
    }
    public override long Position
    {
      // Position also needs canSeek set at open, because Seek throws otherwise.
      get => this.Seek(0L, SeekOrigin.Current);
      set => this.Seek(value, SeekOrigin.Begin);
    }

    public NativeFileStream(string path,
                            FileAccess access,
                            FileMode mode,
                            int bufferSize = 1024,
                            bool canSeek = false)
    {
      this.Name = path;
      // The buffers must be allocated before Open, because Open logs BufferSize and later writes
      // copy into the buffers.
      this.BufferSize = bufferSize;
      this.Open(path, access, mode, canSeek);
    }

    public NativeFileStream(string path,
                            FileAccess access,
                            int bufferSize = 1024,
                            bool canSeek = false) : this(path, access, FileMode.Open, bufferSize, canSeek) {}

    ~NativeFileStream()
    {
      try
      {
        // The pending buffer can only be written while the handle is still open, so Flush must run
        // before the handles are closed.
        if (this.IsOpen)
        {
          this.Flush();
        }
      }
      catch (Exception)
      {
        //Shouldn't throw exceptions in the finalizer!
      }
      // Runs even if Flush failed, so the handles and native memory are released in every case.
      CloseUnmanagedResources();
      FreeUnmanagedMemory();
    }

    public new void Dispose()
    {
      try
      {
        if (this.IsOpen)
        {
          this.Flush();
        }
      }
      catch (Exception)
      {
        //Shouldn't throw exceptions in the disposal method!
      }
      CloseUnmanagedResources();
      FreeUnmanagedMemory();
      // Cleanup has already run here, so the finalizer must not run it a second time.
      GC.SuppressFinalize(this);
      base.Dispose();
    }

    /// <summary>Opens a new file stream for read and/or write operations.</summary>
    public void Open(string path, FileAccess access, FileMode mode, bool canSeek = false)
    {
      _log.Debug("'{0}' ({1}/{2}), BufferSize={3}", path, access, mode, BufferSize);
      this.Name = path;
      switch (mode)
      {
        // Only an existing file needs truncating. A missing file falls through to the later Create
        // case, which creates it empty.
        case FileMode.Create when File.Exists(path):
        case FileMode.Truncate:
          if ((access & FileAccess.Write) == 0)
            throw new NotSupportedException($"FileMode {mode} is only supported when the file is writeable!");
          this.Open(path, access, canSeek);
          // Truncation uses ftruncate on the open handle, so the write-access check above is
          // required.
          this.SetLength(0L);
          break;
        case FileMode.Create:
        case FileMode.CreateNew:
        case FileMode.OpenOrCreate:
          if (mode != FileMode.OpenOrCreate && File.Exists(path))
            throw new IOException("File does already exist!");
          if (!File.Exists(path))
          {
            // The native open here is called without O_CREAT, so the file must already exist. A
            // throwaway FileStream creates it.
            using (File.Create(path)) { }
          }
          this.Open(path, access, canSeek);
          break;
        case FileMode.Open:
          this.Open(path, access, canSeek);
          break;
        case FileMode.Append:
          if ((access & FileAccess.Write) == 0)
            throw new NotSupportedException($"FileMode {mode} is only supported when the file is writeable!");
          if (!canSeek)
            throw new NotSupportedException($"Seek must be supported in order for {mode} to work!");
          this.Open(path, access, canSeek);
          // Positions at the end so the first write appends. Seek rejects SeekOrigin.End, so the
          // native lseek is called directly with SEEK_END.
          if (libc_lseek(_handle, 0, SeekFlags.SEEK_END) < 0)
          {
            int errno = Marshal.GetLastWin32Error();
            CloseUnmanagedResources();
            throw this.BuildException("Seek failed", this.Name, errno);
          }
          break;
        default:
          throw new NotSupportedException($"FileMode={mode} is not supported!");
      }
    }

    /// <summary>Open a new file stream for read and/or write operations.</summary>
    public void Open(string path, FileAccess access, bool canSeek = false)
    {
      _log.Debug("'{0}' ({1}), BufferSize={2}", path, access, BufferSize);

      if (this.IsOpen)
      {
        throw new IOException($"Cannot open file: '{this.Name}'\nIt is already open");
      }

      this.Name = path;
      if (!File.Exists(path))
        throw new FileNotFoundException($"File {path} does not exist!");

      _log.Trace("{0}, {1}", path, access);
      // -1 marks a closed handle. CloseUnmanagedResources resets it to -1 so the stream can be
      // opened again.
      if (_handle >= 0) // _handle != INVALID_HANDLE_VALUE
        throw new IOException($"File is already open: '{path}'");

      _fileAccess = access;
      switch (access)
      {
        case FileAccess.Write:
          _handle = libc_open(path, 4097); // O_WRONLY | O_DSYNC
          break;
        case FileAccess.Read:
          _handle = libc_open(path, 0); // O_RDONLY
          break;
        case FileAccess.ReadWrite:
          _handle = libc_open(path, 4098); // O_RDWR | O_DSYNC
          break;
        default:
          throw new NotImplementedException($"Access mode {access} is currently not supported!");
      }
      if (_handle < 0) // _handle == INVALID_HANDLE_VALUE
        throw this.BuildException("Unable to open file", this.Name, Marshal.GetLastWin32Error());

      // The presence of this marker file turns on a second handle to a copy file in the same
      // directory. The result of that open is not checked.
      _shouldLog = File.Exists(Utils.HardwarePath("/home/spice3/log_engine0"));
      if (_shouldLog)
      {
        string logPath = Utils.HardwarePath("/home/spice3/") + Path.GetFileName(path);
        _logHandle = libc_open(logPath, 66); // O_RDWR | O_CREAT
        _log.Debug("Handle={0} LogHandle={1} LogPath={2}", _handle, _logHandle, logPath);
      }
      // Close frees the buffers, so they are allocated again when the stream is reopened.
      if (_writeBuffer == IntPtr.Zero || _readBuffer == IntPtr.Zero)
        InitBuffer();
      // Drops any bytes left pending from an earlier session so they never reach the new file.
      _writeCount = 0;
      _canSeek = canSeek;
      IsOpen = true;
    }

    /// <summary>
    /// Closes this stream.
    /// In contrast to <see cref="Dispose()"/>, this method can be used to clean up and close the stream
    /// while still allowing it to be re-opened.
    /// </summary>
    public void Close()
    {
      _log.Trace(this.Name);
      try
      {
        this.Flush();
      }
      catch (Exception)
      {
        // On a failed flush the pending bytes are discarded, so a second Close does not retry
        // them; the handles stay open.
        _writeCount = 0;
        throw;
      }
      CloseUnmanagedResources();
      FreeUnmanagedMemory();
    }

    void CloseUnmanagedResources()
    {
      // Handles are reset to -1 after closing, so this is safe to call more than once. It runs
      // from Dispose, the finalizer and Close.
      if (_handle >= 0)
      {
        libc_close(_handle);
        _handle = -1;
      }
      if (_logHandle >= 0)
      {
        libc_close(_logHandle);
        _logHandle = -1;
      }
      IsOpen = false;
    }

    void FreeUnmanagedMemory()
    {
      if (_writeBuffer != IntPtr.Zero)
      {
        Marshal.FreeHGlobal(_writeBuffer);
        _writeBuffer = IntPtr.Zero;
        // Removes the same amount added in InitBuffer. This assumes BufferSize has not changed
        // since allocation, which the BufferSize setter enforces while the file is open.
        GC.RemoveMemoryPressure(BufferSize);
      }
      if (_readBuffer != IntPtr.Zero)
      {
        Marshal.FreeHGlobal(_readBuffer);
        _readBuffer = IntPtr.Zero;
        GC.RemoveMemoryPressure(BufferSize);
      }
    }

    /// <summary>Initializes buffer-memory.</summary>
    void InitBuffer()
    {
      FreeUnmanagedMemory();
      if (BufferSize > 0)
      {
        _writeBuffer = Marshal.AllocHGlobal(BufferSize);
        GC.AddMemoryPressure(BufferSize);
        _readBuffer = Marshal.AllocHGlobal(BufferSize);
        GC.AddMemoryPressure(BufferSize);
      }
    }

    /// <summary>
    /// Forgets anything that was written into the buffer without actually writing it!
    /// Be careful when using this method!
    /// </summary>
    public void Clear() { _writeCount = 0; }

    /// <summary>
    /// Seeks to the given position.
    /// NOTE: Only supports positions that fit into 31 bits!
    /// </summary>
    public override long Seek(long offset, SeekOrigin origin)
    {
      if (!this.CanSeek)
        throw new NotSupportedException("Seeking in this stream is not supported!");
      if (origin == SeekOrigin.End)
        throw new NotSupportedException($"{SeekOrigin.End} is not supported!");
      // lseek is bound with a 32-bit offset. Larger offsets would be truncated by the int cast, so
      // they are rejected instead.
      if (offset > int.MaxValue) // 0x7FFF_FFFF
        throw new NotSupportedException($"Seek for positions larger than {0x7FFF_FFFE} is not supported!");
      // Pending bytes must reach the file at the old position before the position moves.
      this.Flush();
      // The cast assumes SeekOrigin Begin=0 and Current=1 match the POSIX whence values SEEK_SET
      // and SEEK_CUR.
      int ret = libc_lseek(_handle, (int)offset, (SeekFlags)(short)origin);
      if (ret < 0)
      {
       throw this.BuildException("Seek failed", this.Name, Marshal.GetLastWin32Error());
      }
      return ret;
    }

    public override void SetLength(long value)
    {
      if (!this.CanWrite || value > int.MaxValue)
      {
        throw new NotSupportedException("SetLength not supported!");
      }
      // Pending buffered bytes are not flushed first, so a later Flush can extend the file past
      // the new length.
      if (libc_ftruncate(_handle, (int)value) < 0)
        throw this.BuildException("Setting the file length failed", this.Name, Marshal.GetLastWin32Error());
    }

    #region Read

    /// <summary>Reads some bytes from the file stream into an array at a given position.</summary>
    /// <returns>Number of bytes read, 0 indicates an end of file</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private int ReadFile(byte[] buffer, int offset, int count)
    {
      // A single read, capped at BufferSize. It may return fewer bytes than requested, for example
      // 300 of 1024, so callers must loop.
      int result = this.FileRead(_readBuffer, count > this.BufferSize ? this.BufferSize : count);
      Marshal.Copy(_readBuffer, buffer, offset, result);
      return result;
    }

    /// <summary>Read data from file.</summary>
    /// <param name="buffer">The byte array to read into.</param>
    /// <param name="offset">The offset in bytes of the buffer where reading should start.</param>
    /// <param name="count">The number of bytes to read into the buffer</param>
    public override int Read(byte[] buffer, int offset, int count) { return this.ReadFile(buffer, offset, count); }

    /// <summary>Reads a specified number of bytes from the file stream and returns the read values
    /// in a byte array.</summary> <param name="count">The number of bytes to read.</param>
    /// <returns>The byte array with the specified size containing the bytes read from the file.</returns>
    public byte[] Read(int count)
    {
      var arr = new byte[count];
      int read = 0;
      int cnt;
      while (read < count)
      {
        cnt = this.ReadFile(arr, read, count - read);
        // A zero-byte read means end of file. A short total then raises the exception below
        // instead of returning a partial array.
        if (cnt == 0)
          break;
        read += cnt;
      }
      if (read != count)
        throw new InvalidOperationException(
            $"Error reading: expected exactly {count} bytes to read, but received {read} bytes");
      return arr;
    }

    /// <summary>Reads a 32-bit unsigned integer.</summary> <remarks>Due to word-alignment requirements of
    /// some CPUs, this method is forced to assemble the bytes itself - however, this might not
    /// be as efficient as the <see cref="BinaryReader"/> approach!</remarks>
    public uint ReadU32()
    {
      int offset = 0;
      do
      {
        // This loop reuses the start of _readBuffer. A zero-byte read at end of file ends the
        // read with an exception.
        int cnt = this.FileRead(_readBuffer + offset, 4 - offset);
        if (cnt == 0)
          throw new EndOfStreamException($"Error reading: expected 4 bytes, but received {offset} bytes: '{this.Name}'");
        offset += cnt;
      }
      while (offset < 4);
      // Marshal.ReadInt32 uses the machine byte order, which is little-endian on the usual Linux
      // targets.
      return (uint)Marshal.ReadInt32(_readBuffer);
    }

    /// <summary>Reads a 64-bit unsigned integer.</summary> <remarks>Due to word-alignment requirements of
    /// some CPUs, this method is forced to assemble the bytes itself - however, this might not
    /// be as efficient as the <see cref="BinaryReader"/> approach!</remarks>
    public ulong ReadU64()
    {
      int offset = 0;
      do
      {
        int cnt = this.FileRead(_readBuffer + offset, 8 - offset);
        if (cnt == 0)
          throw new EndOfStreamException($"Error reading: expected 8 bytes, but received {offset} bytes: '{this.Name}'");
        offset += cnt;
      }
      while (offset < 8);
      return (ulong)Marshal.ReadInt64(_readBuffer);
    }

    #endregion
    #region Write

    #region WriteToFIle

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void WriteToFile(byte[] buffer, int offset, int count)
    {
      try
      {
        Marshal.Copy(buffer, offset, _writeBuffer, count);
      }
      catch (Exception ex)
      {
        throw new IOException($"Copy of buffer failed: '{this.Name}'", ex);
      }
      this.FileWrite(count);
    }

    private void WriteToFile(uint[] buffer, int offset, int count)
    {
      try
      {
        // The cast reinterprets uint[] as int[] without copying, so Marshal.Copy accepts it. count
        // is in elements, which is why the write below uses count*4 bytes.
        Marshal.Copy((int[])(object)buffer, offset, _writeBuffer, count);
      }
      catch (Exception ex)
      {
        throw new IOException($"Copy of buffer failed: '{this.Name}'", ex);
      }
      this.FileWrite(count * 4);
    }

    #endregion
    #region Flush

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public override void Flush()
    {
      // Writes the whole pending range starting at the beginning of _writeBuffer. The count is
      // reset only after a successful write.
      this.FileWrite(_writeCount);
      _writeCount = 0;
    }

    #endregion

    /// <summary>Writes a byte array to the file stream without buffering!</summary>
    public void WriteUnbuffered(byte[] array, int offset, int count)
    {
      this.Flush();
      // Copies in chunks of at most BufferSize through _writeBuffer. For example, count=2500 with
      // BufferSize=1024 writes 1024, 1024, then 452.
      for (; count > 0; count -= BufferSize)
      {
        this.WriteToFile(array, offset, count > this.BufferSize ? this.BufferSize : count);
        offset += this.BufferSize;
      }
    }

    /// <summary>Writes a byte array to the file stream without buffering!</summary>
    public void WriteUnbuffered(IntPtr array, int offset, int count)
    {
      this.Flush();
      this.FileWrite(array, offset, count);
    }

    /// <summary>Writes a 32-bit unsigned integer array to the file stream without buffering!</summary>
    public void WriteUnbuffered(uint[] array, int offset, int count)
    {
      // Elements per chunk: a 1024-byte buffer holds 256 uint values. A buffer under 4 bytes gives
      // 0, and the loop never ends.
      var cnt = this.BufferSize >> 2;
      this.Flush();
      while (count > 0)
      {
        this.WriteToFile(array, offset, count > cnt ? cnt : count);
        offset += cnt; count -= cnt;
      }
    }

    /// <summary>Writes a 64-bit integer value to the file stream.</summary>
    public void Write(long value)
    {
      // The value is staged at offset 0 of the write buffer, so pending bytes must be written out
      // first.
      this.Flush();
      try
      {
        Marshal.WriteInt64(_writeBuffer, 0, value);
      }
      catch (Exception ex)
      {
        throw new IOException($"Copy of buffer failed: '{this.Name}'", ex);
      }
      this.FileWrite(8);
    }

    /// <summary>Writes a 64-bit unsigned integer value to the file stream.</summary>
    public void Write(ulong value) => this.Write((long)value);

    /// <summary>Writes a array of bytes to the file stream.</summary>
    public override void Write(byte[] buffer, int offset, int count)
    {
      // Data that would overflow the buffer bypasses it. WriteUnbuffered flushes first, which
      // preserves byte order.
      if (_writeCount + count > this.BufferSize)
      {
        this.WriteUnbuffered(buffer, offset, count);
        return;
      }
      Marshal.Copy(buffer, offset, _writeBuffer + _writeCount, count);
      _writeCount += count;
    }

    public void Write(IntPtr buffer, int offset, int count)
    {
      if (_writeCount + count > this.BufferSize)
      {
        this.WriteUnbuffered(buffer, offset, count);
        return;
      }
      libc_memcpy(_writeBuffer + _writeCount, buffer+offset, count);
      _writeCount += count;
    }

    public void Sync()
    {
      if (libc_fsync(_handle) < 0)
      {
        throw this.BuildException("Sync to disk failed", this.Name, Marshal.GetLastWin32Error());
      }
    }

    #endregion
    #region MISCELLANEOUS

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void FileWrite(int count)
    {
      int offset = 0;
      while (count > 0)
      {
        // write may store fewer bytes than asked, so the loop advances past each partial write
        // until everything is written.
        int cnt = libc_write(_handle, _writeBuffer + offset, count);
        if (cnt < 0)
          throw this.BuildException("Error writing to file", this.Name, Marshal.GetLastWin32Error());
        offset += cnt;
        count -= cnt;
      }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void FileWrite(IntPtr buffer, int offset, int count)
    {
      while (count > 0)
      {
        int cnt = libc_write(_handle, buffer+offset, count);
        if (cnt < 0)
          throw this.BuildException("Error writing to file", this.Name, Marshal.GetLastWin32Error());
        offset += cnt;
        count -= cnt;
      }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private int FileRead(IntPtr buf, int count)
    {
      int result = libc_read(_handle, buf, count);
      if (result < 0)
        throw this.BuildException("Error reading from file", this.Name, Marshal.GetLastWin32Error());
      return result;
    }

    IOException BuildException(string message, string path, int errno)
    {
      // The errno value is stored in Data so callers can test for it without parsing the message.
      return new IOException($"{message}: {path}, error-code: {(LinuxNative.Errno)errno} ({errno})") { Data = { ["nativeErrorCode"] = errno } };
    }

    #endregion
    #endregion

    #region [  --- S t a t i c --- ]

    [DllImport("libc", EntryPoint = "read", SetLastError = true)]
    static extern int libc_read(int     fd,
                                IntPtr  buf,
                                int     count);

    [DllImport("libc", EntryPoint = "write", SetLastError = true)]
    static extern int libc_write(int    fd,
                                 IntPtr buf,
                                 int    count);

    [DllImport("libc", EntryPoint = "fsync", SetLastError = true)]
    static extern int libc_fsync(int    fd);

    [DllImport("libc", EntryPoint = "ftruncate", SetLastError = true)]
    static extern int libc_ftruncate(int    fd,
                                     int    length);

    [DllImport("libc", EntryPoint = "memcpy", SetLastError = true)]
    static extern IntPtr libc_memcpy(IntPtr dest,
                                     IntPtr source,
                                     int    bytes);

    #endregion
  }
}
