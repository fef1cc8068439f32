/*
 * Presents the controller's built-in serial port as a one-port serial controller with no physical
 * connection step. Connect and Disconnect only flip IsConnected and raise the matching event.
 * WritePort hands text or binary data to delegates assigned elsewhere. Port settings are edited
 * through SPICE3SerialControllerSettingView: DoShowUI gives the view a copy of the port, and
 * DoShowUICallback writes the edited values back.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using Prism.Mvvm;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Device.SerialController;
using OBNELIN.Marker.Plugin.GUI;
// ReSharper disable InconsistentNaming

namespace OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3;

public class SPICE3SerialController : BaseSerialController
{
    
    private readonly List<SerialPortDefinition> _ports;
    public override IList<SerialPortDefinition> Ports { get
        {
            // Reading Ports trims the list to its first entry, so callers see at most one port
            // even if entries were added through the returned IList.
            if (_ports.Count > 1)
            {
                var p = _ports.First();
                _ports.Clear();
                _ports.Add(p);
            }

            return _ports;
        } }

    public SerialPortDefinition Port => Ports.First();

    public SPICE3SerialController()
    {
        AutomationFeatureSet.Add(ScanControllerAutomationFeatureType.StateChange);
        // Starts with one default port, which Port relies on because First throws on an empty
        // list.
        _ports = new List<SerialPortDefinition>(1){new SerialPortDefinition()
        {
            Name = "Internal serial port"
        }};
    }

    protected override Control DoShowUI(string id)
    {
        // The view gets a copy, so edits reach Port only through DoShowUICallback; Name is not
        // copied.
        var settingsView = new SPICE3SerialControllerSettingView
        {
            SerialPortDefinitionViewModel =
            {
                SerialPortDefinition = new SerialPortDefinition()
                {
                    BaudRate = Port.BaudRate,
                    DataSize = Port.DataSize,
                    Parity = Port.Parity,
                    StopBits = Port.StopBits,
                    Handshake = Port.Handshake,
                    NewLine = Port.NewLine,
                    ReadTimeout = Port.ReadTimeout,
                    WriteTimeout = Port.WriteTimeout,
                    IsEnabled = Port.IsEnabled
                }
            }
        };
        return settingsView;
    }

    protected override void DoShowUICallback(PluginSettingsView settingsView)
    {
        // Any other custom view type leaves Port untouched.
        if (settingsView.CustomSettingsView is not SPICE3SerialControllerSettingView view) return;
        var resultModel = view.SerialPortDefinitionViewModel;
        Port.BaudRate = resultModel.SerialPortDefinition.BaudRate;
        Port.DataSize = resultModel.SerialPortDefinition.DataSize;
        Port.Parity = resultModel.SerialPortDefinition.Parity;
        Port.StopBits = resultModel.SerialPortDefinition.StopBits;
        Port.Handshake = resultModel.SerialPortDefinition.Handshake;
        Port.NewLine = resultModel.SerialPortDefinition.NewLine;
        Port.ReadTimeout = resultModel.SerialPortDefinition.ReadTimeout;
        Port.WriteTimeout = resultModel.SerialPortDefinition.WriteTimeout;
        Port.IsEnabled = resultModel.SerialPortDefinition.IsEnabled;
    }

    public override void Connect()
    {
        // The guards keep repeated calls from raising Connected or Disconnected twice.
        if (IsConnected) return;
        IsConnected = true;
        InvokeConnected();
    }

    public override void Disconnect()
    {
        if (!IsConnected) return;
        IsConnected = false;
        InvokeDisconnected();
    }

    public override Task HandleExternalDeviceRequestAsync(IList<Tuple<ChainableFeatureType, ExpandoObject>> chainRequests,
        CancellationToken cancellationToken)
    {
        // Nothing to handle here, so a completed task is returned.
        return Task.CompletedTask;
    }

    public override void Initialize()
    {
    }

    public override Guid WritePort(string portName, IList<SerialPortTextData> values, int delay,
        IOPortCondition condition, Guid? parentListGuid)
    {
        // Returns Guid.Empty when no text delegate is assigned.
        return WriteLineTextDelegate?.Invoke(portName, values, delay, condition, parentListGuid) ?? Guid.Empty;
    }
    public override Guid WritePort(string portName, IList<SerialPortBinaryData> values, int delay,
        IOPortCondition condition, Guid? parentListGuid)
    {
        // Likewise Guid.Empty when no binary delegate is assigned.
        return WriteLineBinaryDelegate?.Invoke(portName, values, delay, condition, parentListGuid) ?? Guid.Empty;
    }
    
}
