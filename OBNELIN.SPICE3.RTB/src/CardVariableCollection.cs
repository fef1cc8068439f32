/*
 * Keeps card variables in memory keyed by an unsigned number and mirrors each one to its own JSON
 * file in the variable directory. Store writes to a temporary file, checks that it is not empty,
 * then passes it to a rename helper along with a backup path. Load reads one file back into the
 * dictionary, and LoadAll loads every matching file, logging failures instead of throwing them.
 * GetStoredNames reads the files only to collect names, without touching the dictionary.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using OBNELIN.SPICE3.Driver;
using OBNELIN.SPICE3.Utils;

namespace OBNELIN.SPICE3.RTB
{
    /// <summary>
    /// U must be a card variable of T so that each deserialized item can report its name.
    /// </summary>
    public class CardVariableCollection<U, T> : Dictionary<uint, U> where U : ICardVariable<T>
    {
        private static readonly NLog.Logger _log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Used both in error messages and as the file extension, so key 7 in a collection named
        /// "int" maps to the file 7.int.
        /// </summary>
        private readonly string _Name;

        public CardVariableCollection(string name)
        {
            this._Name = name;
        }

        /// <summary>
        /// Hides the dictionary indexer so that a missing key raises a KeyNotFoundException naming
        /// this collection, with the original exception kept as the inner one.
        /// </summary>
        public new U this[uint index]
        {
            get
            {
                try
                {
                    return base[index];
                }
                catch (Exception e)
                {
                    throw new KeyNotFoundException(string.Format("The given {0} variable does not exist.", _Name), e);
                }
            }

            set
            {
                base[index] = value;
            }
        }

        private string GetFileName(uint key)
        {
            return Path.Combine(FileManager.FileDirs[DirectorySelector.VariableDir], string.Format("{0}.{1}", key, _Name));
        }

        /// <summary>
        /// A key that is absent from memory is not an error here, and with fromDisk set the file is
        /// still deleted.
        /// </summary>
        public new void Remove(uint key, bool fromDisk)
        {
            base.Remove(key);

            if (fromDisk)
            {
                //Delete the stored file, if there is one.
                var filepath = this.GetFileName(key);
                if (File.Exists(filepath))
                    File.Delete(filepath);
            }
        }

        public void Store(uint key)
        {
            if (!ContainsKey(key))
                throw new KeyNotFoundException("Could not find variable with the given name.");

            var filepath = this.GetFileName(key);

            try
            {
                // Writing to a side file first leaves the existing file untouched if serialization
                // fails partway.
                var tempPath = filepath + ".tmp";

                //save
                using (var fileStream = File.Open(tempPath, FileMode.Create))
                {
                    var serializedCollection = this[key];
                    new DataContractJsonSerializer(typeof(U)).WriteObject(fileStream, serializedCollection);
                }
                //quick way to check if the write succeeded
                FileInfo fileInfo = new FileInfo(tempPath);
                if (fileInfo.Length <= 0)
                {
                    throw new Exception($"File is empty: {tempPath}");
                }

                //rename with backup
                NativeFile.RenameWithBackup(tempPath, filepath, $"{filepath}.bak");
            }
            catch (Exception e)
            {
                // Any failure inside the try, including the empty-file check, is raised as an
                // IOException carrying the target path.
                throw new IOException(string.Format("Unable to serialize {0} to disk.", filepath), e);
            }
        }

        /// <summary>
        /// This will replace the current entry in the dictionary, if one already exists for the given key.
        /// </summary>
        /// <param name="key">The identifying key for the variable.</param>
        public void Load(uint key)
        {
            var filename = this.GetFileName(key);
            if (!File.Exists(filename))
                throw new FileNotFoundException("Unable to deserialize variable from disk. Variable could not be found.");

            U? deserializedCollection = default;

            //Load the object(s) from disk.
            using (var fileStream = File.Open(filename, FileMode.Open, FileAccess.Read))
            {
                // If the file deserializes to null, the assignment below throws and any existing
                // entry stays unchanged.
                deserializedCollection = (U?)new DataContractJsonSerializer(typeof(U)).ReadObject(fileStream);
            }

            //Save the loaded object to the correct position in the collection.
            this[key] = deserializedCollection ?? throw new NullReferenceException(string.Format("{0} variable could not be de-serialized!", _Name));
        }

        public bool Exists(uint key)
        {
            return ContainsKey(key);
        }

        public List<string> GetStoredNames()
        {
            var directoryPath = FileManager.FileDirs[DirectorySelector.VariableDir];
            if (!Directory.Exists(directoryPath))
                throw new ArgumentException("Variable directory does not exist!");

            string[] allfiles = Directory.GetFiles(directoryPath, string.Format("*.{0}", _Name), SearchOption.TopDirectoryOnly);

            List<string> variableNames = new List<string>();
            foreach (var f in allfiles)
            {
                U? variable = default;

                using (var fileStream = File.Open(f, FileMode.Open, FileAccess.Read))
                {
                    variable = (U?)new DataContractJsonSerializer(typeof(U)).ReadObject(fileStream);
                }

                // Names come from the file contents, not the file names; an open or parse error is
                // not caught and ends the whole call.
                if (variable != null)
                    variableNames.Add(variable.GetName());
            }

            return variableNames;
        }

        public void LoadAll()
        {
            var directoryPath = FileManager.FileDirs[DirectorySelector.VariableDir];
            // A missing directory means there is nothing to load, whereas GetStoredNames throws in
            // the same case.
            if (!Directory.Exists(directoryPath))
            {
                //return quietly
                return;
            }

            string[] allfiles = Directory.GetFiles(directoryPath, string.Format("*.{0}", _Name), SearchOption.TopDirectoryOnly);

            int count = 0;
            foreach (var f in allfiles)
            {
                FileInfo fileInfo = new FileInfo(f);
                // The key is the file name up to its first dot, so "12.int" gives 12; a
                // non-numeric prefix throws here, outside the try, and stops the loop.
                var key = Convert.ToUInt32(fileInfo.Name.Substring(0, fileInfo.Name.IndexOf('.')));

                try
                {
                    this.Load(key);
                    count++;
                }
                catch (Exception e)
                {
                    _log.Error(e, string.Format("Unable to load {0} variable: {1}", _Name, key));
                }
            }
            _log.Info(string.Format("Loaded {0} {1} variables from disk.", count, _Name));
        }
    }
}
