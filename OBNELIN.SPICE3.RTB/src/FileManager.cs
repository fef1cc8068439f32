/*
 * Maps each DirectorySelector value to a working folder and hands out integer handles to files
 * opened in those folders. The static constructor builds the folder table once, taking each path
 * from an environment variable named after the selector or from a default built from home/spice3,
 * and creates missing folders; Init only makes sure that has run. FileOpen stores the stream under
 * a new handle that FileWrite, FileRead, FileGetSize and FileClose look up, throwing
 * ArgumentException for an unknown one. In the Deploy folder, names starting with _tmp are
 * redirected to their .active.sc3 form on FileMode.Open opens, deletes and existence checks.
 */
using JetBrains.Annotations;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace OBNELIN.SPICE3.RTB;

[PublicAPI]
internal class FileManager
{
    public FileManager()
    {
    }
    #region singleton pattern

    private static readonly Logger _log = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Assigned by the static constructor, so first access also builds the directory table.
    /// </summary>
    internal static FileManager Instance { get; }

    #endregion


    #region FileStreamInfo
    /// <summary>
    /// The nested using blocks dispose the writer first, then the reader, then the stream.
    /// </summary>
    private class FileStreamInfo : IDisposable
    {
        internal readonly FileStream _fs;
        internal readonly StreamReader _sr;
        internal readonly StreamWriter _sw;

        internal FileStreamInfo(FileStream fs)
        {
            _fs = fs;
            _sr = new StreamReader(fs);
            _sw = new StreamWriter(fs);
        }

        public void Dispose()
        {
            using (_fs)
            {
                using (_sr)
                {
                    using (_sw)
                    {
                    }
                }
            }
        }
    }
    #endregion

    #region private variables

    /// <summary>
    /// Static counter that only increases, so a closed handle's number is not handed out again.
    /// </summary>
    private static int _fileHandle;
    private readonly Dictionary<int, FileStreamInfo> _fileStreamInfos = new();
    private static readonly Dictionary<DirectorySelector, string> _FileDirs;
    #endregion

    internal static Dictionary<DirectorySelector, string> FileDirs
    {
        get
        {
            if (_FileDirs == null)
            {
                throw new InvalidOperationException("FileManager is not initialized.");
            }

            return _FileDirs;
        }
    }

    static FileManager()
    {
        _fileHandle = 0;
        Instance = new FileManager();
        _FileDirs = new Dictionary<DirectorySelector, string>();
        // Distinct drops enum members sharing a numeric value, so Add never sees a duplicate key.
        foreach (DirectorySelector mode in Enum.GetValues(typeof(DirectorySelector)).Cast<DirectorySelector>().Distinct())
        {
            // For DirectorySelector.Font the variable FONT is read, and the default folder name is
            // font.
            string name = Enum.GetName(typeof(DirectorySelector), mode).ToUpperInvariant();
            string path = Environment.GetEnvironmentVariable(name);
            if (path != null) path = path.Trim();
            if (string.IsNullOrEmpty(path))
            {
                // use default
                path = Driver.Utils.HardwarePath(Path.Combine(Path.DirectorySeparatorChar.ToString(), "home", "spice3", name.ToLowerInvariant()));
            }

            // Every stored directory ends in a separator, whether it came from the environment or
            // the default.
            if (!path.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                path += Path.DirectorySeparatorChar;
            }

            _FileDirs.Add(mode, path);
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }
    }

    internal void Init()
    {
        // no-op, just to ensure static constructor is run at the appropriate time
    }

    #region public methods

    internal int FileOpen(DirectorySelector path, string fileName, FileMode fileMode)
    {
        // Example: opening _tmp1.sc3 from Deploy with FileMode.Open opens _tmp1.active.sc3; other
        // modes keep the name as given.
        if (path == DirectorySelector.Deploy && fileMode == FileMode.Open && fileName.StartsWith("_tmp"))
        {
            fileName = fileName.Replace(".sc3", ".active.sc3");
        }

        if (fileName.Contains(".."))
        {
            throw new AccessViolationException();
        }

        string fullpath = Path.Combine(FileDirs[path], fileName);
        _log.Trace(fullpath);
        var fileStream = File.Open(fullpath, fileMode);
        // The handle is registered only after File.Open succeeds, so a failed open uses up no
        // handle.
        _fileStreamInfos.Add(_fileHandle, new FileStreamInfo(fileStream));
        return _fileHandle++;
    }

