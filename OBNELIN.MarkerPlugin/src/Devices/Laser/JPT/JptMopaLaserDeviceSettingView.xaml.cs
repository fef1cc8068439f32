/*
 * Code-behind for a bindable WPF view of laser settings. It has three dependency properties, a
 * LaserProfile and calibration and correction path strings, each with a wrapper that only calls
 * GetValue or SetValue. A separate DisarmToOffState flag lives in a backing field and changes go
 * through the base class's SetProperty. The help topic id comes from HelpWindow.
 */
using System.Windows;
using OBNELIN.Marker.Common.GUI;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.Shared.GUI;

namespace OBNELIN.MarkerPlugin.Devices.Laser.JPT;

public partial class JptMopaLaserDeviceSettingView : BaseBindableView, IHelpView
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
    /// Left without metadata, so there is no default object and no change callback; anything
    /// reacting to a new profile must watch the property from outside.
    /// </summary>
    public static DependencyProperty LaserProfileProperty = DependencyProperty.Register("LaserProfile", typeof(LaserProfile), typeof(JptMopaLaserDeviceSettingView));

    public static DependencyProperty PowerCalibrationPathProperty = DependencyProperty.Register("PowerCalibrationPath", typeof(string), typeof(JptMopaLaserDeviceSettingView));

    public static DependencyProperty PowerCorrectionPathProperty = DependencyProperty.Register("PowerCorrectionPath", typeof(string), typeof(JptMopaLaserDeviceSettingView));

    private bool _disarmToOffState;

    public bool DisarmToOffState
    {
        get
        {
            return _disarmToOffState;
        }
        set
        {
            // The name string passed here must match the property name exactly, or listeners
            // matching by name will not see the change.
            SetProperty(ref _disarmToOffState, value, "DisarmToOffState");
        }
    }

    public JptMopaLaserDeviceSettingView()
    {
        InitializeComponent();
    }

    public string GetHelpID()
    {
        return HelpWindow.HELP_CO2_LASER_SETTING;
    }
}
