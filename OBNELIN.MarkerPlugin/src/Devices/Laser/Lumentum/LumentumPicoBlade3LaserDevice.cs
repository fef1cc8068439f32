/*
 * Plugs a Lumentum PicoBlade3 laser into the marker's plugin system, and its one device action is
 * clearing a device error through the connector. When the UI is shown, the settings view receives
 * that action as a delegate and exposes it to its XAML as a command; disposing the UI removes the
 * delegate again. The other controller overrides are empty or return fixed values, apart from a
 * default profile that sets the hot power target to Power.
 */
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;
using OBNELIN.Marker.Profile.Model;
using System.Collections.Generic;
using System.Dynamic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using OBNELIN.Marker.Device.GUI;
using SimpleValidator.Results;
using Prism.Commands;
using System;
using System.Windows;
using System.Windows.Input;
using ValidationError = SimpleValidator.Results.ValidationError;

namespace OBNELIN.MarkerPlugin.Devices.Laser.Lumentum;

[PluginMetadata("Lumentum PicoBlade3", "Controller for Lumentum PicoBlade3 laser device")]
public class LumentumPicoBlade3LaserDevice : BaseLaserControllerPlugin
{
    /// <summary>
    /// The 'as' cast gives null when the connector does not implement
    /// ILumentumPicoBlade3LaserConnector.
    /// </summary>
    private ILumentumPicoBlade3LaserConnector LocalConnector
    {
        get
        {
            return Connector as ILumentumPicoBlade3LaserConnector;
        }
    }

    public void ClearError()
    {
        LocalConnector.ClearError();
    }

    protected override Control DoDoDoShowUI(string id)
    {
        var settingView = new LumentumPicoBlade3LaserDeviceSettingView()
        {
            ClearErrorDelegate = ClearError
        };
        return settingView;
    }

    /// <summary>
    /// Views of another type are left alone; for this view the delegate is removed, so the disposed
    /// view no longer reaches the device.
    /// </summary>
    protected override void DoDisposeUI(PluginSettingsView settingsView)
    {
        if (settingsView.CustomSettingsView is not LumentumPicoBlade3LaserDeviceSettingView customSettingView) return;

        customSettingView.ClearErrorDelegate = null;
    }

    #region Not Implemented Functions

    public override Task HandleExternalDeviceRequestAsync(
        IList<Tuple<ChainableFeatureType, ExpandoObject>> chainRequests, CancellationToken cancellationToken)
    {
        return null;
    }

    protected override void CreateDefaultProfile()
    {
        LaserProfile.HotPowerTarget = PowerTarget.Power;
    }

    protected override void DoConnect()
    {
    }

    protected override void DoDisconnect()
    {
    }

    public override IList<ValidationError> ValidateProperties()
    {
        return null;
    }

    public override void SetPulseWidth(string pulseWidth)
    {
    }

    public override void SetPulseRepetition(double frequency)
    {
    }

    public override double NormalizePowerValue(double powerLevel)
    {
        return 0;
    }

    #endregion
}

/// <summary>
/// Interaction logic for LumentumPicoBlade3LaserDeviceSettingView.xaml
/// </summary>
public partial class LumentumPicoBlade3LaserDeviceSettingView : CommonLaserSettingsView
{
    /// <summary>
    /// The view's XAML binds to this command; it always calls the private ClearError below.
    /// </summary>
    public ICommand ClearErrorCommand { get; }
    public Action ClearErrorDelegate { get; set; }

    public LumentumPicoBlade3LaserDeviceSettingView()
    {
        // The command goes through ClearError rather than the delegate itself, so the delegate can
        // be set or cleared after construction.
        ClearErrorCommand = new DelegateCommand(ClearError);

        this.InitializeComponent();
    }

    private void ClearError()
    {
        // Does nothing when no delegate is set, for example after DoDisposeUI.
        ClearErrorDelegate?.Invoke();
    }
}
