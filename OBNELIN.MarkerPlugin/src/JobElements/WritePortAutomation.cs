/*
 * Writes a value to an output port, or toggles it, through the chosen IO controller. Settings
 * reach the user through WritePortAutomationSettingView: DoShowUI copies the element's properties
 * into a new view, and DoShowUICallback copies the view's values back. The three write modes are
 * stored as two flags, EnablePulseWidth and EnableSetupTime, and the view's ModeSelection is
 * converted to and from those flags.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.IOController;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;
using static OBNELIN.MarkerPlugin.JobElements.WritePortAutomationSettingView;

namespace OBNELIN.MarkerPlugin.JobElements
{
    [PluginMetadata("Write port", "Write a value to an output port.")]
    public class WritePortAutomation : BaseWritePortAutomation
    {
        protected override Guid Execute(JobElementHolder jobElementHolder)
            => Execute(jobElementHolder, null, null);

        /// <summary>
        /// In toggle mode, pulse width and setup time are not passed at all. Otherwise a time is
        /// sent as 0 unless its flag is set: with SetupTime 50 and EnableSetupTime false, WritePort
        /// gets 0.
        /// </summary>
        protected override Guid Execute(JobElementHolder jobElementHolder, IOPortCondition condition, Guid? parentListGuid)
            => ShouldToggle
                ? Controller.TogglePort(PortDefinition, PortValue, condition, parentListGuid)
                : Controller.WritePort(PortDefinition, PortValue, EnablePulseWidth ? PulseWidth : 0, EnableSetupTime ? SetupTime : 0, condition, parentListGuid);

        public override void Initialize()
        {
        }

        protected override Control DoShowUI(JobElementHolder jobElementHolder, string id)
        {
            var view = new WritePortAutomationSettingView();
            foreach (var device in DeviceManager.Devices.OfType<BaseIOController>())
                view.Controllers.Add(device);
            // Only ports whose direction is not Input are offered. With no controller selected,
            // the list stays empty.
            foreach (var port in Controller?.Ports.Where(x => x.Direction != PortDirection.Input) ?? Enumerable.Empty<PortDefinition>())
                view.Ports.Add(port);
            view.SelectedController = Controller;
            view.SelectedPort = PortDefinition;
            view.PortValue = PortValue;
            view.SetupTime = SetupTime;
            view.PulseWidth = PulseWidth;
            view.ShouldToggle = ShouldToggle;
            // The pulse flag is checked first, so when both flags are set the view shows
            // CreatePulse.
            view.ModeSelection = (int)(EnablePulseWidth ? Mode.CreatePulse : EnableSetupTime ? Mode.CreateEdge : Mode.WriteValue);
            return view;
        }

        protected override void DoShowUICallback(JobElementHolder jobElementHolder, PluginSettingsView settingsView)
        {
            // If the custom view is missing or of another type, the element keeps its settings.
            if (!(settingsView.CustomSettingsView is WritePortAutomationSettingView view))
                return;
            Controller = view.SelectedController;
            PortDefinition = view.SelectedPort;
            PortValue = view.PortValue;
            SetupTime = view.SetupTime;
            PulseWidth = view.PulseWidth;
            ShouldToggle = view.ShouldToggle;
            EnablePulseWidth = (Mode)view.ModeSelection == Mode.CreatePulse;
            EnableSetupTime = (Mode)view.ModeSelection != Mode.WriteValue;
        }
    }
}
