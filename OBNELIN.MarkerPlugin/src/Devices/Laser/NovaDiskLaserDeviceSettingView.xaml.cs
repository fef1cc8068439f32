/*
 * A WPF settings control that keeps its LaserProfile in a dependency property, so XAML can bind
 * it, and returns a fixed help identifier.
 */
namespace OBNELIN.MarkerPlugin.Devices.Laser
{
    #region Using Directives

    using global::OBNELIN.Marker.Common.GUI;
    using global::OBNELIN.Marker.Profile.Model;
    using System.Windows;
    using System.Windows.Controls;

    #endregion

    public partial class NovaDiskLaserDeviceSettingView : UserControl, IHelpView
    {
        /// <summary>
        /// Registered without metadata, so the value is null until set or bound.
        /// </summary>
        public static DependencyProperty LaserProfileProperty = DependencyProperty.Register(
            "LaserProfile", 
            typeof(LaserProfile), 
            typeof(NovaDiskLaserDeviceSettingView));

        public LaserProfile LaserProfile
        {
            get
            {
                // Bindings skip this wrapper, so logic added here won't run for them.
                return (LaserProfile)this.GetValue(LaserProfileProperty);
            }

            set
            {
                this.SetValue(LaserProfileProperty, value);
            }
        }

        public NovaDiskLaserDeviceSettingView()
        {
            this.InitializeComponent();
        }

        public string GetHelpID()
        {
            // The same literal is returned on every call.
            return "d939aec3-df41-46a6-998f-d0cde69e2ac1";
        }
    }
}
