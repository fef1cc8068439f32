/*
 * Backs a dialog that edits an ErrorHandlingConfig, where errors are reported through nothing, an
 * IO output port or a serial port. The constructor gathers IO and serial controllers from the
 * device manager, including those owned by scan controllers. Each owned controller is recorded
 * against its scan controller, so stored names are that scan controller's short label. When the
 * dialog opens, DoOnDialogOpened takes the config from the parameters and restores controller and
 * port selections from its stored labels, or fills empty fields from the current defaults.
 * Selection setters cascade: choosing a controller refills its port list, picks the first port and
 * writes both names back into the config.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

using OBNELIN.Marker.Assets;
using OBNELIN.Marker.Device.IOController;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Device.SerialController;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.Plugin;

using Prism.Services.Dialogs;

namespace OBNELIN.Marker.GUI.Plugin.Views;

public class ErrorHandlingViewModel : BaseDialogAwareViewModel
{
    #region Private Fields

    /// <summary>
    /// Maps an IO or serial controller owned by a scan controller to that scan controller;
    /// standalone controllers have no entry, so GetDeviceName falls back to the controller itself.
    /// </summary>
    private readonly Dictionary<Device.BaseDeviceController, Device.BaseDeviceController>
        _deviceMap = new();
    private ErrorHandlingConfig _errorHandlingConfig;
    private BaseIOController _selectedIOController;
    private PortDefinition _selectedIOPort;
    private BaseSerialController _selectedSerialController;
    private string _selectedSerialPort;
    /// <summary>
    /// 0 means no output, 1 the IO output and 2 the serial output, kept in step with the Enabled
    /// flags of the config's IO and serial parts.
    /// </summary>
    private int _typeIndex;
    private bool _portConfigValid;

    #endregion Private Fields

    #region Public Constructors

    public ErrorHandlingViewModel(MarkerAPI markerAPI)
    {
        InternalTitle = GUIResources.ErrorHandling;

        var assemblies = AppDomain.CurrentDomain.GetAssemblies();
        // The checks run once, so the visibility properties reflect only the assemblies already
        // loaded when the dialog is built.
        var distanceSensorAvailable = assemblies.Any(x => x.FullName.Contains("OBNELIN.Marker.DistanceSensorPlugin"));
        IsRaydimeMeterAvailable = distanceSensorAvailable ? Visibility.Visible : Visibility.Collapsed;
        var imageAvailable = assemblies.Any(x => x.FullName.Contains("OBNELIN.Marker.ImageProcessingPlugin"));
        IsImageProcessingAvailable = imageAvailable ? Visibility.Visible : Visibility.Collapsed;

        // Scan-controller-owned controllers are added before standalone ones, so the default first
        // selection prefers them whenever any scan controller exists.
        foreach (var scanController in markerAPI.DeviceManager.Devices.OfType<BaseScanController>())
        {
            IOControllers.Add(scanController.IOController);
            _deviceMap[scanController.IOController] = scanController;
            SerialControllers.Add(scanController.SerialController);
            _deviceMap[scanController.SerialController] = scanController;
        }

        foreach (var device in markerAPI.DeviceManager.Devices.OfType<BaseIOController>())
            IOControllers.Add(device);
        // No config is loaded yet, so this only fills OutPorts and picks the first write port;
        // validation sees the affected-controller option as false and reports the port config
        // valid.
        SelectedIOController = IOControllers.FirstOrDefault();
        foreach (var device in markerAPI.DeviceManager.Devices.OfType<BaseSerialController>())
            SerialControllers.Add(device);
        SelectedSerialController = SerialControllers.FirstOrDefault();
    } //ErrorHandlingViewModel

    #endregion Public Constructors

    #region Public Properties

    public ErrorHandlingConfig ErrorHandlingConfig
    {
        get => _errorHandlingConfig;
        set
        {
            SetProperty(ref _errorHandlingConfig, value);
            // Requires a non-null config. IO wins when both parts are enabled: IO and serial both
            // enabled gives 1, and setting TypeIndex to 1 then disables serial in the config.
            TypeIndex = _errorHandlingConfig.IOConfig.Enabled ? 1 :
                _errorHandlingConfig.SerialConfig.Enabled ? 2 :
                0;
        }
    }

    public int TypeIndex
    {
        get => _typeIndex;
        set
        {
            SetProperty(ref _typeIndex, value);
            // Writes straight into the config, so a config must be loaded first; an index outside
            // 0 to 2 leaves both Enabled flags untouched.
            switch (_typeIndex)
            {
                case 0:
                    _errorHandlingConfig.IOConfig.Enabled = false;
                    _errorHandlingConfig.SerialConfig.Enabled = false;
                    break;
                case 1:
                    _errorHandlingConfig.IOConfig.Enabled = true;
                    _errorHandlingConfig.SerialConfig.Enabled = false;
                    break;
                case 2:
                    _errorHandlingConfig.IOConfig.Enabled = false;
                    _errorHandlingConfig.SerialConfig.Enabled = true;
                    break;
            }
        }
    }

    public BaseIOController SelectedIOController
    {
        get => _selectedIOController;
        set
        {
            SetProperty(ref _selectedIOController, value);
            OnSelectedControllerChanged();
        }
    }

    public BaseSerialController SelectedSerialController
    {
        get => _selectedSerialController;
        set
        {
            SetProperty(ref _selectedSerialController, value);
            OnSelectedSerialControllerChanged();
        }
    }

    public PortDefinition SelectedIOPort
    {
        get => _selectedIOPort;
        set
        {
            SetProperty(ref _selectedIOPort, value);
            // A controller without write ports selects null here, which leaves the stored port
            // name as it was.
            if(_errorHandlingConfig is not null && _selectedIOPort is not null)
                _errorHandlingConfig.IOConfig.Port = _selectedIOPort.Name;
            // The selected port's name is part of the validation, so it is rechecked on every
            // change.
            ValidatePortConfig();
        }
    }

    public string SelectedSerialPort
    {
        get => _selectedSerialPort;
        set
        {
            SetProperty(ref _selectedSerialPort, value);
            // Unlike the IO port, a null serial port is written through and clears the stored
            // name.
            if (_errorHandlingConfig is not null)
                _errorHandlingConfig.SerialConfig.Port = _selectedSerialPort;
        }
    }

    public double PulseWidth
    {
        get => _errorHandlingConfig.IOConfig.PulseWidth;
        set
        {
            // The cast drops the fraction, e.g. 2.7 is stored as 2.
            _errorHandlingConfig.IOConfig.PulseWidth = (int)value;
            RaisePropertyChanged(nameof(PulseWidth));
        }
    }

    public bool UseAffectedScanController
    {
        // Reads as false before a config is loaded; the setter, however, needs a config.
        get => _errorHandlingConfig?.UseAffectedScanController ?? false;
        set
        {
            _errorHandlingConfig.UseAffectedScanController = value;
            RaisePropertyChanged(nameof(UseAffectedScanController));
            ValidatePortConfig();
        }
    }

    public bool PortConfigValid
    {
        get => _portConfigValid;
        set => SetProperty(ref _portConfigValid, value);
    }

    private void ValidatePortConfig()
    {
        // Valid when the affected-scan-controller option is off, or when every listed IO
        // controller either has a port named like the selected one or belongs to a scan controller
        // using the emulator. E.g. with two controllers, one of which lacks that port name and is
        // not emulated, the result is false.
        PortConfigValid = !UseAffectedScanController || IOControllers.All(x =>
            x.Ports.Any(port => port.Name == _selectedIOPort?.Name) ||
            (_deviceMap.ContainsKey(x) && _deviceMap[x] is BaseScanController { IsUsingEmulator: true }));
    }

    public Visibility IsRaydimeMeterAvailable { get; set; } = Visibility.Collapsed;

    public Visibility IsImageProcessingAvailable { get; set; } = Visibility.Collapsed;

    public ObservableCollection<BaseIOController> IOControllers { get; set; } = new();

    public ObservableCollection<PortDefinition> OutPorts { get; set; } = new();

    public ObservableCollection<BaseSerialController> SerialControllers { get; set; } = new();

    public ObservableCollection<string> SerialPorts { get; set; } = new();

    #endregion Public Properties

    #region Private Methods

    private void OnSelectedControllerChanged()
    {
        // A null selection leaves the previous port list and port in place.
        if (_selectedIOController is null) return;
        OutPorts.Clear();
        foreach (var port in _selectedIOController.Ports.Where(x => x.Direction == PortDirection.Write))
            OutPorts.Add(port);
        // Selecting the first port writes its name into the config, if one is loaded, and reruns
        // validation.
        SelectedIOPort = OutPorts.FirstOrDefault();
        // Stores the owning scan controller's label when the controller belongs to one.
        if (ErrorHandlingConfig is not null)
            ErrorHandlingConfig.IOConfig.IOController = GetDeviceName(_selectedIOController);
    } //OnSelectedControllerChanged

    private void OnSelectedSerialControllerChanged()
    {
        if (_selectedSerialController is null) return;
        SerialPorts.Clear();
        foreach (var port in _selectedSerialController.Ports)
            SerialPorts.Add(port.Name);
        // Selecting the first port writes it into the config, if one is loaded.
        SelectedSerialPort = SerialPorts.FirstOrDefault();
        if (ErrorHandlingConfig is not null)
            ErrorHandlingConfig.SerialConfig.SerialController = GetDeviceName(_selectedSerialController);
    }

    public override void DoOnDialogOpened(IDialogParameters parameters)
    {
        // Without a config parameter, the dialog keeps its constructor selections and no config is
        // touched.
        var success =
            parameters.TryGetValue<ErrorHandlingConfig>(nameof(ErrorHandlingConfig),
                out var errorHandlingConfig);
        if (!success) return;
        // Setting the config updates TypeIndex before any selection is restored.
        ErrorHandlingConfig = errorHandlingConfig;


        // Read before the controller is restored, because selecting a controller writes its first
        // port into the config and would replace this value.
        var ioPort = errorHandlingConfig.IOConfig.Port;
        if (errorHandlingConfig.IOConfig.IOController is not null)
        {
            // A stored label is matched first against the controllers' own labels, then against
            // the labels of scan controllers that own an IO controller; a label matching neither
            // keeps the default selection, and the config keeps that label.
            if (IOControllers.Any(x => x.PluginMetadata.ShortLabel == errorHandlingConfig.IOConfig.IOController))
                SelectedIOController =
                    IOControllers.FirstOrDefault(x => x.PluginMetadata.ShortLabel == errorHandlingConfig.IOConfig
                        .IOController);
            else if (_deviceMap.Any(x => x.Value.PluginMetadata.ShortLabel == errorHandlingConfig.IOConfig.IOController
                                         && x.Key is BaseIOController))
                SelectedIOController =
                    _deviceMap.First(x => x.Value.PluginMetadata.ShortLabel == errorHandlingConfig.IOConfig
                            .IOController && x.Key is BaseIOController)
                        .Key as BaseIOController;
        }
        else
            errorHandlingConfig.IOConfig.IOController =
                SelectedIOController is null ? null : GetDeviceName(SelectedIOController);

        // If the stored name is not among the write ports, the selection becomes null and the
        // config keeps the stored name.
        if (ioPort is not null)
            SelectedIOPort = OutPorts.FirstOrDefault(x => x.Name == ioPort);
        else
            errorHandlingConfig.IOConfig.Port = SelectedIOPort?.Name;

        if (errorHandlingConfig.SerialConfig.SerialController is not null)
            SelectedSerialController = SerialControllers.FirstOrDefault(x =>
                x.PluginMetadata.ShortLabel == errorHandlingConfig.SerialConfig.SerialController);

        // Same lookup order as for the IO controller: own label first, then the label of an owning
        // scan controller.
        if (errorHandlingConfig.SerialConfig.SerialController is not null)
        {
            if (SerialControllers.Any(x =>
                    x.PluginMetadata.ShortLabel == errorHandlingConfig.SerialConfig.SerialController))
                SelectedSerialController =
                    SerialControllers.FirstOrDefault(x =>
                        x.PluginMetadata.ShortLabel == errorHandlingConfig.SerialConfig.SerialController);
            else if (_deviceMap.Any(x =>
                         x.Value.PluginMetadata.ShortLabel == errorHandlingConfig.SerialConfig.SerialController
                         && x.Key is BaseSerialController))
                SelectedSerialController =
                    _deviceMap
                        .First(x => x.Value.PluginMetadata.ShortLabel == errorHandlingConfig.SerialConfig
                                        .SerialController && x.Key is BaseSerialController)
                        .Key as BaseSerialController;
        }
        else
            errorHandlingConfig.SerialConfig.SerialController =
                SelectedSerialController is null ? null : GetDeviceName(SelectedSerialController);

        if (errorHandlingConfig.SerialConfig.Port is not null)
            SelectedSerialPort = errorHandlingConfig.SerialConfig.Port;
        else
            errorHandlingConfig.SerialConfig.Port = SelectedSerialPort;
    } //DoOnDialogOpened

    private string GetDeviceName(Device.BaseDeviceController device)
    {
        // An IO controller owned by a scan controller labelled S yields S; a standalone controller
        // yields its own label.
        var controller = _deviceMap.ContainsKey(device) ? _deviceMap[device] : device;
        return controller.PluginMetadata.ShortLabel;
    }

    /// <returns>Item 1: Setup time enabled</returns>
    /// <returns>Item 2: Setup time</returns>
    /// <returns>Item 3: Pulse width enabled</returns>
    /// <returns>Item 4: Pulse width</returns>
    /// <returns>Error code byte length</returns>
    /// <returns>Behavior after timeout</returns>
    /// <returns>Error code bit offset</returns>
    public (bool, double, bool, double, int, ErrorAction<uint>, int) GetTimingDiagramData()
    {
        // Both enabled flags are fixed to true. Byte length and bit offset come from the selected
        // port and fall back to 0 without one. Needs a loaded config.
        return (true, ErrorHandlingConfig.IOConfig.SetupTime,
            true, ErrorHandlingConfig.IOConfig.PulseWidth,
            SelectedIOPort?.DataSize ?? 0,
            ErrorHandlingConfig.IOConfig.ErrorAction,
            SelectedIOPort?.StartingBitOffset ?? 0);
    }
    #endregion Private Methods
} //ErrorHandlingViewModel
