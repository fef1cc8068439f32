/*
 * Switches the laser on for a number of pulses or a time, chosen by Mode, as a non-geometric
 * command. Setters raise change notifications. DoCompareWith and ShowUICallback use a shared
 * PropertyMask so that one view can edit several selected commands: differing values are flagged
 * Changed, and only fields flagged Modified are written back. SplitByTime divides the pulse count
 * at a given time into two new Pulse-mode commands.
 */
using System;

using Newtonsoft.Json;

using GlmSharp;

using OBNELIN.Marker.Assets;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.VectorGraphicElement.GUI;

namespace OBNELIN.Marker.VectorGraphicElement.MetafileCommand
{
    public class LaserOnMetafileCommand : BaseMetafileCommand
    {
        /// <summary>
        /// The defaults are 1 pulse, a time of 1 and Pulse mode.
        /// </summary>
        private int _pulses = 1;
        private double _time = 1;
        private LaserOnMode _mode = LaserOnMode.Pulse;

        public int Pulses 
        { 
            get => _pulses; 
            set
            {
                _pulses = value;
                InvokeCommandChanged();
            }
        }

        public double Time
        {
            get => _time;
            set
            {
                _time = value;
                InvokeCommandChanged();
            }
        }

        public LaserOnMode Mode
        {
            get => _mode;
            set
            {
                _mode = value;
                InvokeCommandChanged();
            }
        }
 
        public LaserOnMetafileCommand()
        { 
            IsGeometric = false;
        }

        public override dvec3 this[int index]
        {
            get
            {
                throw new IndexOutOfRangeException("LaserOn has no points to return.");
            }
            set => throw new IndexOutOfRangeException("LaserOn has no points to set.");
        }
        
        /// <summary>
        /// The fields are copied directly, so no change notifications fire; the cast throws for any
        /// other source type.
        /// </summary>
        protected override void DoCopyFrom(BaseMetafileCommand source)
        {
            var laserOnSource = (LaserOnMetafileCommand)source;
            _pulses = laserOnSource._pulses;
            _time = laserOnSource._time;
            _mode = laserOnSource._mode;
        }

        protected override void DoTransform(dmat4 transformation)
        {
        }

        protected override void DoInvert()
        {
        }

        protected override dvec3 DoUpdateEndPoint(
            dvec3 startingPoint)
        {
            return startingPoint;
        }

        /// <summary>
        /// Marks a property Changed in the shared mask when this command and other disagree, so the
        /// view can show mixed values. A property already flagged is not compared again. Time
        /// counts as different only when the gap reaches ScaleDelta.
        /// </summary>
        protected override void DoCompareWith(BaseMetafileCommand other, PropertyMask dirtyStatusMask)
        {
            if (!(other is LaserOnMetafileCommand laserOnCommand)) return;

            var componentType = typeof(LaserOnView);

            var propertyName = dirtyStatusMask.GetPropertyFullName(componentType, nameof(LaserOnView.Mode));
            var changedInProperties = dirtyStatusMask.PropertyMap[propertyName];
            if (!changedInProperties.HasFlag(MultipleValuesFlag.Changed) && Mode != laserOnCommand.Mode)
            {
                dirtyStatusMask.AddFlag(propertyName, MultipleValuesFlag.Changed);
            }

            propertyName = dirtyStatusMask.GetPropertyFullName(componentType, nameof(LaserOnView.Pulses));
            changedInProperties = dirtyStatusMask.PropertyMap[propertyName];
            if (!changedInProperties.HasFlag(MultipleValuesFlag.Changed) && Pulses != laserOnCommand.Pulses)
            {
                dirtyStatusMask.AddFlag(propertyName, MultipleValuesFlag.Changed);
            }

            propertyName = dirtyStatusMask.GetPropertyFullName(componentType, nameof(LaserOnView.Time));
            changedInProperties = dirtyStatusMask.PropertyMap[propertyName];
            if (!changedInProperties.HasFlag(MultipleValuesFlag.Changed) && Math.Abs(Time - laserOnCommand.Time) >= ScaleDelta)
            {
                dirtyStatusMask.AddFlag(propertyName, MultipleValuesFlag.Changed);
            }
        }

        public override BaseMetafileCommandView ShowUI(string id, PropertyMask dirtyStatusMask)
        {
            // The mask travels with the view so the callback knows which fields the user actually
            // edited.
            var view = new LaserOnView
            {
                Mask = dirtyStatusMask,
                Pulses = Pulses,
                Time = Time,
                Mode = Mode
            };
            return view;
        }

