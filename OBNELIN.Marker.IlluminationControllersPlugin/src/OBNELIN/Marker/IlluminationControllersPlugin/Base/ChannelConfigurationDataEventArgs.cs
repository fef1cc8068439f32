/*
 * Carries the data for the brightness-changed routed event: which channel changed, the requested
 * brightness and whether every channel should take the same value. The constructor ties each
 * instance to IlluminationControl.BrightnessChangedEvent, so these args always travel on that
 * routed event.
 */
using System.Windows;
using System.Windows.Controls;

namespace OBNELIN.Marker.IlluminationControllersPlugin.Base
{
    public class ChannelConfigurationDataEventArgs : RoutedEventArgs
    {
        ChannelConfigurationData channel;
        bool synchSynchronizeAll;
        double newBrightness;

        /// <summary>
        /// Internal, so only code in this assembly can raise the event; handlers elsewhere may
        /// still change the three properties through their public setters.
        /// </summary>
        internal ChannelConfigurationDataEventArgs(ChannelConfigurationData channel, double brightness, bool synchAll) : base(IlluminationControl.BrightnessChangedEvent)
        {
            Channel = channel;
            NewBrightness = brightness;
            SynchSynchronizeAll = synchAll;
        }

        public ChannelConfigurationData Channel { get => channel; set => channel = value; }
        public bool SynchSynchronizeAll { get => synchSynchronizeAll; set => synchSynchronizeAll = value; }
        public double NewBrightness { get => newBrightness; set => newBrightness = value; }
    }
}
