/*
 * Builds an emulated illumination controller with the given serial number and one channel
 * configuration per requested channel. Each channel starts in continuous mode with the same
 * ratings and timing, and only its name, index and brightness values depend on its position.
 */
namespace OBNELIN.Marker.IlluminationControllersPlugin.Emulator
{
    using Base;
    using Properties;
    using System.Collections.Generic;
    using System.Globalization;

    internal static class IlluminationControllerEmulatorCreator
    {
        public static EmulatorController Create(int iSerialNumber, int nChannels)
        {
            EmulatorController tempEmulatorController = new EmulatorController()
            {
                SerialNumber = iSerialNumber
            };

            List<ChannelConfigurationData> channelConfigurationDatas = new List<ChannelConfigurationData>();
            // If nChannels is zero or negative, the loop never runs and the controller gets an
            // empty channel list.
            for (int i = 0; i < nChannels; i++)
            {
                ChannelConfigurationData channelConfigurationData = new ChannelConfigurationData()
                {
                    Name = string.Format(CultureInfo.InvariantCulture, IlluminationResource.PanelLabelChannel, i + 1),
                    ChannelMode = ChannelConfigurationData.ObnelinChannelMode.Continuous,
                    ChannelTriggerInput = 0,
                    Brightness = 100.0 - (double)i,
                    Brightness2 = 50 - (i + 1),
                    BrightnessMaximum = 100.0,
                    PulseDelay = 0.0,
                    PulseWidth = 0.0,
                    ChannelRetrigger = 0.0,
                    ChannelVoltageRating = 10.0,
                    ChannelCurrentRating = 1.35
                };

                // Stores the zero-based index i, unlike the 1-based number in the name.
                channelConfigurationData.SetChanelIndex(i);
                channelConfigurationDatas.Add(channelConfigurationData);
            }

            tempEmulatorController.ChannelConfigurationData = channelConfigurationDatas;

            return tempEmulatorController;
        }
    }
}
