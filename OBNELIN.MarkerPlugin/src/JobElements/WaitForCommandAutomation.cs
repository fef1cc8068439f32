/*
 * Job element that waits until a named variable signal is set on a SPICE3 scan controller. The
 * settings view lists every SPICE3 device known to DeviceManager, and the callback copies the
 * chosen controller, timeout and signal name back. When run with a parent list Guid, the wait is
 * handed to the device to prepare. Otherwise the element polls the signal itself, but only if
 * creating the signal reported success, and resets it afterwards.
 */
using System;
using Controls = System.Windows.Controls;
using System.Linq;
using System.Threading;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;
using OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3;

namespace OBNELIN.MarkerPlugin.JobElements;

/// <summary>
/// Wait for Command
/// </summary>
[PluginMetadata("Wait for command ", "Wait for an command signal to start the next process.")]
public class WaitForCommandAutomation : BaseOnHardwareAutomation<Guid>, IScanControllerAutomation
{
    private BaseScanController _controller;

	public string CommandValue { get; set; }

    /// <summary>
    /// Null when no controller is chosen or the chosen one is not a SPICE3Device, which Execute
    /// rejects with an ApplicationException.
    /// </summary>
    private SPICE3Device SPICE3Device => Controller as SPICE3Device;

	public override bool CanRunOnScanController => true;

    public BaseScanController Controller
    {
        get => _controller;
        set => UpdateField(ref _controller, value);
    }

    public override void Initialize()
    {
    }

    protected override Controls.Control DoShowUI(JobElementHolder jobElementHolder, string id)
    {
        var view = new WaitForCommandAutomationSettingView();
        foreach (var controller in DeviceManager.Devices.OfType<SPICE3Device>())
            view.Controllers.Add(controller);
        view.SelectedController = SPICE3Device;
        view.Timeout = Timeout;
        view.CommandValue = CommandValue;

        return view;
    }

    protected override void DoShowUICallback(JobElementHolder jobElementHolder, PluginSettingsView settingsView)
    {
        var view = settingsView.CustomSettingsView as WaitForCommandAutomationSettingView;

        if (view is null)
            return;

        Controller = view.SelectedController;
        // The view holds a double, so the cast truncates, e.g. 1500.9 becomes 1500.
        Timeout = (int)view.Timeout;
        CommandValue = view.CommandValue;
    }

    protected override Guid Execute(JobElementHolder jobElementHolder)
    {
	    return Execute(jobElementHolder, null, null);
	}

	protected override Guid Execute(JobElementHolder jobElementHolder, IOPortCondition c, Guid? parentListGuid)
    {
        if (SPICE3Device == null)
            throw new ApplicationException($"scan controller is not yet set for \"{PluginMetadata.ShortLabel}\".");
        if (string.IsNullOrEmpty(CommandValue))
        {
            throw new ApplicationException($"invalid command value is set for \"{PluginMetadata.ShortLabel}\".");
        }
        // Its result decides the local path: when it returns false and there is no parent list,
        // Execute returns Guid.Empty without waiting.
        var created = SPICE3Device.CreateVariableSignal(CommandValue, false, false);

        if (parentListGuid != null)
            return SPICE3Device.PrepareWaitForSignal(SPICE3Device, CommandValue, Timeout, parentListGuid);

        if (created)
        {
            // Integer division by 1000 goes into SpinUntil's millisecondsTimeout, so 2500 gives 2
            // and 1 to 999 give 0, which checks the signal once; 0 or less gives -1, waiting
            // without limit.
            var timeout = Timeout > 0 ? Timeout / 1000 : -1;
            created = SpinWait.SpinUntil(() =>
            {
                // Cancellation ends the wait as if the signal arrived, so no timeout exception is
                // thrown and the signal is still reset.
                if (CancellationToken.IsCancellationRequested)
                    return true;

                return SPICE3Device.IsSetVariableSignal(CommandValue);
            }, timeout);

            if (!created)
                throw new ApplicationException("Timeout while waiting for an input.");

            // Clearing the signal after a successful wait makes the next run wait for a new one.
            SPICE3Device.ResetVariableSignal(CommandValue);
        }

        return Guid.Empty;
    }

    public int Timeout { get; set; } = 0;
}
