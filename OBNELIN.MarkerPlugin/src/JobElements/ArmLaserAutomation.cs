/*
 * Arms or disarms the laser as one job automation step. Enable and SetupTime are stored through
 * UpdateField and passed unchanged to the chosen laser controller's ArmLaser call, whose returned
 * list Guid is the step's result. The step has no settings view and needs no initialization.
 */
using System;
using System.Windows.Controls;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.LaserController;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;

namespace OBNELIN.MarkerPlugin.JobElements
{
    [PluginMetadata("Arm laser", "Arm or disarm the laser.")]
    public class ArmLaserAutomation : BaseOnHardwareAutomation<Guid>, ILaserAutomation
    {
        private BaseLaserController _controller;
        private bool _enable = true;
        private int _setupTime;

        public BaseLaserController Controller { get => _controller; set => UpdateField(ref _controller, value); }

        public bool Enable { get => _enable; set => UpdateField(ref _enable, value); }

        public int SetupTime { get => _setupTime; set => UpdateField(ref _setupTime, value); }

        /// <summary>
        /// Run on its own, it passes no IO condition and no parent list. Both overloads end in the
        /// same controller call.
        /// </summary>
        protected override Guid Execute(JobElementHolder jobElementHolder)
            => Execute(jobElementHolder, null, null);

        protected override Guid Execute(JobElementHolder jobElementHolder, IOPortCondition condition, Guid? parentListGuid)
            => Controller.ArmLaser(Enable, SetupTime, condition, parentListGuid);

        public override void Initialize()
        {
        }

        /// <summary>The laser is chosen by the flow it is added to; there is no view of its own.</summary>
        protected override Control DoShowUI(JobElementHolder jobElementHolder, string id) => null;

        protected override void DoShowUICallback(JobElementHolder jobElementHolder, PluginSettingsView settingsView)
        {
        }
    }
}
