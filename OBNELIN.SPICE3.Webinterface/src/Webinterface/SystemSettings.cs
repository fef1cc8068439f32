/*
 * Each read parses the settings file again on top of a copy of the defaults. Each write reads that
 * merged set, changes one key and rewrites the whole file, defaults included. The properties and
 * per-interface methods only pick a key, adding the interface number to "ip" or "nm", and convert
 * the text to or from bool or int.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace OBNELIN.SPICE3.Webinterface
{
    /// <summary>
    /// The card's system settings as the web interface shows and changes them, kept as
    /// "key=value" lines in the settings file; a value that is not there has its default.
    /// Every change is written at once.
    /// </summary>
    public class SystemSettings
    {
        private static readonly string _settingsFile = Driver.Utils.HardwarePath("/etc/spice3/system.settings");
        private static readonly Dictionary<string, string> _defaults = new Dictionary<string, string>
        {
            { "upnp", "true" }, { "connections", "1" }, { "ip0", "DHCP" }, { "nm0", "255.255.0.0" },
            { "ip1", "DHCP" }, { "nm1", "255.255.0.0" }, { "gw", "" },
        };

        public bool UpnpEnabled
        {
            // bool.Parse ignores case and throws FormatException on any other text in the file;
            // the setter writes lower case to match the default "true".
            get => bool.Parse(Get("upnp"));
            set => Set("upnp", value.ToString().ToLower());
        }

        public int ConnectionLimit
        {
            get => int.Parse(Get("connections"));
            set => Set("connections", value.ToString());
        }

        /// <summary>
        /// nic 1 gives the key "ip1". A number with neither a default nor a file line, such as 2,
        /// makes Get throw KeyNotFoundException.
        /// </summary>
        public string GetIp(int nic) => Get("ip" + nic);

        public void SetIp(int nic, string ip) => Set("ip" + nic, ip);

        public string GetNetmask(int nic) => Get("nm" + nic);

        public void SetNetmask(int nic, string netmask) => Set("nm" + nic, netmask);

        public string GetDefaultGateway() => Get("gw");

        public void SetDefaultGateway(string gateway) => Set("gw", gateway);

        private static Dictionary<string, string> Read()
        {
            var values = new Dictionary<string, string>(_defaults);
            if (File.Exists(_settingsFile))
            {
                foreach (var line in File.ReadAllLines(_settingsFile).Where(l => l.Contains('=')))
                {
                    // The line is split at the first '=', so "a=b=c" stores "b=c" under "a". A
                    // later line for the same key wins, and keys outside the defaults are kept and
                    // rewritten by Set.
                    values[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
                }
            }
            return values;
        }

        private static string Get(string key) => Read()[key];

        private static void Set(string key, string value)
        {
            var values = Read();
            values[key] = value;
            Directory.CreateDirectory(Path.GetDirectoryName(_settingsFile));
            File.WriteAllLines(_settingsFile, values.Select(v => v.Key + "=" + v.Value));
        }
    }
}
