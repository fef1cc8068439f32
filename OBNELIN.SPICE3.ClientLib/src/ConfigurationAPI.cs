using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

using OBNELIN.SPICE3.Utils;

namespace OBNELIN.SPICE3.ClientLib
{
    /// <summary>
    /// ClientAPI entries responsible for the mangenment of API configurations.
    /// </summary>
    public class ConfigurationAPI : Spice3API, IConfigAPI<ConfigSet>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OBNELIN.SPICE3.ClientLib.ConfigurationAPI"/> class.
        /// </summary>
        /// <param name="Client">client.</param>
        public ConfigurationAPI(ClientAPI Client) : base(Client)
        {
        }

        /// <summary>
        /// Returns all Config Set entries.
        /// </summary>
        /// <returns>The config.</returns>
        public ConfigSet GetConfig()
        {
            // Enum.GetValues yields every ConfigSection value, so sections are read in the enum's
            // declaration order.
            return GetConfig(((ConfigSection[])Enum.GetValues(typeof(ConfigSection))).Cast<ConfigSection>());
        }

        /// <summary>
        /// Returns Config sets identified by the specified sections.
        /// </summary>
        /// <returns>The config.</returns>
        /// <param name="sections">Sections.</param>
        public ConfigSet GetConfig(IEnumerable<ConfigSection> sections)
        {
            // The result holds only the sections that were asked for and have a case below. Other
            // values are skipped silently.
            ConfigSet configset = new ConfigSet();
            // A section named twice is fetched twice, and the later result overwrites the earlier
            // one.
            foreach (ConfigSection section in sections)
            {
                switch (section)
                {
                    case ConfigSection.System:
                        configset.Configs[section] = Client.System.GetConfig();
                        break;
                    case ConfigSection.Scanner:
                        configset.Configs[section] = Client.Scanner.GetConfig();
                        break;
                    case ConfigSection.Laser:
                        configset.Configs[section] = Client.Laser.GetConfig();
                        break;
                    // The Process section is made up of process variables, not a config object, so
                    // it goes through the variable calls.
                    case ConfigSection.Process:
                        configset.Configs[section] = Client.Process.GetVariables();
                        break;
                    case ConfigSection.MOTF:
                        configset.Configs[section] = Client.Motf.GetConfig();
                        break;
                    case ConfigSection.Gpio:
                        configset.Configs[section] = Client.Gpio.GetConfig();
                        break;
                    // The Adapter section maps to the SPI configuration of the Sfio subsystem.
                    case ConfigSection.Adapter:
                        configset.Configs[section] = Client.Sfio.Spi.GetConfig();
                        break;
                    case ConfigSection.QuadratureDecoder:
                        configset.Configs[section] = Client.Motf.QuadratureDecoder.GetConfig();
                        break;
                    default:
                        break;
                }
            }
            return configset;
        }

