/*
 * Holds the runtime motion settings: per-axis velocity, acceleration, homing method, homing speeds
 * and acceleration, origin and home offset, plus a coordinated velocity and acceleration.
 * MotorVariables passes format version 4 to ConfigBase and builds its axis array in init. init
 * runs from the constructor and also from the OnDeserializing hook, because data-contract
 * deserialization skips constructors.
 */
using System;
using System.Runtime.Serialization;

namespace OBNELIN.SPICE3
{
    [DataContract]
    public class MotorAxisVariables
    {
        [DataMember]
        public Double Velocity { get; set; }
        [DataMember]
        public Double Acceleration { get; set; }
        [DataMember]
        public HomingMethod HomingMethod { get; set; }
        [DataMember]
        public Double HomingFastSpeed { get; set; }
        [DataMember]
        public Double HomingSlowSpeed { get; set; }
        [DataMember]
        public Double HomingAcceleration { get; set; }
        [DataMember]
        public Double OriginPosition { get; set; }
        [DataMember]
        public Double HomeOffset { get; set; }

        public MotorAxisVariables()
        {
            // Defaults are unit speeds and accelerations, homing at the current position, and zero
            // origin and offset.
            Velocity = 1;
            Acceleration = 1;
            HomingMethod = HomingMethod.CurrentPosition;
            HomingFastSpeed = 1;
            HomingSlowSpeed = 1;
            HomingAcceleration = 1;
            OriginPosition = 0;
            HomeOffset = 0;
        }

        public override String ToString()
        {
            // Invariant culture keeps the number formatting independent of the thread culture.
            return String.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "Velocity={0}, Acceleration={1}, HomingMethod={2}, HomingFastSpeed={3}, HomingSlowSpeed={4}, HomingAcceleration={5}, OriginPosition={6}, HomeOffset={7}",
                Velocity,
                Acceleration,
                HomingMethod,
                HomingFastSpeed,
                HomingSlowSpeed,
                HomingAcceleration,
                OriginPosition,
                HomeOffset
                );
        }
    }

    [DataContract]
    public class MotorVariables : ConfigBase
    {
        private const int CurrentConfigVersion = 4;

        [DataMember]
        public MotorAxisVariables[] Axes { get; set; }

        [DataMember]
        public Double CoordinatedVelocity { get; set; }
        /// <summary>
        /// init sets neither coordinated value, so both start at 0 unless stored data supplies
        /// them.
        /// </summary>
        [DataMember]
        public Double CoordinatedAcceleration { get; set; }

        public MotorVariables()
            : base(CurrentConfigVersion)
        {
            init();
        }

        [OnDeserializing]
        private void SetValuesOnDeserializing(StreamingContext context)
        {
            // This function supports Serializer.DeserializeObject with default constructor
            init();
        }

        protected override void init()
        {
            // Sized by MotorConfig.MaxSupportedAxes, so the variable and parameter arrays line up
            // index for index, and every slot starts as a fresh default.
            Axes = new MotorAxisVariables[MotorConfig.MaxSupportedAxes];
            for (int a = 0; a < Axes.Length; a++)
                Axes[a] = new MotorAxisVariables();
        }
    }

}
