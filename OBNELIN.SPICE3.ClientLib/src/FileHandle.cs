using System;
using System.IO;
using System.Collections.Concurrent;

using OBNELIN.SPICE3.ClientLib;

namespace OBNELIN.SPICE3.ClientLib
{
    /// <summary>
    /// A single file handler to operate with file after File-Open/Create.
    /// </summary>
    class FileHandle : Spice3API, IDisposable
    {
        /// <summary>
        /// Get the file-id.
        /// </summary>
        /// <value>Zero or positive int as the file file-id.</value>
        internal int ID { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="OBNELIN.SPICE3.ClientLib.FileHandle"/> class.
        /// </summary>
        /// <param name="id">Valid anonymous file-id.</param>
        /// <param name="client">Client instance used internally.</param>
        FileHandle(int id, ClientAPI client) : base(client)
        {
            ID = id;
        }

        /// <summary>
        /// Close the file.
        /// </summary>
        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// Open the file within its file directory.
        /// </summary>
        /// <param name="id">ID of anonymous file.</param>
        /// <param name="client">Client instance.</param>
        /// <returns><c>The file instance.</c> if it is successfull.</returns>
        internal static FileHandle CreateHandle(int id, ClientAPI client)
        {
            // A negative value from FileOpen or GetFileHandle means there is no handle, so it is
            // turned into an exception here.
            if (id < 0)
                throw new ArgumentException("Invalid handle");
            return new FileHandle(id, client);
        }

        /// <summary>
        /// Close the file.
        /// </summary>
        [SPICE3APICALL]
        internal void Close()
        {
            Client.Adapter.Call("FileClose", ID);
        }

        /// <summary>
        /// Reads data from file.
        /// </summary>
        /// <param name="maxDataSize">The maximal number of bytes which will be read.</param>
        /// <returns><c>The bytes.</c> from file.</returns>
        [SPICE3APICALL]
        internal byte[] Read(int maxDataSize)
        {
            return Client.Adapter.Call<byte[]>("FileRead", ID, maxDataSize);
        }

        /// <summary>
        /// Payloads over 921600 bytes are split into separate FileWrite calls. For example, 2000000
        /// bytes go as 921600, 921600 and 156800.
        /// </summary>
        internal void Write(byte[] data, int dataLength)
        {
            if (dataLength > 921600)
            {
                int offset = 0;
                int dataRest = dataLength;
                do
                {
                   int  dataSize = dataRest > 921600 ? 921600 : dataRest;
                    byte[] dataBuffer = new byte[dataSize];
                    // Each chunk is copied into its own array of exactly its size, so every call
                    // carries only that chunk's bytes.
                    Buffer.BlockCopy(data, offset, dataBuffer, 0, dataBuffer.Length);
                    dataRest -= dataSize;
                    FileWrite(ID, dataBuffer, dataSize);
                    offset += dataSize;
                }
                while (dataRest > 0);
            }
            else
            {
                // Small payloads are sent as is, with dataLength telling the controller how much
                // of the buffer is valid.
                FileWrite(ID, data, dataLength);
            }
        }

        /// <summary>
        /// Writes data to file.
        /// </summary>
        /// <param name="data">The data which is to write.</param>
        /// <param name="dataLength">The number of bytes which are to write.</param>
        [SPICE3APICALL]
        private void FileWrite(int id, byte[] data, int dataLength)
        {
            Client.Adapter.Call("FileWrite", id, data, dataLength);
        }

        /// <summary>
        /// Gets the size of the file in bytes.
        /// </summary>
        /// <returns><c>The size</c> of the file in bytes.</returns>
        [SPICE3APICALL]
        public long GetSize()
        {
            // The controller reports the size as an int, which is widened to long here.
            return Client.Adapter.Call<int>("FileGetSize", ID);
        }
    }
}
