/*
 * Simulates how far a moving belt travels while scanner moves run, keeping a shared
 * BeltSimulationState that tracks the commanded position, the belt-shifted scanner position and
 * the belt position. Buffered wait-for-belt commands either add to a pending distance or resolve a
 * pending stop position into moves. Each move turns its travel time into belt distance through the
 * core AddLinearMove overload. The scanner position is then moved along the belt direction and the
 * padding is lowered.
 */
using System;
using System.Linq;
using GlmSharp;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.VectorGraphicElement;
using SPICE3 = OBNELIN.SPICE3;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using System.Threading;
using System.IO.Compression;
using OBNELIN.Marker.Assets;
using OBNELIN.SPICE3.ClientLib;
using Point3D = OBNELIN.SPICE3.Utils.Point3D;
using OBNELIN.Marker.Common;
using OBNELIN.SPICE3;
using OBNELIN.Marker.Profile.Model;
using SkiaSharp;
using Microsoft.Win32.SafeHandles;

using System.Collections.Concurrent;


namespace OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3
{
    internal partial class SPICE3Card : BaseSPICE3Device
    {
        /// <summary>
        /// Groups a ManualResetEvent with an executing flag and a list GUID and ID.
        /// </summary>
        private class ResetEventHolder
        {
            public ManualResetEvent ResetEvent { get; init; }

            public bool IsExecuting { get; set; }

            public Guid ListGuid { get; init; }

            public int ListID { get; init; }
        }

        /// <summary>
        /// With no stop position pending, the distance is only buffered. Otherwise it resolves the
        /// stop using everything buffered so far.
        /// </summary>
        private void ProcessBufferedWaitBeltCommand(double distance, ref BeltSimulationState context)
        {
            if (context.stopPosition != null)
            {
                context.waitDistance += distance + context.pendingWaitDistance;
                context.pendingWaitDistance = 0;

                var stopPosition = context.stopPosition.Value;
                context.stopPosition = null;

                var measuredFrom = context.lastCommandedPosition;
                // The seven-argument overload writes the target into lastCommandedPosition. That
                // field is restored next so that the direction computed below is not zero.
                double delay = AddLinearMove(stopPosition, context.jumpSpeed, 0, OBNELIN.SPICE3.Axes.All, false, out _, ref context);
                context.lastCommandedPosition = measuredFrom;

                // The stop is taken directly when the belt wait already covers the jump's belt
                // distance, or when the stop lies behind the scanner in x.
                if (context.waitDistance >= context.beltPosition + delay || stopPosition.x < context.scannerPosition.x)
                {
                    context.scannerPosition = context.lastCommandedPosition = stopPosition;
                    context.beltPosition = context.waitDistance;
                    UpdatePadding(ref context);
                }
                else
                {
                    var relDirection = stopPosition - context.lastCommandedPosition;

                    // When mostly x motion is needed, only the y travel is timed. A negative x
                    // keeps the old x, so the move does not shift backwards.
                    if (Math.Abs(relDirection.x) > Math.Abs(relDirection.y))
                    {
                        var overshootPosition = stopPosition;

                        if (relDirection.x < 0) overshootPosition = new dvec3(context.lastCommandedPosition.x, stopPosition.y, stopPosition.z);

                        AddLinearMove(overshootPosition, context.jumpSpeed, 0, OBNELIN.SPICE3.Axes.Y, ref context);
                        // The commanded position still ends at the true stop, even though the
                        // timed move used the overshoot point.
                        context.lastCommandedPosition = stopPosition;
                    }
                    else
                    {
                        AddLinearMove(stopPosition, context.jumpSpeed, 0, OBNELIN.SPICE3.Axes.Y, ref context);
                    }
                }
            }
            else
            {
                context.pendingWaitDistance += distance;
            }
        }

        private void AddLinearMove(dvec3 target, double speed, double delay, OBNELIN.SPICE3.Axes axes, ref BeltSimulationState context)
        {
            var scannerOffset = context.scannerPosition - context.lastCommandedPosition;
            // A pending controlDelay is added once, to the first move that actually travels.
            var end = AddLinearMove(target, speed, delay + context.controlDelay, axes, false, out var delayApplied, ref context);
            context.beltPosition += end;

            // The scanner keeps its existing offset from the commanded point and then shifts by
            // the belt distance covered during the move.
            context.scannerPosition = target + scannerOffset + end * context.beltDirection;

            UpdatePadding(ref context);

            if (delayApplied) context.controlDelay = 0;
        }

        /// <summary>
        /// Keeps padding as the smallest gap seen between the scanner's x and the field box's left
        /// edge.
        /// </summary>
        private void UpdatePadding(ref BeltSimulationState context)
        {
            var paddingCandidate = context.scannerPosition.x - context.fieldBox.X;

            if (paddingCandidate < context.padding) context.padding = paddingCandidate;
        }

        /// <summary>
        /// Returns the belt distance travelled during the move. For example, length 10 at speed 100
        /// with a 0.05 delay takes 0.15, and at belt speed 20 that gives 3. Axes values other than
        /// X, Y or All throw an error.
        /// </summary>
        private double AddLinearMove(dvec3 target, double speed, double combinedDelay, OBNELIN.SPICE3.Axes axes, bool compareToScanner, out bool delayApplied, ref BeltSimulationState context)
        {
            var relativeTarget = target - (compareToScanner ? context.scannerPosition : context.lastCommandedPosition);

            if (!compareToScanner) context.lastCommandedPosition = target;

            double length = axes switch
            {
                OBNELIN.SPICE3.Axes.X => Math.Abs(relativeTarget.x),
                OBNELIN.SPICE3.Axes.Y => Math.Abs(relativeTarget.y),
                OBNELIN.SPICE3.Axes.All => relativeTarget.Length,
                _ => throw new ArgumentException()
            };

            double time;

            // Moves shorter than 0.001 take no time and do not use up the delay.
            if (length < 0.001)
            {
                time = 0;
                delayApplied = false;
            }
            else
            {
                time = length / speed + combinedDelay;
                delayApplied = true;
            }

            return time * context.beltSpeed;
        }

        /// <summary>
        /// Move-to metafile command that carries a pen number, a target location and a flag for
        /// skipping transformation.
        /// </summary>
        private class LocalMoveToMetafileCommand : SetDataMetafileCommand
        {
            public int PenNumber { get; init; }

            public dvec3 Location { get; init; }

            public bool IgnoreTransformation { get; init; }
        }
    }
}
