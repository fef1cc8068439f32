/*
 * Carries hardware trigger settings — a duration, plus optional input and output pin, port and
 * polarity — with no geometry. Any index into its points throws. Transform and invert do nothing,
 * and its end equals its start, so the path position passes through unchanged. Its properties are
 * plain auto-properties and raise no change notification. Copying takes all seven settings.
 */
using System;

using GlmSharp;

using OBNELIN.Marker.Common;
using OBNELIN.Marker.VectorGraphicElement.GUI;
using OBNELIN.Marker.Configuration;


namespace OBNELIN.Marker.VectorGraphicElement.MetafileCommand
{
    public class HardwareTriggerMetafileCommand : BaseMetafileCommand
    {
        /// <summary>
        /// The default is 0.01; the value is copied along with the other settings, and nothing in
        /// this class interprets it.
        /// </summary>
        public double Duration { get; set; } = 0.01;      

        public int? InPin { get; set; } = null;
            
        public int? InPort { get; set; } = null;

        public HardwareTriggerPolarity? InPolarity { get; set; }  = null;

        public int? OutPin { get; set; } = null;

        public int? OutPort { get; set; } = null;

        public HardwareTriggerPolarity? OutPolarity { get; set; }  = null;

        public override dvec3 this[int index]
        {
            get
            {
                throw new IndexOutOfRangeException("HardwareTrigger has no points to return.");
            }
            set => throw new IndexOutOfRangeException("HardwareTrigger has no points to set.");
        }

        public override string Label => "Hardware trigger";

        public override string ToString() => "HardwareTrigger[]";

        protected override void DoCopyFrom(BaseMetafileCommand source)
        {
            // The cast throws InvalidCastException if the source is a different command type.
            var source_ = (HardwareTriggerMetafileCommand)source;
            InPin = source_.InPin;
            InPort = source_.InPort;
            InPolarity = source_.InPolarity;
            OutPin = source_.OutPin;
            OutPort = source_.OutPort;
            OutPolarity = source_.OutPolarity;
            Duration = source_.Duration;

        }

        protected override void DoInvert()
        {
        }

        protected override void DoTransform(dmat4 transformation)
        {
        }

        protected override dvec3 DoUpdateEndPoint(dvec3 startingPoint)
        {
            // Returns the start unchanged, so the next command continues from the same position.
            return startingPoint;
        }
    }
}
