/*
 * Creates default I/O port settings and pushes the loaded GpioConfig.json settings to the port
 * hardware, with defaults sized per port from what PortSysOperations reports. When applying, a
 * valid adapter board on a port supplies that port's settings, while write delay and width still
 * come from the saved config. If the adapter's config version is too new or it lacks the port, the
 * saved config is used with every polarity PositiveActive, every direction Undefined and the
 * maximum I/O level, and PortError is set. ResetToDefaults also resets the hardware ports.
 */
using JetBrains.Annotations;
using System;
using System.Linq;
using OBNELIN.SPICE3.Driver;

namespace OBNELIN.SPICE3.RTB;

[PublicAPI]
internal class GpioConfigManager : ConfigManager<GpioConfig>
{
    private const string _fileName = "GpioConfig.json";
    /// <summary>
    /// Highest adapter-board config version accepted; an adapter reporting 5 leads to
    /// VersionMismatchException and the fallback settings.
    /// </summary>
    private const int _latestConfigVersion = 4;

    internal static GpioConfigManager Instance { get; } = new();

    private GpioConfigManager() : base(_fileName) { }

    protected override GpioConfig InitializeConfig()
    {
        var config = base.InitializeConfig();

        var portSys = PortSysOperations.Instance;

        foreach (IOPort port in Enum.GetValues(typeof(IOPort)))
        {
            int pincount = portSys.GetPinCount(port);
            int portCount = portSys.GetGroupCount(port);

            var ipc = new PortConfig
            {
                IOLevel = portSys.GetSupportedIOLevels(port).FirstOrDefault()
            };
            // Directions get one entry per group, each the first supported direction; Functions
            // and Polarities get one default entry per pin.
            ipc.Directions = Enumerable.Repeat(portSys.GetSupportedDirections(port)[0], portCount).ToArray();

            ipc.Functions = new int[pincount];

            ipc.Polarities = new Polarity[pincount];
            ipc.WriteDelay = 1;
            ipc.WriteWidth = 1;
            config.Ports[port] = ipc;
        }

        return config;
    }

    private PortConfig RetrievePortConfig(out Exception ex, IOPort port)
    {
        ex = null;
        var abm = AdapterBoardManager.Instance;

        try
        {
            // An adapter that is not valid, or whose check throws, keeps the saved config with no
            // error.
            if (!abm.IsValid(port)) return Config.Ports[port];
        }
        catch (Exception)
        {
            return Config.Ports[port];
        }

        var adapterBoardConfig = abm.GetConfig(port);
        if (adapterBoardConfig.ConfigVersion > _latestConfigVersion)
        {
            ex = new VersionMismatchException($"The adapter board's firmware version ({adapterBoardConfig.ConfigVersion}) is newer than the latest version supported by this SP-ICE 3 card ({_latestConfigVersion}). Please update your card's firmware!");
        }

        // A missing port entry overwrites any version error, so only the last problem found is
        // reported.
        if (!(adapterBoardConfig.PortConfigCollection.Ports.TryGetValue(port, out var ipc))) ex = new FormatException($"PortConfig from adapter on port {port} not found. Is the adapter connected to the correct port?");

        if (ex == null)
        {
            // Write timing always comes from the saved config, even when the adapter supplies the
            // rest.
            ipc.WriteDelay = Config.Ports[port].WriteDelay;
            ipc.WriteWidth = Config.Ports[port].WriteWidth;
            return ipc;
        }

        ipc = Config.Ports[port];

        for (int p = 0; p < ipc.Polarities.Length; p++) ipc.Polarities[p] = Polarity.PositiveActive; // deactivate all inputs and outputs! (highest driving strength)
        for (int p = 0; p < ipc.Directions.Length; p++) ipc.Directions[p] = IODirection.Undefined;
        ipc.IOLevel = IOVoltage.Maximum;

        return ipc;
    }

    protected override void ApplyConfig()
    {
        var portSys = PortSysOperations.Instance;
        // Cleared first and set again by any port that fails, so it reflects only this apply pass.
        portSys.PortError = false;

        foreach (IOPort port in Config.Ports.Keys)
        {
            var config = RetrievePortConfig(out var ex, port);
            if (ex != null)
            {
                portSys.PortError = true;
                log.Warn(ex);
            }

            if (portSys.GetSupportedIOLevels(port).Length > 0)
                portSys.SetPortLevel(port, config.IOLevel);

            // Directions are applied only to ports offering more than one, and only when the
            // config has exactly one per group; a wrong count just logs a warning.
            if (portSys.GetSupportedDirections(port).Length > 1)
            {
                if (config.Directions.Length != PortSysOperations.Instance.GetGroupCount(port))
                {
                    log.Warn($"Configuration of Directions for {port} is invalid. Please supply a valid config!");
                }
                else
                {
                    portSys.SetPortDirections(port, config.Directions);
                }
            }

            portSys.SetPortPolarities(port, config.Polarities);

            portSys.SetPortFunctions(port, config.Functions);

            if (portSys.HasWriteSignal(port))
            {
                portSys.SetPortWriteDelay(port, config.WriteDelay);
                portSys.SetPortWriteWidth(port, config.WriteWidth);
            }

        }
    }

    public override void ResetToDefaults()
    {
        base.ResetToDefaults();

        PortSysOperations.Instance.ResetPorts();
    }
}
