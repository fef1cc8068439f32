using System;
using Prism.Mvvm;

namespace OBNELIN.Marker.IlluminationControllersPlugin.Base
{
    /// <summary>
    /// Settings of one controller channel as the plug-in stores them and uploads them to the
    /// controller. The channel index is the position in the controller's channel list.
    /// </summary>
    public class ChannelConfigurationData : BindableBase, ICloneable
    {
        /// <summary>
        /// The numbers are the indexes of the settings view's mode selection.
        /// </summary>
        public enum ObnelinChannelMode
        {
            Continuous,
            Pulse,
            Switched,
            Selected,
            Direct
        }

        private string name;
        private bool isConnected;
        private double brightness;

        public ChannelConfigurationData()
        {
        }

        public ChannelConfigurationData(ChannelConfigurationData other)
        {
            ChannelIndex = other.ChannelIndex;
            name = other.Name;
            isConnected = other.IsConnected;
            ChannelMode = other.ChannelMode;
            ChannelTriggerInput = other.ChannelTriggerInput;
            brightness = other.Brightness;
            Brightness2 = other.Brightness2;
            BrightnessMaximum = other.BrightnessMaximum;
            BrightnessIntervall = other.BrightnessIntervall;
            PulseDelay = other.PulseDelay;
            PulseWidth = other.PulseWidth;
            ChannelRetrigger = other.ChannelRetrigger;
            ChannelVoltageRating = other.ChannelVoltageRating;
            ChannelCurrentRating = other.ChannelCurrentRating;
        }

        public int ChannelIndex { get; private set; }

        public string Name { get => name; set => SetProperty(ref name, value); }

        /// <summary>
        /// Whether the channel is in use: only used channels are shown and switched.
        /// </summary>
        public bool IsConnected { get => isConnected; set => SetProperty(ref isConnected, value); }

        public ObnelinChannelMode ChannelMode { get; set; }
        public int ChannelTriggerInput { get; set; }
        public double Brightness { get => brightness; set => SetProperty(ref brightness, value); }
        public double Brightness2 { get; set; }
        public double BrightnessMaximum { get; set; }
        public double BrightnessIntervall { get; set; } = 1.0;
        public double PulseDelay { get; set; }
        public double PulseWidth { get; set; }
        public double ChannelRetrigger { get; set; }
        public double ChannelVoltageRating { get; set; }
        public double ChannelCurrentRating { get; set; }

        public void SetChanelIndex(int index)
        {
            ChannelIndex = index;
        }

        public ChannelConfigurationData Copy() => new ChannelConfigurationData(this);

        public object Clone() => Copy();
    }
}
