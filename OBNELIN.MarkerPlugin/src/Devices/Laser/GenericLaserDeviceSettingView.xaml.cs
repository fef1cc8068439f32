/*
 * Code-behind for a bindable WPF view of laser settings. It carries the same LaserProfile
 * dependency property and two path-string dependency properties as the other laser setting views.
 * It adds a DisarmToOffState flag, kept in a plain field and written through the base class's
 * SetProperty. GetHelpID returns the CO2 laser setting topic.
 */
using System.Windows;
using OBNELIN.Marker.Common.GUI;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.Shared.GUI;

namespace OBNELIN.MarkerPlugin.Devices.Laser;

public partial class GenericLaserDeviceSettingView : BaseBindableView, IHelpView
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
    /// Bindings write through SetValue directly and skip the wrapper above, so code added to the
    /// wrapper's setter would not run for bound updates.
    /// </summary>
    public static DependencyProperty LaserProfileProperty = DependencyProperty.Register("LaserProfile", typeof(LaserProfile), typeof(GenericLaserDeviceSettingView));

    public static DependencyProperty PowerCalibrationPathProperty = DependencyProperty.Register("PowerCalibrationPath", typeof(string), typeof(GenericLaserDeviceSettingView));

    public static DependencyProperty PowerCorrectionPathProperty = DependencyProperty.Register("PowerCorrectionPath", typeof(string), typeof(GenericLaserDeviceSettingView));

    /// <summary>
    /// Starts false. Unlike the properties above, it is not a dependency property, so it can serve
    /// as a binding source but not as a binding target.
    /// </summary>
    private bool _disarmToOffState;

    public bool DisarmToOffState
    {
        get
        {
            return _disarmToOffState;
        }
        set
        {
            SetProperty(ref _disarmToOffState, value, "DisarmToOffState");
        }
    }

    public GenericLaserDeviceSettingView()
    {
        InitializeComponent();
    }

    public string GetHelpID()
    {
        return HelpWindow.HELP_CO2_LASER_SETTING;
    }
}
