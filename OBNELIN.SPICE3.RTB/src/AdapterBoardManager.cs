/*
 * Keeps one cached config and one presence flag per adapter slot, and converts between IOPort
 * values, slot indices and AdapterBoardEeprom instances. The singleton's constructor builds a
 * per-port lookup from card ID to name out of the .conf files in the global and user directories.
 * The static constructor registers extension classes found by reflection, keyed by adapter name.
 * Scan and Enable fill the caches from the EEPROMs, and SetAndUpgradeConfig writes a config and
 * updates the cache. An extension is found by going from a slot's cached CardID through the name
 * lookup to the registry, so a card ID with no named .conf file runs no extension.
 */
namespace OBNELIN.SPICE3.RTB
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using NLog;
    using OBNELIN.SPICE3.Driver;
    using OBNELIN.SPICE3.RTB.AdapterBoardExtensions;
    using OBNELIN.SPICE3.Utils;

    internal class AdapterBoardManager
    {
        /// <summary>
        /// Slots 0 and 1 are the stimulus ports, and slots from this count upward are GPIO ports.
        /// </summary>
        private const int StimAdapterCount = 2;

        /// <summary>
        /// Both arrays are indexed by slot (adapter ID) and sized by the emulated EEPROM's device
        /// count. That count also bounds SupportedAdapterCount and the loop in Scan.
        /// </summary>
        private readonly AdapterBoardConfig[] _configs = new AdapterBoardConfig[((Eeprom)EmulatedEeprom.Instance).DeviceCount];
        private readonly bool[] _isPresentArray = new bool[((Eeprom)EmulatedEeprom.Instance).DeviceCount] ;
        internal readonly string AdapterGlobalPath;
        internal readonly string AdapterUserPath;
        internal readonly Dictionary<IOPort, TwoWayLookup<uint, string>> AdapterBoardIdNameMapping = new Dictionary<IOPort, TwoWayLookup<uint, string> >();
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Static field initializers run in textual order, so _log is set before this constructor
        /// logs. The static constructor body, which registers the extensions, runs only after all
        /// initializers.
        /// </summary>
        internal static AdapterBoardManager Instance { get; } = new AdapterBoardManager();

        private static readonly Dictionary<string, IAdapterBoardExtension> AdapterBoardExtension = new Dictionary<string, IAdapterBoardExtension>();
        public int SupportedAdapterCount => this._configs.Length;
        static AdapterBoardManager()
        {
            GetAdapterExtensions();
        }

        /// <summary>
        /// For each port a config lists, the first CardID seen keeps its name. The global directory
        /// is read before the user one, so a user file cannot rename a card ID already named
        /// globally. Configs without a name are skipped. If listing either directory fails, the
        /// scan ends and keeps only the mappings added so far.
        /// </summary>
        private AdapterBoardManager()
        {
            AdapterGlobalPath = Driver.Utils.HardwarePath("/etc/spice3/AdapterBoards/SupportedAdapters");
            AdapterUserPath = "home/spice3/AdapterBoards/SupportedAdapters";
            if (!Directory.Exists(this.AdapterUserPath))
            {
                Directory.CreateDirectory(this.AdapterUserPath);
            }

            try
            {
                foreach (string path in new[] { this.AdapterGlobalPath, this.AdapterUserPath })
                {
                    foreach (string file in Directory.GetFiles(path, "*.conf"))
                    {
                        AdapterBoardConfig config;
                        try
                        {
                            config = AdapterBoardConfig.Load(file);
                        }
                        catch (Exception e)
                        {
                            _log.Warn(e, "Skipping AdapterBoardConfig {0}, because loading threw an exception.", file);
                            continue;
                        }
                      
                        if (!string.IsNullOrEmpty(config.Name))
                        {
                            foreach (IOPort port in config.PortConfigCollection.Ports.Keys)
                            {
                                if (!this.AdapterBoardIdNameMapping.ContainsKey(port))
                                {
                                    this.AdapterBoardIdNameMapping.Add(port, new TwoWayLookup<uint, string>());
                                }
                                if (!this.AdapterBoardIdNameMapping[port].ContainsKey(config.CardID))
                                {
                                    this.AdapterBoardIdNameMapping[port].Add(config.CardID, config.Name);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _log.Warn(e, "Unable to read existing AdapterBoardConfigs, because loading threw an exception.");
            }
        }

        /// <summary>
        /// Registers one instance per concrete, non-generic class in the extensions namespace that
        /// carries AdapterBoardExtensionAttribute. Each instance is created with its parameterless
        /// constructor and keyed by the attribute's AdapterName. Any failure, such as a duplicate
        /// name, is rethrown as NotSupportedException. Because this runs in the static constructor,
        /// the type then fails to initialize.
        /// </summary>
        private static void GetAdapterExtensions()
        {
            foreach (var type in Assembly.GetExecutingAssembly().GetTypes())
            {
                if (type.Namespace == "OBNELIN.SPICE3.RTB.AdapterBoardExtensions" &&
                    type != null &&
                    type.IsClass &&
                    !type.IsAbstract &&
                    !type.IsArray &&
                    !type.IsEnum &&
                    !type.IsGenericType &&
                    !type.IsAbstract)
                {
                    try
                    {
                        if (Attribute.IsDefined(type, typeof(AdapterBoardExtensionAttribute)))
                        {
                            var methodClass = (IAdapterBoardExtension)Activator.CreateInstance(type);
                            var attribute = Attribute.GetCustomAttribute(type, typeof(AdapterBoardExtensionAttribute)) as AdapterBoardExtensionAttribute;
                            var adapterName = attribute.AdapterName;
                            AdapterBoardExtension.Add(adapterName, methodClass);
                        }
                    }
                    catch(Exception e)
                    {
                        throw new NotSupportedException("Unable to register command converter methods.", e);
                    }
                }
            }

        }

        internal void Init()
        {
            this.Scan();
        }

        /// <summary>
        /// Exceptions are logged per slot, so one bad adapter does not stop the others. A slot
        /// whose EEPROM is invalid, or whose load throws, keeps its previous config entry.
        /// </summary>
        internal void Scan()
        {
            for (int adapterID = 0; adapterID < ((Eeprom)EmulatedEeprom.Instance).DeviceCount; adapterID++)
            {
                try
                {
                    var e = new AdapterBoardEeprom(adapterID, ToAdapterPort(adapterID));
                    this._isPresentArray[adapterID] = e.IsPresent;
                    if (!e.IsValid)
                    {
                        continue;
                    }

                    var config = e.LoadConfig();
                    this._configs[adapterID] = config;
                }
                catch(Exception e)
                {
                    _log.Warn(e, "Unable to load eeprom {0}", adapterID);
                }
            }
        }

        /// <summary>
        /// The inverse of ToAdapterPort for the four adapter ports. Ports at or above STIM1 map to
        /// their offset from STIM1, and the others to their offset from GPIO_1 plus 2, so GPIO_1
        /// gives slot 2. Non-adapter ports and indices outside the slot arrays throw
        /// NotSupportedException.
        /// </summary>
        internal int ToAdapterIndex(IOPort port)
        {
            if (IsValidPort(port))
            {
                if (port >= IOPort.ADAPTER_BOARD_STIM1)
                {
                    int index = (int)port - (int)IOPort.ADAPTER_BOARD_STIM1;
                    if (index >= 0 && index < this.SupportedAdapterCount)
                    {
                        return index;
                    }
                }
                else
                {
                    int index = (int)port - (int)IOPort.ADAPTER_BOARD_GPIO_1 + StimAdapterCount;
                    if (index >= 0 && index < this.SupportedAdapterCount)
                    {
                        return index;
                    }
                }
            }

            throw new NotSupportedException($"Cannot access an adapter board on {port}.");
        }

        /// <summary>
        /// Slots 0 and 1 map to STIM1 plus the slot, and slot 2 and above map to GPIO_1 plus (slot
        /// - 2). For example, slot 3 maps to GPIO_1 + 1.
        /// </summary>
        internal static IOPort ToAdapterPort(int adapterIndex)
        {
            return (adapterIndex >= StimAdapterCount)
                ? IOPort.ADAPTER_BOARD_GPIO_1 + adapterIndex - StimAdapterCount
                : IOPort.ADAPTER_BOARD_STIM1 + adapterIndex;
        }

        /// <summary>
        /// Tests membership in the four adapter ports by setting one bit per enum value and
        /// masking.
        /// </summary>
        private static bool IsValidPort(IOPort port)
        {
            return ((1 << (int)port) & ((1 << (int)IOPort.ADAPTER_BOARD_STIM1) | (1 << (int)IOPort.ADAPTER_BOARD_STIM2) | (1 << (int)IOPort.ADAPTER_BOARD_GPIO_1) | (1 << (int)IOPort.ADAPTER_BOARD_GPIO_2))) != 0;
        }

        /// <summary>
        /// Returns false for non-adapter ports instead of throwing, so callers can probe any port.
        /// Every query is logged.
        /// </summary>
        internal bool IsPresent(IOPort port)
        {
            bool result = IsValidPort(port);
            if (result)
            {
                result = this._isPresentArray[ToAdapterIndex(port)];
            }
            _log.Info("IsPresent({0}): {1}", port, result);
            return result;
        }

        internal bool IsValid(IOPort port)
        {
            bool result = IsValidPort(port);
            if (result)
            {
                result = (this._configs[ToAdapterIndex(port)] != null);
            }
            return result;
        }

        /// <summary>
        /// Does nothing while the slot's hardware EEPROM is enabled, so a real board is never
        /// switched to emulation. Enabling reloads presence and config and runs the extension.
        /// Disabling runs the extension cleanup first, while the cached config still supplies the
        /// card ID, and only then clears the slot.
        /// </summary>
        internal void Enable(IOPort port, bool enable)
        {
            _log.Info($"Enable({port}, {enable})", port, enable);

            int adapterID = ToAdapterIndex(port);

            // Prevent socketBoard failure
            if (((Eeprom)HardwareEeprom.Instance).IsEnabled(adapterID))
            {
                return;
            }

            EmulatedEeprom.Instance.Enable(adapterID, enable);

            if (enable)
            {
                var e = new AdapterBoardEeprom(adapterID, port);
                this._isPresentArray[adapterID] = e.IsPresent;
                if (e.IsValid)
                {
                    var config = e.LoadConfig();
                    this._configs[adapterID] = config;
                }
                this.ExecuteAdapterBoardExtension(port);
            }
            else
            {
                this.CleanupAdapterBoardExtension(port);
                this._isPresentArray[adapterID] = false;
                this._configs[adapterID] = null;
            }
        }

        internal AdapterBoardConfig GetConfig(IOPort port)
        {
            if (!this.IsValid(port))
            {
                return null;
            }

            return this._configs[ToAdapterIndex(port)];
        }

        internal void SetAndUpgradeConfig(IOPort port, AdapterBoardConfig config, bool factory = false)
        {
            _log.Trace("Setting config for port '{0}' (IsPresent={1}, AllowFactoryAccess={2})...", port, this.IsPresent(port), factory);

            int adapterID = ToAdapterIndex(port);
            var e = new AdapterBoardEeprom(adapterID, port);

            // Factory access is granted when requested or when no board is present, so the factory
            // check never blocks an emulated write. The cache is updated only after StoreConfig
            // returns without throwing.
            e.StoreConfig(config, factory || !this.IsPresent(port));
            this._configs[adapterID] = config;

            // reload gpios to activate new fpga extension
            GpioConfigManager.Instance.Config = GpioConfigManager.Instance.Config;

            // As in ExecuteAdapterBoardExtensions, extensions run only for a present board.
            if (this.IsPresent(port))
            {
                this.ExecuteAdapterBoardExtension(port);
            }
        }

        /// <summary>
        /// The name must already be in this port's lookup. The .conf files are then loaded again,
        /// and the one that lists the port with exactly that name is used. The break leaves only
        /// the current directory's loop, so a match in the user directory replaces one from the
        /// global directory. Files that fail to load are logged and skipped.
        /// </summary>
        internal void SetAndUpgradeConfig(IOPort port, string name, bool factory = false)
        {
            AdapterBoardConfig foundConfig = null;

            if (!this.AdapterBoardIdNameMapping.ContainsKey(port) || !this.AdapterBoardIdNameMapping[port].ContainsKey(name))
            {
                throw new ArgumentException($"The name '{name}' is not recognized as a valid adapter for port {port}");
            }

            foreach (string path in new[] { this.AdapterGlobalPath, this.AdapterUserPath })
            {
                foreach (string file in Directory.GetFiles(path, "*.conf"))
                {
                    try
                    {
                        AdapterBoardConfig config = AdapterBoardConfig.Load(file);
                        if ((config.PortConfigCollection.Ports.ContainsKey(port)) &&
                         (config.Name != null) &&
                            (config.Name == name))
                        {
                            foundConfig = config;
                            break;
                        }
                    }
                    catch (Exception e)
                    {
                        _log.Warn("Skipping AdapterBoardConfig {0}, because loading threw an exception.{1}", file, e);
                    }
                }
            }

            if (foundConfig == null)
            {
                throw new FileNotFoundException($"Could not find an AdapterBoardConfig for port {port} with name '{name}'");
            }

            this.SetAndUpgradeConfig(port, foundConfig, factory);
        }



        /// <summary>
        /// The earlier checks make sure the slot has a cached config before its vendor ID is read.
        /// That vendor ID is compared with the value AdapterBoardEeprom uses for IsFactory.
        /// </summary>
        internal bool IsObnelinAdapterCard(IOPort port)
        {
            if (!IsValidPort(port))
            {
                return false;
            }

            if (!this.IsValid(port))
            {
                return false;
            }

            if (!this.IsPresent(port))
            {
                return false;
            }

            if (this._configs[ToAdapterIndex(port)].VendorID != 0x524C)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Names come from the reverse side of the lookup, and an unknown port gives an empty list.
        /// </summary>
        internal List<string> GetAvailableAdapterNames(IOPort port)
        {
            List<string> list = new List<string>();
            if (this.AdapterBoardIdNameMapping.ContainsKey(port))
            {
                list.AddRange(this.AdapterBoardIdNameMapping[port].ReverseKeys().ToList());
            }
            return list;
        }

        /// <summary>
        /// Returns an empty string when the slot has no config, and Unknown when its card ID has no
        /// name for this port. Non-adapter ports throw.
        /// </summary>
        internal string GetCurrentAdapterName(IOPort port)
        {
            int index = ToAdapterIndex(port);
            if (this._configs[index] == null)
            {
                return "";
            }

            if (this.AdapterBoardIdNameMapping.ContainsKey(port))
            {
                if (this.AdapterBoardIdNameMapping[port].ContainsKey(this._configs[index].CardID))
                {
                    return this.AdapterBoardIdNameMapping[port][this._configs[index].CardID];
                }
            }

            return "Unknown";
        }

        /// <summary>
        /// IsValid is evaluated first, so non-adapter enum values are skipped before they reach the
        /// exception in ToAdapterIndex.
        /// </summary>
        internal void ExecuteAdapterBoardExtensions()
        {
            foreach (IOPort port in Enum.GetValues(typeof(IOPort)))
            {
                if (IsValid(port) && IsPresent(port))
                {
                    ExecuteAdapterBoardExtension(port);
                }
            }

        }

        /// <summary>
        /// Runs the extension registered under the name of the slot's card ID. Init may change
        /// FpgaVersion in the cached config. If it does, the config is written back with factory
        /// access forced, so the factory check cannot block that write.
        /// </summary>
        internal void ExecuteAdapterBoardExtension(IOPort port)
        {
            int index = ToAdapterIndex(port);
            if (this._configs[index] != null && this.AdapterBoardIdNameMapping.ContainsKey(port) && this.AdapterBoardIdNameMapping[port].ContainsKey(this._configs[index].CardID))
            {
                var adapterName = this.AdapterBoardIdNameMapping[port][this._configs[index].CardID];
                if (AdapterBoardExtension.ContainsKey(adapterName))
                {
                    var fpgaVersion = this._configs[index].FpgaVersion;
                    AdapterBoardExtension[adapterName].Init(port, this._configs[index]);
                    // AdapterBoardExtension can manipulate FpgaVersion in adapters config
                    if (fpgaVersion != this._configs[index].FpgaVersion)
                    {
                        var eeprom = new AdapterBoardEeprom(index, port);
                        eeprom.StoreConfig(this._configs[index], true);
                    }
                }
            }
        }

        /// <summary>
        /// Does the same lookup as ExecuteAdapterBoardExtension but logs and swallows every
        /// exception, including the one for a non-adapter port. This lets the disable path in
        /// Enable always go on to clear the slot.
        /// </summary>
        internal void CleanupAdapterBoardExtension(IOPort port)
        {
            try
            {
                int index = ToAdapterIndex(port);
                if (this._configs[index] != null && this.AdapterBoardIdNameMapping.TryGetValue(port, out TwoWayLookup<uint, string> value) && value.ContainsKey(this._configs[index].CardID))
                {
                    var adapterName = value[this._configs[index].CardID];
                    if (AdapterBoardExtension.ContainsKey(adapterName))
                    {
                        AdapterBoardExtension[adapterName].Cleanup(port, this._configs[index]);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);

            }
        }
    }
}