    internal void FileDelete(DirectorySelector path, string fileName)
    {
        if (path == DirectorySelector.Deploy && fileName.StartsWith("_tmp"))
        {
            fileName = fileName.Replace(".sc3", ".active.sc3");
        }

        if (fileName.Contains(".."))
        {
            throw new AccessViolationException();
        }

        File.Delete(Path.Combine(FileDirs[path], fileName));
    }

    internal int GetFileHandle(DirectorySelector path, string fileName)
    {
        if (fileName.Contains(".."))
        {
            throw new AccessViolationException();
        }

        // Matches against each open stream's Name; the name is used without _tmp renaming, and -1
        // means no open file matches.
        return _fileStreamInfos.Where(f => f.Value._fs.Name.Equals(Path.Combine(FileDirs[path], fileName))).Select(h => h.Key).FirstOrDefault(-1);
    }

    internal void FileWrite(int fileHandle, byte[] data, int dataLength)
    {
        FileStreamInfo fileStreamInfo = null;
        if (!_fileStreamInfos.TryGetValue(fileHandle, out fileStreamInfo))
        {
            throw new ArgumentException("File not open.", "fileHandle");
        }

        if (dataLength > data.Length)
        {
            throw new ArgumentException($"Data length mismatch: {data.Length} < {dataLength}", "dataLength");
        }

        // Only the first dataLength bytes are written, and the stream is flushed on every call.
        fileStreamInfo._fs.Write(data, 0, dataLength);
        fileStreamInfo._fs.Flush();
    }

    internal byte[] FileRead(int fileHandle, int maxDataSize)
    {
        FileStreamInfo fileStreamInfo = null;
        if (!_fileStreamInfos.TryGetValue(fileHandle, out fileStreamInfo))
        {
            throw new ArgumentException("File not open.", "fileHandle");
        }

        var data = new byte[maxDataSize];
        // Read can return fewer bytes than requested: with maxDataSize 4096 and 100 bytes left the
        // result is a 100-byte array, and at end of file an empty one.
        long readSize = fileStreamInfo._fs.Read(data, 0, maxDataSize);
        if (readSize == maxDataSize)
        {
            return data;
        }

        var newData = new byte[readSize];
        Array.Copy(data, 0, newData, 0, readSize);
        return newData;
    }

    internal void FileClose(int fileHandle)
    {
        FileStreamInfo fileStreamInfo = null;
        if (!_fileStreamInfos.TryGetValue(fileHandle, out fileStreamInfo))
        {
            throw new ArgumentException("File not open.", "fileHandle");
        }

        // The entry is removed before disposal, so the handle is gone even if Dispose throws.
        _fileStreamInfos.Remove(fileHandle);
        fileStreamInfo.Dispose();
    }

    internal int FileGetSize(int fileHandle)
    {
        FileStreamInfo fileStreamInfo = null;
        if (!_fileStreamInfos.TryGetValue(fileHandle, out fileStreamInfo))
        {
            throw new ArgumentException("File not open.", "fileHandle");
        }

        if (fileStreamInfo._fs.Length > Int32.MaxValue) throw new InvalidOperationException("File size too large.");
        return (int)fileStreamInfo._fs.Length;
    }
    internal bool FileExists(DirectorySelector path, string fileName)
    {
        if (path == DirectorySelector.Deploy && fileName.StartsWith("_tmp"))
        {
            fileName = fileName.Replace(".sc3", ".active.sc3");
        }
        return File.Exists(Path.Combine(FileDirs[path], fileName));
    }
    #endregion
}
