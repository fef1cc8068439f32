/*
 * Base for configuration objects that are serialised as XML through DataContractSerializer and
 * carry a ConfigVersion number. Derived classes pass their current version to the protected
 * constructor, and Load and Save read and write files using T's data contract. After loading,
 * VersionChecker compares the stored version with the one a newly constructed instance of the same
 * runtime type reports. ToString uses reflection to print every public instance property.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace OBNELIN.SPICE3
{
    [Serializable]
    [DataContract]
    public abstract class ConfigBase : IConfig
    {
        [DataMember]
        public int ConfigVersion { get; internal set; }

        /// <summary>
        /// Reached only through the protected constructor, which overwrites the -1 straight away.
        /// </summary>
        private ConfigBase()
        {
            ConfigVersion = -1;
        }

        protected ConfigBase(int configVersion) : this()
        {
            ConfigVersion = configVersion;
        }

        public int GetConfigVersion()
        {
            return ConfigVersion;
        }

        /// <summary>
        /// Prints public instance properties as Name=value joined by ", ", choosing a format by
        /// property type; control characters inside element text are rewritten as bracketed hex
        /// codes.
        /// </summary>
        public override string ToString()
        {
            PropertyInfo[] props = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
            var sb = new StringBuilder();

            if (props.Length > 0)
            {
                foreach (PropertyInfo prop in props)
                {
                    if (sb.Length > 0) sb.Append(", ");
                    Type t = prop.PropertyType;
                    // IDictionary is tested before IEnumerable because every dictionary is also
                    // enumerable; entries print as [key]{ value }.
                    if (typeof(IDictionary).IsAssignableFrom(t))
                    {
                        sb.Append(prop.Name + "=[ ");
                        int j = 0;
                        var value = prop.GetValue(this, null);
                        if (value != null)
                        {
                            foreach (DictionaryEntry item in (IDictionary)value)
                            {
                                if (j > 0) sb.Append(", ");
                                // \p{Cc} matches control characters; each is replaced by its code
                                // in two hex digits, e.g. a tab becomes [09].
                                var s = Regex.Replace(Convert.ToString(item.Value, System.Globalization.CultureInfo.InvariantCulture), @"\p{Cc}", m => $@"[{(byte)m.Value[0]:X2}]");
                                sb.Append($"[{item.Key}]{{ {s} }}");
                                j++;
                            }
                        }
                        else
                        {
                            sb.Append("null");
                        }
                        sb.Append(" ]");
                    }
                    else if (typeof(IEnumerable).IsAssignableFrom(t))
                    {
                        // A string property also lands here, because string is IEnumerable of
                        // char; each char is primitive, so "ab" prints as Name=[ a, b ].
                        sb.Append(prop.Name + "=[ ");
                        int j = 0;
                        var value = prop.GetValue(this, null);
                        if (value != null)
                        {
                            foreach (var item in (IEnumerable)value)
                            {
                                if (j > 0) sb.Append(", ");
                                var s = Regex.Replace((item == null ? "(null)" : Convert.ToString(item, System.Globalization.CultureInfo.InvariantCulture)), @"\p{Cc}", m => $@"[{(byte)m.Value[0]:X2}]");
                                var type = item?.GetType();
                                // Null items, primitives and enums print bare; other items are
                                // prefixed with their index, e.g. [0]{ ... }.
                                if (type == null || type.IsPrimitive || type.IsEnum)
                                {
                                    sb.Append(s ?? "");
                                }
                                else
                                {
                                    sb.Append($"[{j}]{{ {s} }}");
                                }
                                j++;
                            }
                        }
                        else
                        {
                            sb.Append("null");
                        }
                        sb.Append(" ]");
                    }
                    else if (typeof(double).Equals(t))
                    {
                        double d = (double)prop.GetValue(this, null);
                        // Uses the "g" format in the invariant culture, so 0.5 prints as 0.5 in
                        // any locale.
                        string s = d.ToString("g", System.Globalization.CultureInfo.InvariantCulture);
                        sb.Append(prop.Name + "=" + s);
                    }
                    else
                    {
                        var value = prop.GetValue(this, null);
                        var s = value == null ? "(null)" : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
                        // Primitives and enums print bare; other objects are wrapped in braces, as
                        // in Name={ ... }.
                        if (t.IsPrimitive || t.IsEnum)
                        {
                            sb.Append(prop.Name + "=" + s); 
                        }
                        else
                        {
                            sb.Append(prop.Name + "={ " + s + " }");
                        }
                    }
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Activator.CreateInstance needs a public parameterless constructor on the runtime type,
        /// and the new instance reports the version set by that constructor. For example, code
        /// version 3 with file version 2 returns false, 3 with 3 returns true, and 3 with 5 throws
        /// VersionMismatchException.
        /// </summary>
        public bool VersionChecker()
        {
            var internalVersion = ((IConfig)(Activator.CreateInstance(GetType()))).GetConfigVersion();
            var loadedVersion = GetConfigVersion();

            var deltaVersion = internalVersion - loadedVersion;

            if ((internalVersion - loadedVersion) < 0)
            {
                throw new VersionMismatchException($"The supplied configuration {GetType().FullName} version {loadedVersion} is newer than the latest version {internalVersion} supported by the firmware.");
            }

            return deltaVersion == 0;
        }

        protected abstract void init();

        /// <summary>
        /// Opens the file read-only and deserialises it as T; DataContractSerializer does not run
        /// T's constructors, so ConfigVersion holds whatever the file stores.
        /// </summary>
        public static T Load<T>(string filename) where T : ConfigBase, new()
        {
            var serializer = new DataContractSerializer(typeof(T));
            using (var fReader = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                return (T)serializer.ReadObject(fReader);
            }
        }

        /// <summary>
        /// Writes this object as indented XML with T's data contract, replacing any existing file;
        /// reading it back calls for Load with a matching T.
        /// </summary>
        public void Save<T>(string filename) where T : ConfigBase
        {
            var serializer = new DataContractSerializer(typeof(T));
            var writerSettings = new XmlWriterSettings {Indent = true};
            using (XmlWriter fWriter = XmlWriter.Create(filename, writerSettings))
            {
                serializer.WriteObject(fWriter, this);
            }
        }
    }
}
