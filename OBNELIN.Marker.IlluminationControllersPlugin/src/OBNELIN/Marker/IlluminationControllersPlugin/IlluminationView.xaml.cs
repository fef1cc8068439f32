/*
 * Code-behind for a WPF view that takes its IlluminationViewModel from the DataContext and
 * switches illumination on as soon as one arrives. While the model's SynchAll flag is set,
 * checking one channel's connected box, or moving one brightness slider, is copied onto every
 * channel. Releasing a slider by mouse or key then pushes the values to hardware when
 * DirectToDevice is set. With SynchAll, all devices are updated on a background task; otherwise
 * only the slider's own channel is updated.
 */
using System.Diagnostics;
using System.Threading.Tasks;

using OBNELIN.Marker.IlluminationControllersPlugin.Base;
using OBNELIN.Shared.GUI;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace OBNELIN.Marker.IlluminationControllersPlugin
{
    /// <summary>
    /// Interaktionslogik für IlluminationView.xaml
    /// </summary>
    public partial class IlluminationView : BaseBindableView
    {
        /// <summary>
        /// Mirrors the DataContext; it is set only from the DataContext change handler.
        /// </summary>
        private IlluminationViewModel _model;

        public IlluminationView()
        {
            DataContextChanged += new DependencyPropertyChangedEventHandler(MainView_DataContextChanged);
            InitializeComponent();
        }

        /// <summary>
        /// Static, so one flag is shared by every IlluminationView instance; it stops the channel
        /// loop from re-entering itself when changing IsConnected re-raises this handler.
        /// </summary>
        private static bool isInUpdate = false;

        public IlluminationViewModel Model { get => _model; set => SetProperty(ref _model, value); }

        private void MainView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The direct cast throws if the DataContext is some other non-null type; a null
            // DataContext leaves Model null and skips enabling.
            this.Model = (IlluminationViewModel)e.NewValue;
            if (Model != null)
                Model.IsEnabledIllumination = true;
        }

        private void Button_ShowUI_Click(object sender, RoutedEventArgs e)
        {
            this.Model.ShowUI();
        }

        private void CheckBox_IsConnected_Checked(object sender, RoutedEventArgs e)
        {
            if (!isInUpdate && Model.SynchAll)
            {
                isInUpdate = true;

                // The clicked box's state, with null read as false, becomes the state of every
                // channel, including the one clicked.
                CheckBox chkbx = e.OriginalSource as CheckBox;

                foreach (ChannelConfigurationData channelConfigurationData in Model.DeviceChannelConfigurationData)
                    channelConfigurationData.IsConnected = chkbx.IsChecked.GetValueOrDefault();

                isInUpdate = false;
            }
        }
        
        private void Slider_Brightness_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            // Only connected channels follow the slider; disconnected channels keep their own
            // brightness.
            if (Model.SynchAll)
            {
                foreach (ChannelConfigurationData channelConfigurationData in Model.DeviceChannelConfigurationData)
                {
                    if (channelConfigurationData.IsConnected)
                        channelConfigurationData.Brightness = e.NewValue;
                }
            }
        }

        private void Slider_Brightness_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            Slider slider = sender as Slider;

            // The slider's Tag must hold its channel; any other Tag makes DoSliderStuff do
            // nothing.
            DoSliderStuff(slider.Tag as ChannelConfigurationData);
        }

        private void Slider_Brightness_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            Slider slider = sender as Slider;

            DoSliderStuff(slider.Tag as ChannelConfigurationData);
        }

        private void DoSliderStuff(ChannelConfigurationData channelConfigurationData)
        {
            if (channelConfigurationData != null)
            {
                Trace.WriteLine("Im Slider Programm");

                if (Model.DirectToDevice)
                {
                    if (Model.SynchAll)
                    {
                        // Not awaited, so the UI thread returns at once while all devices update
                        // in the background.
                        Task.Run(() => Model.UpdateAllDevice());
                    }
                    else if (channelConfigurationData != null)
                    {
                        // A single-channel update runs synchronously on the UI thread.
                        Model.UpdateDevice(channelConfigurationData);
                    }
                }
            }
        }
    }
}
