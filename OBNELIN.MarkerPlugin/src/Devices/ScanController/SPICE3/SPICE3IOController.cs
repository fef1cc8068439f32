/*
 * An IO controller whose port reads, writes, toggles and waits do no IO themselves: each forwards
 * to an internal delegate and falls back to a neutral result when that delegate is unset. It holds
 * the port configuration, made up of the logical-to-physical port maps, the voltage levels of
 * ports A and B, and the special-function pin assignments. That configuration is pushed through
 * ApplyPortConfigurationDelegate on Initialize, and again after the settings dialog is confirmed
 * while connected. DoShowUI copies this state into a settings view and DoShowUICallback rebuilds
 * it from that view, while connecting and disconnecting only flip the connection flag and raise
 * events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.IOController;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.SPICE3;
using OBNELIN.SPICE3.ClientLib;
using IOVoltage = OBNELIN.Marker.Device.IOController.IOVoltage;
using Polarity = OBNELIN.Marker.Device.IOController.Polarity;
using Prism.Mvvm;
using System.IO;
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using OBNELIN.Marker.Plugin.GUI;
using System.Windows;
using System.Dynamic;

namespace OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3
{
    public class SPICE3IOController : BaseIOController
    {
        /// <summary>
        /// Enables or disables external IO port driver pins assignment for unused IO ports
        /// </summary>
        public bool AssignUnusedIOPins { get; set; } = true;

        /// <summary>
        /// List of maps with physical and logical IO port representation
        /// </summary>
        public IList<PortMapItem> PortMaps { get; }

        /// <summary>
        /// IO voltage level configuration for Port A and Port B
        /// </summary>
        public IOVoltage[] PortLevels { get; set; }

        // Internal callback functions
        internal Func<PortDefinition, bool, int, int, IOPortCondition, Guid?, Guid> WritePortNDelegate { get; set; }
        internal Func<PortDefinition, uint, int, int, IOPortCondition, Guid?, Guid> WritePortDelegate { get; set; }
        internal Func<PortDefinition, uint, IOPortCondition, Guid?, Guid> TogglePortDelegate { get; set; }
        internal Func<double, IOPortCondition, Guid?, (Guid guid, bool doBreak)> WaitForExternalStartDelegate { get; set; }
        internal Func<PortDefinition, uint, double, IOPortCondition, Guid?, (Guid guid, bool doBreak)> WaitPortDelegate { get; set; }
        internal Func<PortDefinition, bool> ReadPortNDelegate { get; set; }
        internal Func<PortDefinition, uint> ReadPortDelegate { get; set; }
        /// <summary>
        /// Receives the controller's own PortMaps list, PortLevels array and SpecialFunctions
        /// instance rather than new objects, plus the unused-pin flag.
        /// </summary>
        internal Action<IList<PortMapItem>, IOVoltage[], SpecialFunctions, bool> ApplyPortConfigurationDelegate { get; set; }

        /// <summary>
        /// Dictionary representing the number of available pins for each physical port
        /// </summary>
        public IDictionary<IOPort, int> InputPhysicalPorts { get; }

        /// <summary>
        /// Dictionary representing the number of available pins for each physical port
        /// </summary>
        public IDictionary<IOPort, int> OutputPhysicalPorts { get; }

        /// <summary>
        /// Created once in the constructor; the settings callback edits its members in place
        /// instead of replacing it.
        /// </summary>
        public SpecialFunctions SpecialFunctions { get; }

        /// <summary>
        /// Declares start-mark, laser-on and part-sensor automation support, and starts with no
        /// port maps and both port levels at _3V3.
        /// </summary>
        public SPICE3IOController() : base()
        {
            AutomationFeatureSet.Add(ScanControllerAutomationFeatureType.StartMark);
            AutomationFeatureSet.Add(ScanControllerAutomationFeatureType.LaserOnSignal);
            AutomationFeatureSet.Add(ScanControllerAutomationFeatureType.PartSensorSignal);

            PortMaps = new List<PortMapItem>();

            // Index 0 is port A and index 1 is port B; DoShowUI and DoShowUICallback rely on this
            // order.
            PortLevels = new[] { IOVoltage._3V3, IOVoltage._3V3 };

            // Port definitions are created according to the current port maps
            Ports.Clear();

            // Pin counts per physical input port; portBToPortD and PWM appear only as inputs.
            InputPhysicalPorts = new Dictionary<IOPort, int>
            {
                { IOPort.portA, 16 },
                { IOPort.portB, 16 },
                { IOPort.portBToPortD, 16 },
                { IOPort.portD, 24 },
                { IOPort.portE, 24 },
                { IOPort.PWM, 2 }
            };

            // The output ports add mark, which has no input entry. Every key in both dictionaries
            // needs an entry in the connector label table built in DoShowUI, or building the
            // settings view throws KeyNotFoundException.
            OutputPhysicalPorts = new Dictionary<IOPort, int>
            {
                { IOPort.portA, 16 },
                { IOPort.portB, 16 },
                { IOPort.portD, 24 },
                { IOPort.portE, 24 },
                { IOPort.mark, 3 }
            };

            var specialFunctions = new SpecialFunctions();

            SpecialFunctions = specialFunctions;
        }

        // Input

        public override bool ReadPortN(PortDefinition port) => ReadPortNDelegate?.Invoke(port) ?? false;

        /// <summary>
        /// With no delegate assigned, reads return false or 0, writes and toggles return
        /// Guid.Empty, and waits return Guid.Empty with false, so calls made before the delegates
        /// are wired do nothing.
        /// </summary>
        public override uint ReadPort(PortDefinition port) => ReadPortDelegate?.Invoke(port) ?? 0;

        // Output

        public override Guid WritePortN(PortDefinition port, bool value, int pulseWidth, int setupTime, IOPortCondition condition = null, Guid? parentListGuid = null)
            => WritePortNDelegate?.Invoke(port, value, pulseWidth, setupTime, condition, parentListGuid) ?? Guid.Empty;

        public override Guid WritePort(PortDefinition port, uint value, int pulseWidth, int setupTime, IOPortCondition condition = null, Guid? parentListGuid = null)
            => WritePortDelegate?.Invoke(port, value, pulseWidth, setupTime, condition, parentListGuid) ?? Guid.Empty;

        public override Guid TogglePort(PortDefinition port, uint mask, IOPortCondition condition = null, Guid? parentListGuid = null)
            => TogglePortDelegate?.Invoke(port, mask, condition, parentListGuid) ?? Guid.Empty;

        // Input

        public override (Guid, bool) WaitForExternalStart(double timeout, IOPortCondition condition = null, Guid? parentListGuid = null)
            => WaitForExternalStartDelegate?.Invoke(timeout, condition, parentListGuid) ?? (Guid.Empty, false);

        public override (Guid, bool) WaitPort(PortDefinition port, uint value, double timeout, IOPortCondition condition = null, Guid? parentListGuid = null)
            => WaitPortDelegate?.Invoke(port, value, timeout, condition, parentListGuid) ?? (Guid.Empty, false);

        /// <summary>
        /// Connect and Disconnect return early on a repeated call without raising the event again.
        /// Neither touches the hardware or applies the port configuration.
        /// </summary>
        public override void Connect()
        {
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

        public override Task HandleExternalDeviceRequestAsync(IList<Tuple<ChainableFeatureType, ExpandoObject>> chainRequests, CancellationToken cancellationToken)
        {
            return null;
        }

        /// <summary>
        /// Pushes the current maps, levels, special functions and unused-pin flag; it does nothing
        /// if the delegate is unset.
        /// </summary>
        public override void Initialize()
        {
            // Assign controller's port IO configuration
            ApplyPortConfigurationDelegate?.Invoke(PortMaps, PortLevels, SpecialFunctions, AssignUnusedIOPins);
        }

        /// <summary>
        /// Only fills the settings view from current state; nothing on the controller changes until
        /// DoShowUICallback runs.
        /// </summary>
        protected override Control DoShowUI(string id)
        {
            var settingView = new SPICE3IOControllerSettingView(ConfigurationManager.MarkerDirectory);

            // Connector labels shown next to each physical port name; PWM and mark share one
            // label.
            var portDescription = new Dictionary<IOPort, string>
            {
                { IOPort.portA, "X903" },
                { IOPort.portB, "X901" },
                { IOPort.portBToPortD, "X906" },
                { IOPort.portD, "X402" },
                { IOPort.portE, "X403" },
                { IOPort.PWM, "X907" },
                { IOPort.mark, "X907" },
            };
            // Each entry becomes (port, pin count, port name, a tab and the label in parentheses).
            settingView.InputPhysicalPortTypes = new ObservableCollection<Tuple<IOPort, int, string>>(
                InputPhysicalPorts.Select(x => Tuple.Create(x.Key, x.Value, $"{x.Key}\t({portDescription[x.Key]})")));

            settingView.OutputPhysicalPortTypes = new ObservableCollection<Tuple<IOPort, int, string>>(
                OutputPhysicalPorts.Select(x => Tuple.Create(x.Key, x.Value, $"{x.Key}\t({portDescription[x.Key]})")));

            // Merges input and output pin counts into one lookup. A port present in both gets the
            // output count, which equals the input count for every shared port in the current
            // tables.
            var portSizeMap = new Dictionary<IOPort, int>();
            foreach ((var port, var pinCount, _) in settingView.InputPhysicalPortTypes)
                portSizeMap[port] = pinCount;
            foreach ((var port, var pinCount, _) in settingView.OutputPhysicalPortTypes)
                portSizeMap[port] = pinCount;
            settingView.PortSizeMap = portSizeMap;

            settingView.PortALevel = PortLevels[0];
            settingView.PortBLevel = PortLevels[1];

            settingView.StartMarkPin = SpecialFunctions.StartMark.Pin;
            settingView.StartMarkPolarity = SpecialFunctions.StartMark.Polarity;
            settingView.AbortMarkPin = SpecialFunctions.AbortMark.Pin;
            settingView.AbortMarkPolarity = SpecialFunctions.AbortMark.Polarity;
            settingView.PartSensorPin = SpecialFunctions.PartSensor.Pin;
            settingView.PartSensorPolarity = SpecialFunctions.PartSensor.Polarity;
            settingView.LaserAlarmPin = SpecialFunctions.LaserAlarm.Pin;
            settingView.LaserAlarmPolarity = SpecialFunctions.LaserAlarm.Polarity;
            settingView.LaserSyncPin = SpecialFunctions.LaserSync.Pin;
            settingView.LaserSyncPolarity = SpecialFunctions.LaserSync.Polarity;
            settingView.ArmLaserPin = SpecialFunctions.ArmLaser.Pin;
            settingView.ArmLaserPolarity = SpecialFunctions.ArmLaser.Polarity;
            settingView.PilotPin = SpecialFunctions.Pilot.Pin;
            settingView.PilotPolarity = SpecialFunctions.Pilot.Polarity;
            // A disabled MIP or EIP function is shown as no port, but its polarity and pin are
            // still passed to the view.
            settingView.MipPort = SpecialFunctions.Mip.IsEnabled ? SpecialFunctions.Mip.Port : (IOPort?)null;
            settingView.MipPolarity = SpecialFunctions.Mip.Polarity;
            settingView.MipPin = SpecialFunctions.Mip.Pin;
            settingView.EipPort = SpecialFunctions.Eip.IsEnabled ? SpecialFunctions.Eip.Port : (IOPort?)null;
            settingView.EipPolarity = SpecialFunctions.Eip.Polarity;
            settingView.EipPin = SpecialFunctions.Eip.Pin;
            // The distance sensor and camera trigger ports are passed separately; a disabled one
            // is shown as no port.
            settingView.DistanceSensorTriggerPort = SpecialFunctions.DistanceSensorTriggerOut.IsEnabled ? SpecialFunctions.DistanceSensorTriggerOut.Port : (IOPort?)null;
            settingView.CameraTriggerPort = SpecialFunctions.CameraTriggerOut.IsEnabled ? SpecialFunctions.CameraTriggerOut.Port : (IOPort?)null;

            // Every row gets the same portSizeMap instance and the view's PortBlockedPinsMap, so
            // all rows work from shared lookups.
            foreach (var portmap in PortMaps)
            {
                settingView.PortMaps.Add(new PortMapItemViewModel()
                {
                    PortSizeMap = portSizeMap,
                    PortBlockedPinsMap = settingView.PortBlockedPinsMap,
                    LogicalPortName = portmap.LogicalPort.Name,
                    DataDirection = portmap.LogicalPort.Direction,
                    Polarity = portmap.LogicalPort.Polarity,
                    DataSize = portmap.LogicalPort.DataSize,
                    PhysicalPortName = portmap.PhysicalPort,
                    StartingBitOffset = portmap.LogicalPort.StartingBitOffset
                });
            }

            var dialogContent = settingView as Control;

            return dialogContent;
        }

        /// <summary>
        /// Invoked on dialog OK result
        /// </summary>
        protected override void DoShowUICallback(PluginSettingsView settingsView)
        {
            // Ignored unless the custom view is this controller's setting view, so any other view
            // leaves the configuration untouched.
            var view = settingsView.CustomSettingsView as SPICE3IOControllerSettingView;
            if (view != null)
            {
                // Both lists are rebuilt from scratch, and rows set to Disabled are skipped, so
                // they disappear from Ports and PortMaps alike.
                PortMaps.Clear();
                Ports.Clear();

                foreach (var item in view.PortMaps)
                {
                    if (item.DataDirection == PortDirection.Disabled) continue;
                    var logicalPort = new PortDefinition()
                    {
                        Name = item.LogicalPortName,
                        Direction = item.DataDirection,
                        Polarity = item.Polarity,
                        DataSize = item.DataSize,
                        StartingBitOffset = item.StartingBitOffset,
                        PortSize = item.PortSize
                    };

                    // The same PortDefinition instance goes into Ports and into the map's
                    // LogicalPort. SPICE3Extension.WrapContentWithCondition finds a map by
                    // comparing a condition's PortDefinition with LogicalPort.
                    Ports.Add(logicalPort);

                    PortMaps.Add(new PortMapItem()
                    {
                        LogicalPort = logicalPort,
                        PhysicalPort = item.PhysicalPortName
                    });
                }

                // Written into the existing array in place, keeping index 0 as port A and index 1
                // as port B.
                PortLevels[0] = view.PortALevel;
                PortLevels[1] = view.PortBLevel;

                SpecialFunctions.StartMark.Pin = view.StartMarkPin;
                SpecialFunctions.StartMark.Polarity = view.StartMarkPolarity;

                SpecialFunctions.AbortMark.Pin = view.AbortMarkPin;
                SpecialFunctions.AbortMark.Polarity = view.AbortMarkPolarity;

                SpecialFunctions.PartSensor.Pin = view.PartSensorPin;
                SpecialFunctions.PartSensor.Polarity = view.PartSensorPolarity;

                SpecialFunctions.LaserAlarm.Pin = view.LaserAlarmPin;
                SpecialFunctions.LaserAlarm.Polarity = view.LaserAlarmPolarity;

                SpecialFunctions.LaserSync.Pin = view.LaserSyncPin;
                SpecialFunctions.LaserSync.Polarity = view.LaserSyncPolarity;

                SpecialFunctions.ArmLaser.Pin = view.ArmLaserPin;
                SpecialFunctions.ArmLaser.Polarity = view.ArmLaserPolarity;

                SpecialFunctions.Pilot.Pin = view.PilotPin;
                SpecialFunctions.Pilot.Polarity = view.PilotPolarity;

                // The enabled state follows whether a port was chosen. Port and pin are updated
                // only when enabled, so a disabled function keeps its previous port and pin, while
                // polarity is always taken from the view.
                SpecialFunctions.Mip.IsEnabled = view.MipPort != null;
                if (SpecialFunctions.Mip.IsEnabled)
                {
                    SpecialFunctions.Mip.Port = view.MipPort.Value;
                    SpecialFunctions.Mip.Pin = view.MipPin;
                }
                SpecialFunctions.Mip.Polarity = view.MipPolarity;

                SpecialFunctions.Eip.IsEnabled = view.EipPort != null;
                if (SpecialFunctions.Eip.IsEnabled)
                {
                    SpecialFunctions.Eip.Port = view.EipPort.Value;
                    SpecialFunctions.Eip.Pin = view.EipPin;
                }
                SpecialFunctions.Eip.Polarity = view.EipPolarity;

                // The Out and In halves of the distance sensor trigger are enabled together and
                // share one port; disabling leaves their previous ports in place.
                SpecialFunctions.DistanceSensorTriggerOut.IsEnabled = view.DistanceSensorTriggerPort != null;
                SpecialFunctions.DistanceSensorTriggerIn.IsEnabled = view.DistanceSensorTriggerPort != null;
                if (view.DistanceSensorTriggerPort != null)
                {
                    SpecialFunctions.DistanceSensorTriggerOut.Port = view.DistanceSensorTriggerPort.Value;
                    SpecialFunctions.DistanceSensorTriggerIn.Port = view.DistanceSensorTriggerPort.Value;
                }

                // The camera trigger follows the same paired Out and In rule as the distance
                // sensor trigger.
                SpecialFunctions.CameraTriggerOut.IsEnabled = view.CameraTriggerPort != null;
                SpecialFunctions.CameraTriggerIn.IsEnabled = view.CameraTriggerPort != null;
                if (view.CameraTriggerPort != null)
                {
                    SpecialFunctions.CameraTriggerOut.Port = view.CameraTriggerPort.Value;
                    SpecialFunctions.CameraTriggerIn.Port = view.CameraTriggerPort.Value;
                }

                // Reapplied only while connected; otherwise the new settings are just stored until
                // Initialize is called.
                if (IsConnected)
                    ApplyPortConfigurationDelegate?.Invoke(PortMaps, PortLevels, SpecialFunctions, AssignUnusedIOPins);
            }
        }
    }
}
