/*
 * Holds one channel's status readings as a plain mutable record, the type that
 * DownloadChannelStatusDataFromController on the plugin base controller returns for a channel
 * index. Each public property reads and writes its own private backing field with no checks,
 * conversion or change notification, so any value, negative or otherwise, is stored as given.
 */
namespace OBNELIN.Marker.IlluminationControllersPlugin.Base
{
    /// <summary>
    /// Has only the implicit parameterless constructor, so a new instance starts with every float
    /// and int at 0 until the properties are filled.
    /// </summary>
    public class ChannelStatusData
    {
        #region Fields
        /// <summary>
        /// These readings are float, so a double from elsewhere, such as the value
        /// SetChannelBrightness returns, needs an explicit cast and keeps only about seven
        /// significant digits.
        /// </summary>
        private float _rtMaximumBrightness;
        private float _rtMaximumCurrentRating;
        private float _rtMaximumPulseWidth;
        private float _rtChannelLoadCurrent;
        private float _rtChannelLoadVoltage;
        private float _rtChannelTransistorVoltage;
        private float _rtChannelTransistorVoltageMin;
        private float _rtChannelSafePowerVoltage;
        private float _rtChannelTransistorPower;
        private float _rtChannelLoadPower;
        private float _rtChannelExpectedLoadVoltage;
        private float _rtChannelDutyCycle;
        /// <summary>
        /// The last three fields are int rather than float, and nothing here limits them to any
        /// range.
        /// </summary>
        private int _rtChannelTriggerCount;
        private int _rtChannelInputStatus;
        private int _rtChannelMeasurementsValid;
        #endregion

        /// <summary>
        /// Each property is a plain pass-through, so reading one right after setting it returns
        /// exactly the value set.
        /// </summary>
        public float MaximumBrightness { get => _rtMaximumBrightness; set => _rtMaximumBrightness = value; }
        public float MaximumCurrentRating { get => _rtMaximumCurrentRating; set => _rtMaximumCurrentRating = value; }
        public float MaximumPulseWidth { get => _rtMaximumPulseWidth; set => _rtMaximumPulseWidth = value; }
        public float ChannelLoadCurrent { get => _rtChannelLoadCurrent; set => _rtChannelLoadCurrent = value; }
        public float ChannelLoadVoltage { get => _rtChannelLoadVoltage; set => _rtChannelLoadVoltage = value; }
        public float ChannelTransistorVoltage { get => _rtChannelTransistorVoltage; set => _rtChannelTransistorVoltage = value; }
        public float ChannelTransistorVoltageMin { get => _rtChannelTransistorVoltageMin; set => _rtChannelTransistorVoltageMin = value; }
        public float ChannelSafePowerVoltage { get => _rtChannelSafePowerVoltage; set => _rtChannelSafePowerVoltage = value; }
        public float ChannelTransistorPower { get => _rtChannelTransistorPower; set => _rtChannelTransistorPower = value; }
        public float ChannelLoadPower { get => _rtChannelLoadPower; set => _rtChannelLoadPower = value; }
        public float ChannelExpectedLoadVoltage { get => _rtChannelExpectedLoadVoltage; set => _rtChannelExpectedLoadVoltage = value; }
        public float ChannelDutyCycle { get => _rtChannelDutyCycle; set => _rtChannelDutyCycle = value; }
        public int ChannelTriggerCount { get => _rtChannelTriggerCount; set => _rtChannelTriggerCount = value; }
        public int ChannelInputStatus { get => _rtChannelInputStatus; set => _rtChannelInputStatus = value; }
        public int ChannelMeasurementsValid { get => _rtChannelMeasurementsValid; set => _rtChannelMeasurementsValid = value; }
    }
}
