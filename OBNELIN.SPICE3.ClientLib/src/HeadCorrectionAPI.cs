/*
 * Moves head correction files between the host and the controller's CoreCD directory, and forwards
 * the related selection, hash and persistence commands. Files are copied through
 * Client.Internal.File, and the card file name is built from a single index derived from head and
 * correction. Set uploads the file under a temporary name and then tells the controller to apply
 * it, so Put must finish before SetHeadCorrection is sent.
 */
using System;
using System.Collections.Concurrent;
using System.IO;

using OBNELIN.SPICE3.ClientLib;

namespace OBNELIN.SPICE3.ClientLib
{
    public class HeadCorrectionAPI : Spice3API
    {
        /// <summary>
        /// Put rejects any local file above 128 MB (134217728 bytes) before starting an upload.
        /// </summary>
        private const int _maxCorrectionBytes = 1024 * 1024 * 128; // 128 MB

        internal HeadCorrectionAPI(ClientAPI client) : base(client)
        { }

        /// <summary>
        /// Combines the two numbers into one file index: head 1 with correction 2 gives 1 + 4 = 5.
        /// The index is distinct for every pair only while head is 0 or 1.
        /// </summary>
        private int ToIndex(int head, int correction)
        {
            return head + 2 * correction;
        }

        [SPICE3APICALL]
        public bool Exists(int head, int correction = 0)
        {
            return Client.Adapter.Call<bool>("HeadCorrectionExists", head, correction);
        }

        [SPICE3APICALL]
        public void Delete(int head = 0, int correction = 0)
        {
            Client.Adapter.Call("HeadCorrectionDelete", head, correction);
        }

        [SPICE3APICALL]
        public void Get(int head, int correction, string localFile)
        {
            // Prefers the temporary name written by Put and falls back to the
            // head{index}Correction name. If neither exists in CoreCD, a FileNotFoundException
            // names the head and the correction.
            string cardFile = string.Format("_tmpHeadCorrection{0}.{1}", ToIndex(head, correction), "sc3");
            if (!Client.Internal.File.Exists(DirectorySelector.CoreCD, cardFile))
            {
                cardFile = string.Format("head{0}Correction.{1}", ToIndex(head, correction), "sc3");
                if (!Client.Internal.File.Exists(DirectorySelector.CoreCD, cardFile))
                    throw new FileNotFoundException(String.Format("No head correction {0} for head {1} exists on the card.", correction, head));
            }
            Client.Internal.File.Get(DirectorySelector.CoreCD, cardFile, localFile);
        }

        public void Get(int head, string localFile)
        {
            Get(head, 0, localFile);
        }

        [SPICE3APICALL]
        private void Put(int head, int correction, string localFile)
        {
            // These checks run on the host before any transfer, so a missing or oversized file
            // leaves the card untouched.
            if (!File.Exists(localFile))
                throw new FileNotFoundException(String.Format("{0} not found.", localFile));

            FileInfo info = new FileInfo(localFile);
            if (info.Length > _maxCorrectionBytes)
                throw new FormatException("Correction size exceeds the limit of the hardware");

            string locFile = string.Format("_tmpHeadCorrection{0}.{1}", ToIndex(head, correction), "sc3");
            DirectorySelector path = DirectorySelector.CoreCD;
            Client.Internal.File.Put(path, locFile, localFile);
        }

        [SPICE3APICALL]
        public void Set(int head, int correction, string localFile)
        {
            // The upload comes first because SetHeadCorrection receives only the head and
            // correction numbers, not the file contents.
            Put(head, correction, localFile);
            Client.Adapter.Call("SetHeadCorrection", head, correction);
        }

        public void Set(int head, string localFile)
        {
            Set(head, 0, localFile);
        }

        [SPICE3APICALL]
        public void Load()
        {
            Client.Adapter.Call("LoadHeadCorrections");
        }

        [SPICE3APICALL]
        public void Store()
        {
            Client.Adapter.Call("StoreHeadCorrections");
        }

        [SPICE3APICALL]
        public OpticalParameters GetOpticalParameters(int head, int correction = 0)
        {
            return Client.Adapter.Call<OpticalParameters>("GetOpticalParametersHeadCorrection", head, correction);
        }

        [SPICE3APICALL]
        public string GetHash(int head, int correction = 0)
        {
            return Client.Adapter.Call<String>("GetHeadCorrectionHash", head, correction);
        }

        [SPICE3APICALL]
        public void SelectCorrection(int head, int correction)
        {
            Client.Adapter.Call("SelectHeadCorrection", head, correction);
        }

        [SPICE3APICALL]
        public int GetSelectedCorrection(int head)
        {
            return Client.Adapter.Call<int>("GetSelectedHeadCorrection", head);
        }
    }
}
