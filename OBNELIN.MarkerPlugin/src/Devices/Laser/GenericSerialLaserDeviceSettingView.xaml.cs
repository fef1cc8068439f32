/*
 * Code-behind for a WPF user control holding laser settings, shaped like the other laser setting
 * views. It registers three dependency properties, a LaserProfile and two path strings, with plain
 * CLR wrappers that only read or write them. It answers help requests through IHelpView.
 */
using System.Windows;
using System.Windows.Controls;
using OBNELIN.Marker.Common.GUI;
using OBNELIN.Marker.Profile.Model;

namespace OBNELIN.MarkerPlugin.Devices.Laser;

public partial class GenericSerialLaserDeviceSettingView : UserControl, IHelpView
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
    /// No default value is given, so GetValue returns null until something is set, and the
    /// wrapper's cast then yields null rather than throwing.
    /// </summary>
    public static DependencyProperty LaserProfileProperty = DependencyProperty.Register("LaserProfile", typeof(LaserProfile), typeof(GenericSerialLaserDeviceSettingView));

    public static DependencyProperty PowerCalibrationPathProperty = DependencyProperty.Register("PowerCalibrationPath", typeof(string), typeof(GenericSerialLaserDeviceSettingView));

    public static DependencyProperty PowerCorrectionPathProperty = DependencyProperty.Register("PowerCorrectionPath", typeof(string), typeof(GenericSerialLaserDeviceSettingView));

    public GenericSerialLaserDeviceSettingView()
    {
        InitializeComponent();
    }

    public string GetHelpID()
    {
        // Returns the CO2 laser setting topic, the same id that every view in this document
        // returns.
        return HelpWindow.HELP_CO2_LASER_SETTING;
    }
}
