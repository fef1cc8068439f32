/*
 * Code-behind for a WPF user control carrying laser settings. It registers LaserProfile and two
 * path strings as dependency properties for binding, and it implements IHelpView to give the help
 * window its topic.
 */
using System.Windows;
using System.Windows.Controls;
using OBNELIN.Marker.Common.GUI;
using OBNELIN.Marker.Profile.Model;

namespace OBNELIN.MarkerPlugin.Devices.Laser;

public partial class YAGLaserDeviceSettingView : UserControl, IHelpView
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

    public static DependencyProperty LaserProfileProperty = DependencyProperty.Register("LaserProfile", typeof(LaserProfile), typeof(YAGLaserDeviceSettingView));

    public static DependencyProperty PowerCalibrationPathProperty = DependencyProperty.Register("PowerCalibrationPath", typeof(string), typeof(YAGLaserDeviceSettingView));

    /// <summary>
    /// All three properties use the default binding mode for a plain registration, which is
    /// one-way, so two-way binding must be requested on each binding.
    /// </summary>
    public static DependencyProperty PowerCorrectionPathProperty = DependencyProperty.Register("PowerCorrectionPath", typeof(string), typeof(YAGLaserDeviceSettingView));

    /// <summary>
    /// InitializeComponent loads the paired XAML markup, and the control has no visual content
    /// until it has run.
    /// </summary>
    public YAGLaserDeviceSettingView()
    {
        InitializeComponent();
    }

    public string GetHelpID()
    {
        return HelpWindow.HELP_CO2_LASER_SETTING;
    }
}