        public override void ShowUICallback(BaseMetafileCommandView settingsView)
        {
            if (!(settingsView is LaserOnView laserOnView)) return;

            var mask = laserOnView.Mask;

            // Without a mask, every field counts as edited.
            var modeFlags = MultipleValuesFlag.Unchanged;
            var pulsesFlags = MultipleValuesFlag.Unchanged;
            var timeFlags = MultipleValuesFlag.Unchanged;
            if (mask != null)
            {
                var componentType = typeof(LaserOnView);

                var propertyName = mask.GetPropertyFullName(componentType, nameof(laserOnView.Mode));
                modeFlags = mask.PropertyMap[propertyName];

                propertyName = mask.GetPropertyFullName(componentType, nameof(laserOnView.Pulses));
                pulsesFlags = mask.PropertyMap[propertyName];

                propertyName = mask.GetPropertyFullName(componentType, nameof(laserOnView.Time));
                timeFlags = mask.PropertyMap[propertyName];
            }

            // The view's values are nullable, and null keeps the current value. For example, if
            // Pulses is flagged Modified but the view's Pulses is null, Pulses stays as it was.
            if (mask is null || modeFlags.HasFlag(MultipleValuesFlag.Modified))
                Mode = laserOnView.Mode ?? Mode;

            if (mask is null || pulsesFlags.HasFlag(MultipleValuesFlag.Modified))
                Pulses = laserOnView.Pulses ?? Pulses;

            if (mask is null || timeFlags.HasFlag(MultipleValuesFlag.Modified))
                Time = laserOnView.Time ?? Time;
        }

        /// <summary>
        /// Splits the command into a laser on command with the pulses of the 
        /// given duration and a laser on command with the remaining pulses.
        /// </summary>
        /// <param name="time">The duration in [s].</param>
        /// <param name="laserFrequency">The laser frequency in [Hz].</param>
        public (BaseMetafileCommand, BaseMetafileCommand) SplitByTime(
            double time, 
            double laserFrequency)
        {
            var pulses = Pulses;

            // Outside Pulse mode the count is derived from Time: a Time of 0.5 at 1000 Hz gives
            // 500 pulses.
            if (Mode != LaserOnMode.Pulse)
            {
                pulses = (int)Math.Round(Time * laserFrequency);
            }

            // Continuing the example, time 0.2 gives 200 pulses in the first command and 300 in
            // the second. Math.Round uses banker's rounding, so 2.5 rounds to 2. If time covers
            // more than the total, the second count becomes negative.
            var remainingPulses = (int)Math.Round(time * laserFrequency);
            var remainingPulses2 = pulses - remainingPulses;

            // Both results are new Pulse-mode commands that share this command's end points; this
            // command is not modified.
            var remainingLaserOn = (LaserOnMetafileCommand)MetafileCommandFactory
                .Invoke(typeof(LaserOnMetafileCommand));
            remainingLaserOn.Mode = LaserOnMode.Pulse;
            remainingLaserOn.SegmentEndPointPair = this.SegmentEndPointPair;
            remainingLaserOn.Pulses = remainingPulses;

            var otherLaserOn = (LaserOnMetafileCommand)MetafileCommandFactory
                .Invoke(typeof(LaserOnMetafileCommand));
            otherLaserOn.Mode = LaserOnMode.Pulse;
            otherLaserOn.SegmentEndPointPair = this.SegmentEndPointPair;
            otherLaserOn.Pulses = remainingPulses2;
            
            return (remainingLaserOn, otherLaserOn);
        }

        public override string Label => GUIResources.LaserOn;

        /// <summary>
        /// Shows the pulse count in Pulse mode and the time in any other mode.
        /// </summary>
        public override string ToString() => $"LaserOn[ {(Mode == LaserOnMode.Pulse ? Pulses : Time)} ]";

        public override bool IsEqual(object obj, double d = 500)
        {
            var other = obj as LaserOnMetafileCommand;

            // The comparisons run only when other is non-null, because && short-circuits. The same
            // tolerance d bounds both the start-point distance and the time difference.
            bool res = other != null;

            res = res && AreVecsEqual(this.SegmentEndPointPair.Item1, other.SegmentEndPointPair.Item1, d);
            res = res && this._pulses == other._pulses;
            res = res && Math.Abs(this._time - other._time) < d;
            res = res && this._mode == other._mode;

            return res;
        }
    }
}
