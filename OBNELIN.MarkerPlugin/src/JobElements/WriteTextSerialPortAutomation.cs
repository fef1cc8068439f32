/*
 * Writes the text messages in PortValues to the serial port PortName, through Controller.WritePort
 * with Delay. The plain Execute forwards to the conditional overload with no condition or parent
 * list, so both return the Guid that WritePort gives. Port and messages come from the base class,
 * and there is no view.
 */
using System;
using System.Windows.Controls;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;

namespace OBNELIN.MarkerPlugin.JobElements
{
    [PluginMetadata("Write serial port", "Write text messages to a serial port.")]
    public class WriteTextSerialPortAutomation : BaseWriteSerialPortAutomation
    {
        protected override Guid Execute(JobElementHolder jobElementHolder)
            => Execute(jobElementHolder, null, null);

        protected override Guid Execute(JobElementHolder jobElementHolder, IOPortCondition condition, Guid? parentListGuid)
            => Controller.WritePort(PortName, PortValues, Delay, condition, parentListGuid);

        public override void Initialize()
        {
        }

        /// <summary>Port and messages are set in code; there is no view of its own.</summary>
        protected override Control DoShowUI(JobElementHolder jobElementHolder, string id) => null;

        protected override void DoShowUICallback(JobElementHolder jobElementHolder, PluginSettingsView settingsView)
        {
        }
    }
}
