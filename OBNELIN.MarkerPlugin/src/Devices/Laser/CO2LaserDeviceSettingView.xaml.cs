/*
 * Code-behind for a WPF user control that edits laser settings. It exposes three dependency
 * properties, a LaserProfile object and two path strings, so a host can bind values in and the
 * control's XAML can bind to them. It also reports a help topic id through IHelpView.
 */
using System.Windows;
using System.Windows.Controls;
using OBNELIN.Marker.Common.GUI;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.Shared.GUI;

namespace OBNELIN.MarkerPlugin.Devices.Laser;

public partial class CO2LaserDeviceSettingView : UserControl, IHelpView
{
    public LaserProfile LaserProfile
    {
        get
        {
            return (LaserProfile)GetValue(LaserProfileProperty);
        }
        set
        {
            SetValue(LaserProfileProperty, value);
        }
    }

    public string PowerCalibrationPath
    {
        get
        {
            return (string)GetValue(PowerCalibrationPathProperty);
        }
        set
        {
            SetValue(PowerCalibrationPathProperty, value);
        }
    }

    public string PowerCorrectionPath
    {
        get
        {
            return (string)GetValue(PowerCorrectionPathProperty);
        }
        set
        {
            SetValue(PowerCorrectionPathProperty, value);
        }
    }

    /// <summary>
    /// Registered with no metadata, so the value is null until set and no change callback runs. The
    /// name string must equal the property name for XAML bindings to resolve it.
    /// </summary>
    public static DependencyProperty LaserProfileProperty = DependencyProperty.Register("LaserProfile", typeof(LaserProfile), typeof(CO2LaserDeviceSettingView));

    public static DependencyProperty PowerCalibrationPathProperty = DependencyProperty.Register("PowerCalibrationPath", typeof(string), typeof(CO2LaserDeviceSettingView));

    public static DependencyProperty PowerCorrectionPathProperty = DependencyProperty.Register("PowerCorrectionPath", typeof(string), typeof(CO2LaserDeviceSettingView));

    public CO2LaserDeviceSettingView()
    {
        InitializeComponent();
    }

    public string GetHelpID()
    {
        return HelpWindow.HELP_CO2_LASER_SETTING;
    }
}
