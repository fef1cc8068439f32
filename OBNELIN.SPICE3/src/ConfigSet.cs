/*
 * Holds a versioned dictionary of configuration sections keyed by ConfigSection and saves it as
 * indented XML through DataContractSerializer. Load checks the root element name: files with the
 * older root name are rewritten line by line by import into the current element, type and
 * namespace names, then deserialized; other files are read directly. Deserialization skips the
 * constructor, so an OnDeserializing hook creates the dictionary first. VersionChecker compares
 * the stored version with the one this code supports.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;

namespace OBNELIN.SPICE3 {
    /// <summary>
    /// The serializer needs these KnownType entries to resolve the concrete types stored behind the
    /// IConfig values; a section type not listed here cannot be deserialized.
    /// </summary>
    [DataContract, KnownType(typeof(SystemConfig)), KnownType(typeof(ScannerConfig)), KnownType(typeof(LaserConfig))]
    [KnownType(typeof(ProcessVariables)), KnownType(typeof(MotfConfig)), KnownType(typeof(GpioConfig))]
    [KnownType(typeof(SpiConfig)), KnownType(typeof(QuadratureDecoderConfig))]
    public class ConfigSet : IConfig {
        /// <summary>
        /// New instances get this value, and VersionChecker rejects files that carry a higher one.
        /// </summary>
        const int CurrentConfigVersion = 1; // 現在のConfigの世代

        [DataMember]
        public int ConfigVersion { get; private set; }

        [DataMember]
        public Dictionary<ConfigSection, IConfig> Configs { get; private set; }

        public ConfigSet() {
            ConfigVersion = CurrentConfigVersion;
            init();
        }

        public int GetConfigVersion() {
            return ConfigVersion;
        }

        /// <summary>
        /// As ConfigBase.VersionChecker: true when current, false when older, and
        /// VersionMismatchException when newer than this version supports.
        /// </summary>
        public bool VersionChecker() {
            // With supported version 1: stored 2 throws, stored 0 returns false, stored 1 returns
            // true.
            if (ConfigVersion > CurrentConfigVersion)
                throw new VersionMismatchException($"The supplied configuration {GetType().FullName} version {ConfigVersion} is newer than the latest version {CurrentConfigVersion} supported.");
            return ConfigVersion == CurrentConfigVersion;
        }

        public void init() {
            Configs = new Dictionary<ConfigSection, IConfig>();
        }

        [OnDeserializing()]
        private void SetValuesOnDeserializing(StreamingContext context) {
            // Leaves Configs as an empty dictionary, not null, when the XML has no Configs
            // element.
            init();
        }

        static ConfigSet import(string filename) {
            using (var ms = new MemoryStream())
            using (var s = new StreamWriter(ms)) {
                using (var r = new StreamReader(filename)) {
                    // Each line is rewritten on its own, so a name split across two lines is not
                    // matched; lines are written back without their line breaks.
                    while (r.ReadLine() is string line) {
                        var converted = line;
                        converted = Regex.Replace(converted, "MainWindow\\.ConfigSet", "ConfigSet");
                        converted = Regex.Replace(converted, "xmlns=\"http\\://schemas\\.datacontract\\.org/2004/07/SPICE3Config\"", "xmlns=\"http://schemas.datacontract.org/2004/07/OBNELIN.SPICE3\"");
                        converted = Regex.Replace(converted, "KeyValueOfConfigSectionsanyTypet8EmTlGh", "KeyValueOfConfigSectionanyTypeu0zbsp_SY");
                        converted = Regex.Replace(converted, ">MotF<", ">Motf<");
                        converted = Regex.Replace(converted, ">Ports<", ">Gpio<");
                        converted = Regex.Replace(converted, "i:type=\"GpioInfo\"", "i:type=\"GpioConfig\"");
                        converted = Regex.Replace(converted, "KeyValueOfIOPortPortInfoxj1wXMRF", "KeyValueOfIOPortPortConfigTcX0WZxl");
                        // The captured optional slash lets one pattern rename both opening and
                        // closing tags.
                        converted = Regex.Replace(converted, "<(/?)Level>", "<$1IOLevel>");
                        s.Write(converted);
                    }
                }
                // Flushing moves the buffered text into the memory stream, and rewinding lets the
                // serializer read it from the start.
                s.Flush();
                ms.Position = 0;

                // The as cast gives null if the root object is not a ConfigSet.
                return new DataContractSerializer(typeof(ConfigSet)).ReadObject(ms) as ConfigSet;
            }
        }

        public static ConfigSet Load(string filename) {
            var xmlDocument = new XmlDocument();
            xmlDocument.Load(filename);
            // The whole file is parsed here only to pick the path, so malformed XML throws before
            // either reader runs.
            if (xmlDocument.DocumentElement.Name == "MainWindow.ConfigSet") {
                return import(filename);
            } else {
                var dataContractSerializer = new DataContractSerializer(typeof(ConfigSet));
                using (var fs = new FileStream(filename, FileMode.Open, FileAccess.Read)) {
                    return dataContractSerializer.ReadObject(fs) as ConfigSet;
                }
            }
        }

        public void Save(string filename) {
            var dataContractSerializer = new DataContractSerializer(typeof(ConfigSet));
            var settings = new XmlWriterSettings() { Indent = true };
            using (var writer = XmlWriter.Create(filename, settings)) {
                dataContractSerializer.WriteObject(writer, this);
            }
        }
    }
}