        /// <summary>
        /// Applies the config settings.
        /// </summary>
        /// <param name="configset">Configset containing the Configs_.</param>
        public void SetConfig(ConfigSet configset)
        {
            foreach (ConfigSection section in configset.Configs.Keys)
            {
                switch (section)
                {
                    case ConfigSection.System:
                        // The 'as' casts turn an entry of the wrong type into null, and that null
                        // is passed on to the subsystem.
                        Client.System.SetConfig(configset.Configs[section] as SystemConfig);
                        break;
                    case ConfigSection.Scanner:
                        Client.Scanner.SetConfig(configset.Configs[section] as ScannerConfig);
                        break;
                    case ConfigSection.Laser:
                        Client.Laser.SetConfig(configset.Configs[section] as LaserConfig);
                        break;
                    case ConfigSection.Process:
                        Client.Process.SetVariables(configset.Configs[section] as ProcessVariables);
                        break;
                    case ConfigSection.MOTF:
                        Client.Motf.SetConfig(configset.Configs[section] as MotfConfig);
                        break;
                    case ConfigSection.Gpio:
                        Client.Gpio.SetConfig(configset.Configs[section] as GpioConfig);
                        break;
                    case ConfigSection.Adapter:
                        Client.Sfio.Spi.SetConfig(configset.Configs[section] as SpiConfig);
                        break;
                    case ConfigSection.QuadratureDecoder:
                        Client.Motf.QuadratureDecoder.SetConfig(configset.Configs[section] as QuadratureDecoderConfig);
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Loads the previously stored configset.
        /// </summary>
        /// <remarks>
        /// Calling LoadConfig() makes only sense \b after a prior call to StoreConfig() - otherwise nothing is read!
        /// </remarks>
        public void LoadConfig()
        {
            LoadConfig(((ConfigSection[])Enum.GetValues(typeof(ConfigSection))).Cast<ConfigSection>());
        }

        /// <summary>
        /// Loads the config sections identified by the specified sections.
        /// </summary>
        /// <param name="sections">Sections.</param>
        /// <remarks>
        /// Calling LoadConfig() makes only sense \b after a prior call to StoreConfig() - otherwise nothing is read!
        /// </remarks>
        public void LoadConfig(IEnumerable<ConfigSection> sections)
        {
            foreach (ConfigSection section in sections)
            {
                switch (section)
                {
                    case ConfigSection.System:
                        Client.System.LoadConfig();
                        break;
                    case ConfigSection.Scanner:
                        Client.Scanner.LoadConfig();
                        break;
                    case ConfigSection.Laser:
                        Client.Laser.LoadConfig();
                        break;
                    case ConfigSection.Process:
                        Client.Process.LoadVariables();
                        break;
                    case ConfigSection.MOTF:
                        Client.Motf.LoadConfig();
                        break;
                    case ConfigSection.Gpio:
                        Client.Gpio.LoadConfig();
                        break;
                    case ConfigSection.Adapter:
                        Client.Sfio.Spi.LoadConfig();
                        break;
                    case ConfigSection.QuadratureDecoder:
                        Client.Motf.QuadratureDecoder.LoadConfig();
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Stores the current configset into nonvolatile memory. Use LoadConfig() to retrieve.
        /// </summary>
        public void StoreConfig()
        {
            StoreConfig(((ConfigSection[])Enum.GetValues(typeof(ConfigSection))).Cast<ConfigSection>());
        }

        /// <summary>
        /// Stores the config sections identified by the specified sections.
        /// </summary>
        /// <param name="sections">Sections.</param>
        public void StoreConfig(IEnumerable<ConfigSection> sections)
        {
            foreach (ConfigSection section in sections)
            {
                switch (section)
                {
                    case ConfigSection.System:
                        Client.System.StoreConfig();
                        break;
                    case ConfigSection.Scanner:
                        Client.Scanner.StoreConfig();
                        break;
                    case ConfigSection.Laser:
                        Client.Laser.StoreConfig();
                        break;
                    case ConfigSection.Process:
                        Client.Process.StoreVariables();
                        break;
                    case ConfigSection.MOTF:
                        Client.Motf.StoreConfig();
                        break;
                    case ConfigSection.Gpio:
                        Client.Gpio.StoreConfig();
                        break;
                    case ConfigSection.Adapter:
                        Client.Sfio.Spi.StoreConfig();
                        break;
                    case ConfigSection.QuadratureDecoder:
                        Client.Motf.QuadratureDecoder.StoreConfig();
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Begins a configuration update. This will lock the configuration mutex of the corresponding
        /// sub-system until EndUpdate or AbortUpdate is called. Any attempt to change a configuration
        /// value that is part of the update will cause a marker to be set in the corresponding finalize
        /// configuration function.
        /// </summary>
        [SPICE3APICALL]
        public void BeginUpdate()
        {
            Client.Adapter.Call("BeginUpdate");
        }

        /// <summary>
        /// Completes a configuration update. All modified configuration values are used to create a new
        /// representation the sub-system.
        /// </summary>
        [SPICE3APICALL]
        public void EndUpdate()
        {
            Client.Adapter.Call("EndUpdate");
        }

        /// <summary>
        /// Aborts a configuration update. The configuration values are restored to the state where BeginUpdate was
        /// called.
        /// </summary>
        [SPICE3APICALL]
        public void AbortUpdate()
        {
            Client.Adapter.Call("AbortUpdate");
        }

        /// <summary>
        /// Checks whether a BeginUpdate function is currently active.
        /// </summary>
        /// <returns><c>true</c>, an update is active. In this case GetNextFreePointer() and
        /// MarkScanPosition() will return information according to the state at the beginning of the update.
        /// <c>false</c> otherwise
        /// </returns>
        [SPICE3APICALL]
        public bool IsUpdateActive()
        {
            return Client.Adapter.Call<bool>("IsUpdateActive");
        }
    }
}
