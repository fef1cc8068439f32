using System;
using System.IO;

namespace OBNELIN.SPICE3.ClientLib
{
    /// <summary>
    /// The correction file is exchanged through a fixed temporary file in the card's config folder, where the card reads it.
    /// </summary>
    public class PowerCorrectionAPI : Spice3API
    {
        internal PowerCorrectionAPI(ClientAPI client)
            : base(client)
        {
        }

        /// <summary>
        /// Creates an empty power correction.
        /// </summary>
        [SPICE3APICALL]
        public void Create(OpticalParameters op)
        {
            Client.Adapter.Call("CreatePowerCorrection", op);
        }

        /// <summary>
        /// Transfers <paramref name="localFile"/> as power correction to the general purpose memory.
        /// </summary>
        /// <param name="localFile">
        /// An existing file with power correction values.
        /// </param>
        [SPICE3APICALL]
        public void Set(string localFile)
        {
            if (!File.Exists(localFile))
            {
                throw new FileNotFoundException($"{localFile} not found.");
            }
            FileInfo fileInfo = new FileInfo(localFile);
            // The upper limit is 257^4 entries of 8 bytes each plus 1 MiB, which is 34828517384 +
            // 1048576 bytes. Larger files are rejected before any upload.
            if (fileInfo.Length > Math.Pow(257, 4) * 8 + 1024 * 1024)
            {
                throw new FormatException("Unexpected filesize");
            }
            String remoteFile = $"_tmpPowerCorrection.{"sc3"}";
            // The file is uploaded first. SetPowerCorrection takes no arguments and reads the
            // temporary file.
            Client.Internal.File.Put(DirectorySelector.Config, remoteFile, localFile);
            Client.Adapter.Call("SetPowerCorrection");
        }

        /// <summary>
        /// Transfers the last power correction internally applied to <paramref name="localFile"/> from the JCPS4.
        /// </summary>
        /// <param name="localFile">
        /// A new file that will contain the power correction values.
        /// If the file exists, its overwritten.
        /// </param>
        [SPICE3APICALL]
        public void Get(string localFile)
        {
            // This asks the card to write the correction out before the files are checked. When
            // the temporary file is missing, the code falls back to the stored file.
            Client.Adapter.Call("GetPowerCorrection");
            String remoteFile = $"_tmpPowerCorrection.active.{"sc3"}";
            if (!Client.Internal.File.Exists(DirectorySelector.Config, remoteFile))
            {
                remoteFile = $"powerCorrection.{"sc3"}";
                if (!Client.Internal.File.Exists(DirectorySelector.Config, remoteFile))
                {
                    throw new FileNotFoundException("No power correction exists on the card.");
                }
            }
            Client.Internal.File.Get(DirectorySelector.Config, remoteFile, localFile);
        }

        /// <summary>
        /// Loads the power correction from flash memory into general purpose memory.
        /// </summary>
        [SPICE3APICALL]
        public void Load()
        {
            Client.Adapter.Call("LoadPowerCorrection");
        }

        /// <summary>
        /// Stores the power correction from general purpose memory into flash memory.
        /// </summary>
        [SPICE3APICALL]
        public void Store()
        {
            Client.Adapter.Call("StorePowerCorrection");
        }

        [SPICE3APICALL]
        public void ChangeValue(OBNELIN.SPICE3.Utils.Point3D position, double factor)
        {
            Client.Adapter.Call("ChangePowerCorrectionValue", position, factor);
        }

        [SPICE3APICALL]
        public OpticalParameters GetOpticalParameters()
        {
            return Client.Adapter.Call<OpticalParameters>("GetOpticalParametersPowerCorrection");
        }
    }
}
