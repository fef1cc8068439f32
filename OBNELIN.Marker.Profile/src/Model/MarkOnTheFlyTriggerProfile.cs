using System;
using GlmSharp;
using OBNELIN.Marker.Common;

namespace OBNELIN.Marker.Profile.Model
{
    /// <summary>
    /// What starts a mark-on-the-fly list, and where the moving part must be before the scan
    /// head jumps back.
    /// </summary>
    public class MarkOnTheFlyTriggerProfile
    {
        /// <summary>
        /// Trigger condition; DISTANCE is IndexExpired (the decoder has moved Distance).
        /// </summary>
        public enum Trigger
        {
            IndexExpired = 0, DISTANCE = IndexExpired,
            Repetition,
            Dio,
            Marker,
            Pilot,
        }

        public Trigger TriggerCondition { get; set; }

        /// <summary>
        /// Distance the part travels before the trigger, µm.
        /// </summary>
        public double Distance { get; set; }

        /// <summary>
        /// Axes whose position StopMotfPosition gives.
        /// </summary>
        public Axes StopMotfAxesTarget { get; set; }

        /// <summary>
        /// Field position at which the tracking stops; null until it is worked out.
        /// </summary>
        public dvec3? StopMotfPosition { get; set; }

        /// <summary>
        /// After the list the head resumes at the stopped position instead of restarting.
        /// </summary>
        public bool ShouldResumePostition { get; set; }

        public MarkOnTheFlyTriggerProfile CopyFrom(MarkOnTheFlyTriggerProfile source)
        {
            TriggerCondition = source.TriggerCondition;
            Distance = source.Distance;
            StopMotfAxesTarget = source.StopMotfAxesTarget;
            StopMotfPosition = source.StopMotfPosition;
            ShouldResumePostition = source.ShouldResumePostition;
            return this;
        }

        /// <summary>
        /// Sets the stop position where the part has left the field: from the field centre
        /// along the decoder's direction, half the field's extent in that direction plus the
        /// margin, and at least the trigger distance and the minimum segment width.
        /// </summary>
        public void UpdateStopMotfPosition(dvec3 fieldSize, double margin, double minSegmentWidth, double azimuth)
        {
            var halfExtent = Math.Abs(Math.Cos(azimuth)) * fieldSize.x / 2 + Math.Abs(Math.Sin(azimuth)) * fieldSize.y / 2;
            var stopDistance = Math.Max(Math.Max(halfExtent + margin, Distance), minSegmentWidth);
            StopMotfPosition = new dvec3(new dvec2(stopDistance, 0).Rotated(azimuth), 0);
            StopMotfAxesTarget = Axes.Xy;
        }
    }
}
