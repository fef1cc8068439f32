/*
 * Code-behind for a WPF user control bound to laser settings. It exposes one LaserProfile and two
 * path strings as dependency properties whose CLR wrappers add no logic, and it supplies a help
 * topic id via IHelpView.
 */
using System.Windows;
using System.Windows.Controls;
using OBNELIN.Marker.Common.GUI;
using OBNELIN.Marker.Profile.Model;

namespace OBNELIN.MarkerPlugin.Devices.Laser.SPI;

public partial class SPIExtendedLaserDeviceSettingView : UserControl, IHelpView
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

    public static DependencyProperty LaserProfileProperty = DependencyProperty.Register("LaserProfile", typeof(LaserProfile), typeof(SPIExtendedLaserDeviceSettingView));

    public static DependencyProperty PowerCalibrationPathProperty = DependencyProperty.Register("PowerCalibrationPath", typeof(string), typeof(SPIExtendedLaserDeviceSettingView));

    /// <summary>
    /// Bindings and styles set this value through the dependency property system, which stores it
    /// separately from any field. Reads must therefore go through GetValue, as the wrapper does,
    /// and not through a cached copy.
    /// </summary>
    public static DependencyProperty PowerCorrectionPathProperty = DependencyProperty.Register("PowerCorrectionPath", typeof(string), typeof(SPIExtendedLaserDeviceSettingView));

    public SPIExtendedLaserDeviceSettingView()
    {
        InitializeComponent();
    }

    public string GetHelpID()
    {
        return HelpWindow.HELP_CO2_LASER_SETTING;
    }
}
