using System;
using System.IO;
using System.Collections.Concurrent;

using OBNELIN.SPICE3.ClientLib;

namespace OBNELIN.SPICE3.ClientLib
{
    /// <summary>
    /// File transfer helper used by other APIs through Client.Internal.File. Transfers go in blocks
    /// of PutAndGetFileBlockSize bytes.
    /// </summary>
    class FileAPI : Spice3API
    {
        internal int PutAndGetFileBlockSize;

        internal FileAPI(ClientAPI client) : base(client)
        {
            // This is the size of each block read from the host stream and requested from the
            // controller. FileHandle.Write still splits anything over 921600 bytes.
            PutAndGetFileBlockSize = (1024 * 8); // 8 KB
        }

        [SPICE3APICALL]
        private FileHandle Open(DirectorySelector path, String fileName, FileMode fileMode)
        {
            return FileHandle.CreateHandle(Client.Adapter.Call<int>("FileOpen", path, fileName, fileMode), Client);
        }

        [SPICE3APICALL]
        internal void Delete(DirectorySelector path, String fileName)
        {
            Client.Adapter.Call("FileDelete", path, fileName);
        }

        /// <summary>
        /// Copies a fileStream to the controller
        /// </summary>
        /// <param name="path">Binary directory selector...CORE, CORE_CD and USER are stored there.</param>
        /// <param name="cardFileName">Filename with directory on the controller.</param>
        /// <param name="stream">Stream of local file</param>
        internal void Put(DirectorySelector path, String cardFileName, Stream stream)
        {
            byte[] buffer = new byte[this.PutAndGetFileBlockSize];

            // A negative index means the file has no open handle.
            int findex = GetFileHandle(path, cardFileName);
            if (findex >= 0)
            {
                // Disposing the wrapper closes a handle already open on this file, so it can then
                // be re-created below.
                using (FileHandle f = FileHandle.CreateHandle(findex, Client))
                {
                }
            }
            // FileMode.Create replaces any existing file before the stream is copied across.
            using (FileHandle f = Open(path, cardFileName, FileMode.Create))
            {               
                int numBytes = 0;
                // A read of 0 marks the end of the stream. An empty stream therefore leaves an
                // empty file on the controller.
                while ((numBytes = stream.Read(buffer, 0, this.PutAndGetFileBlockSize)) > 0)
                {
                    f.Write(buffer, numBytes);
                }
            }
        }

        /// <summary>
        /// Copies a file from host to the controller
        /// </summary>
        /// <param name="path">Binary directory selector...CORE, CORE_CD and USER are stored there.</param>
        /// <param name="cardFileName">Filename with directory on the controller.</param>
        /// <param name="hostFileName">Local host's file name.</param>
        internal void Put(DirectorySelector path, String cardFileName, String hostFileName)
        {
            // FileShare.ReadWrite lets the upload read a file that another process still has open.
            using (FileStream fileStream = new FileStream(hostFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                Put(path, cardFileName, fileStream);
            }
        }

        /// <summary>
        /// Copies a file from the controller to the host
        /// </summary>
        /// <param name="path">Binary directory selector of the file on the controller.</param>
        /// <param name="cardFileName">Filename with directory on the controller.</param>
        /// <param name="hostFileName">Local host's file name.</param>
        internal void Get(DirectorySelector path, String cardFileName, String hostFileName)
        {
            using (FileStream fileStream = new FileStream(hostFileName, FileMode.Create, FileAccess.Write))
            {
                using (FileHandle f = Open(path, cardFileName, FileMode.Open))
                {                   
                    // The size is taken once, up front. The loop also ends early if a read returns
                    // no bytes, so a short read cannot loop forever.
                    int remainingSize = (int)f.GetSize();
                    byte[] data = new byte[0];
                    // Each request asks for no more than one block and no more than what is left.
                    // For example, 20000 bytes arrive as 8192, 8192 and 3616.
                    while (remainingSize > 0 && (data = f.Read(Math.Min(remainingSize, PutAndGetFileBlockSize))).Length > 0)
                    {                       
                        fileStream.Write(data, 0, data.Length);
                        remainingSize -= data.Length;
                    }
                }
            }
        }

        [SPICE3APICALL]
        private int GetFileHandle(DirectorySelector path, String fileName)
        {
            return Client.Adapter.Call<int>("GetFileHandle", path, fileName);
        }

        [SPICE3APICALL]
        internal bool Exists(DirectorySelector path, String fileName)
        {
            return Client.Adapter.Call<bool>("FileExists", path, fileName);
        }
    }
}
