using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using NLog;
using OBNELIN.SPICE3.Driver;

namespace OBNELIN.SPICE3.RTB
{
    /// <summary>
    /// Variables are keyed by their numeric index, which is also the file name stem on disk.
    /// </summary>
    public class CardVariableCollection<T> : Dictionary<uint, CardVariable<T>>
    {
        private readonly string _Name;
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        private static readonly Logger infoToErrorLog = LogManager.GetLogger("OBNELIN.SPICE3.RTB.InfoToErrorLog");

        /// <summary>Create new Instance of CardVariableCollection</summary>
        /// <param name="name">Name of the collection used for reporting errors</param>
        public CardVariableCollection(string name) {
            _Name = name;
        }

        /// <summary>Gets or sets the CardVariable with the specified index</summary>
        /// <param name="index">CardVariable index</param>
        /// <returns>The CardVariable at the specified index</returns>
        public new CardVariable<T> this[uint index] {
            get {
                try {
                    return base[index];
                }
                catch (Exception ex) {
                    // Any lookup failure is rethrown with the collection name so the message says
                    // which kind of variable was missing.
                    throw new KeyNotFoundException($"The given {_Name} variable does not exist.", ex);
                }
            }
            set {
                base[index] = value;
            }
        }

        /// <summary>Adds a new CardVariable to the collection.</summary>
        /// <param name="key">CardVariable index</param>
        /// <param name="name">CardVariable name</param>
        /// <param name="value">Value to add to the CardVariable collection</param>
        public void Add(uint key, string name, T value) {
            CardVariable<T> variable = new CardVariable<T>(name, value);
            Add(key, variable);
        }

        /// <summary>Get the path relative to command path for a variable</summary>
        /// <param name="key">The CardVariable to return the relative path for</param>
        /// <returns>The relative path</returns>
        private string GetFileName(uint key) {
            // The collection name doubles as the file extension, so variable 5 in a collection
            // named "Speed" is stored as "5.Speed" in the command directory.
            return Path.Combine(FileManager.FileDirs[DirectorySelector.command], $"{key}.{_Name}");
        }

        /// <summary>Remove a CardVariable from the collection</summary>
        /// <param name="key">Index of CardVariable to remove</param>
        /// <param name="fromDisk">Indicates whether or not the CardVariable should be removed from disk</param>
        public new void Remove(uint key, bool fromDisk) {
            // The in-memory entry is removed whether or not it existed; the file is deleted only
            // when asked and only if present.
            base.Remove(key);
            if (fromDisk) {
                // Remove the variable from disk
                string fileName = GetFileName(key);
                if (File.Exists(fileName)) {
                    NativeFile.Delete(fileName);
                }
            }
        }

        /// <summary>Stores a CardVariable to disk</summary>
        /// <param name="key">Index of the CardVariable to store</param>
        public void Store(uint key) {
            // Checked before any file is touched so no temp file is created for an unknown key.
            if (!ContainsKey(key)) {
                throw new KeyNotFoundException("Could not find variable with the given name.");
            }

            // Serialize variable to disk
            string fileName = GetFileName(key);
            try {
                string tmpFileName = fileName + ".tmp";
                using (FileStream stream = File.Open(tmpFileName, FileMode.Create)) {
                    CardVariable<T> item = this[key];
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(CardVariable<T>));
                    serializer.WriteObject(stream, item);
                }
                // Both checks guard against a temp file that was never written or was left empty
                // before it replaces the stored file.
                if (!File.Exists(tmpFileName)) {
                    throw new FileNotFoundException(tmpFileName);
                }
                FileInfo fi = new FileInfo(tmpFileName);
                if (fi.Length <= 0) {
                    throw new Exception($"File is empty: {tmpFileName}");
                }
                // Only a complete, non-empty temp file replaces the stored variable, so a failed
                // write leaves the previous file (and its backup) in place.
                NativeFile.Rename(tmpFileName, fileName, $"{fileName}.bak", true);
            }
            catch (Exception ex) {
                // Every failure, including the key check above being skipped, surfaces to callers
                // as an IOException with the cause kept as inner exception.
                throw new IOException($"Unable to serialize {fileName} to disk.", ex);
            }
        }

        /// <summary>Load a CardVariable from disk</summary>
        /// <param name="key">Index of the CardVariable to load</param>
        public void Load(uint key) {
            string fileName = GetFileName(key);
            if (!File.Exists(fileName)) {
                throw new FileNotFoundException("Unable to deserialize variable from disk. Variable could not be found.");
            }

            CardVariable<T> variable = null;
            using (FileStream stream = File.Open(fileName, FileMode.Open, FileAccess.Read)) {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(CardVariable<T>));
                variable = (CardVariable<T>)serializer.ReadObject(stream);
            }

            // A null result from the serializer is reported as a failure instead of storing a null
            // entry; an existing entry for the key is overwritten.
            this[key] = variable ?? throw new NullReferenceException($"{_Name} variable could not be de-serialized!");
        }

        /// <summary>Check if a CardVariable exists in the collection</summary>
        /// <param name="key">Index of the CardVariable to check</param>
        /// <returns><b>true</b> if the CardVariable is in the collection</returns>
        public bool Exists(uint key) {
            return ContainsKey(key);
        }

        /// <summary>Get a list of all CardVariables currently stored on disk</summary>
        /// <returns>A list of stored CardVariables</returns>
        public List<string> GetStoredNames() {
            // Get file listing in command directory
            string commandDirectory = FileManager.FileDirs[DirectorySelector.command];
            if (!Directory.Exists(commandDirectory)) {
                throw new ArgumentException("Variable directory does not exist!");
            }

            // Every file with this collection's extension is read, so a file that fails to
            // deserialize throws out of this method rather than being skipped.
            string[] variables = Directory.GetFiles(commandDirectory, $"*.{_Name}", SearchOption.TopDirectoryOnly);
            List<string> names = new List<string>();
            foreach (string variableFileName in variables) {
                // Load variable
                CardVariable<T> variable = null;
                using (FileStream stream = File.Open(variableFileName, FileMode.Open, FileAccess.Read)) {
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(CardVariable<T>));
                    variable = (CardVariable<T>)serializer.ReadObject(stream);
                }

                // Get names
                if (variable != null) {
                    names.Add(variable.Name);
                }
            }
            return names;
        }

        /// <summary>Deserialize all CardVariables from disk</summary>
        public void LoadAll() {
            // Get file listing in command directory
            string commandDirectory = FileManager.FileDirs[DirectorySelector.command];
            // A missing directory means nothing to load, unlike the listing method which throws in
            // this case.
            if (!Directory.Exists(commandDirectory)) {
                return;
            }

            string[] variables = Directory.GetFiles(commandDirectory, $"*.{_Name}", SearchOption.TopDirectoryOnly);
            int added = 0;
            foreach (string variableFileName in variables) {
                FileInfo variableInfo = new FileInfo(variableFileName);
                // The file name must start with a decimal index followed by a dot, e.g. "12.Speed"
                // gives 12; a name that does not parse throws here, outside the try, and stops the
                // whole load.
                uint index = Convert.ToUInt32(variableInfo.Name.Substring(0, variableInfo.Name.IndexOf('.')));
                try {
                    Load(index);
                    added++;
                }
                catch (Exception ex) {
                    // A variable that fails to load is logged and skipped so the remaining ones
                    // still load.
                    log.Error(ex, $"Unable to load {_Name} variable: {index}");
                }
            }
            // The count covers only variables loaded without error.
            infoToErrorLog.Info($"Loaded {added} {_Name} variables from disk.");
        }
    }
}
