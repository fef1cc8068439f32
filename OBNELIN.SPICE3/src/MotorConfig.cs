/*
 * Holds the saved motor setup: MotorConfig owns one MotorAxisParameterSet per axis, four in all,
 * each with scaling, soft-limit, limit-sensor and step settings. The constructor passes format
 * version 5 to ConfigBase and fills the axis array through init. The OnDeserializing hook calls
 * init too, because data-contract deserialization skips constructors. Axes missing from stored
 * data therefore keep their defaults, while a stored Axes array replaces them.
 */
using System;
using System.Runtime.Serialization;

namespace OBNELIN.SPICE3
{
    [DataContract]
    public class MotorAxisParameterSet
    {
        [DataMember]
        public Double UnitsPerStep { get; set; }
        [DataMember]
        public Double MaximumSoftLimit { get; set; }
        [DataMember]
        public Double MinimumSoftLimit { get; set; }
        [DataMember]
        public Limit EnableSoftLimit { get; set; }
        [DataMember]
        public Boolean EnableLimitSensor { get; set; }
        [DataMember]
        public Double MinimumVelocity { get; set; }
        [DataMember]
        public Double StepWidth { get; set; }

        public MotorAxisParameterSet()
        {
            // Defaults are one unit per step, zero soft limits, no Limit flag set, the sensor off,
            // zero minimum velocity and a step width of 2.
            UnitsPerStep = 1;
            MaximumSoftLimit = 0;
            MinimumSoftLimit = 0;
            EnableSoftLimit = Limit.None;
            EnableLimitSensor = false;
            MinimumVelocity = 0;
            StepWidth = 2;
        }

        public override String ToString()
        {
            // Invariant culture keeps the decimal point fixed, so 0.5 prints as 0.5 whatever the
            // thread culture is.
            return String.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "UnitsPerStep={0}, MaximumSoftLimit={1}, MinimumSoftLimit={2}, EnableSoftLimit={3}, EnableLimitSensor={4}, MinimumVelocity={5}, StepWidth={6}",
                UnitsPerStep,
                MaximumSoftLimit,
                MinimumSoftLimit,
                EnableSoftLimit,
                EnableLimitSensor,
                MinimumVelocity,
                StepWidth
                );
        }
    }

    [DataContract]
    public class MotorConfig : ConfigBase
    {
        private const int CurrentConfigVersion = 5;
        public const int MaxSupportedAxes = 4;

        [DataMember]
        public MotorAxisParameterSet[] Axes { get; set; }

        public MotorConfig()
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

        [OnDeserialized]
        private void SetValuesOnDeserialized(StreamingContext context)
        {
        }

        protected override void init()
        {
            // Allocates exactly MaxSupportedAxes entries, each a fresh default set, so no slot is
            // null; MotorVariables sizes its array by the same constant.
            Axes = new MotorAxisParameterSet[MaxSupportedAxes];
            for (int a = 0; a < Axes.Length; a++)
                Axes[a] = new MotorAxisParameterSet();
        }
    }
}
