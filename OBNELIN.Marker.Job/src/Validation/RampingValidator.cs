/*
 * Checks whether a pen's start and end ramps fit into the stretch of marking they apply to, adding
 * messages to the shared ValidationErrors under the Ramping category. ValidateJobElement sends
 * bitmap elements to a fixed message and vector graphics to a walk over layers, paths and metafile
 * commands. That walk tracks the pen in effect and the summed marking length. Depending on the
 * level of the last pen change, ValidateRamps is called per path, per layer or once for the whole
 * graphic. GetRampingsDistanceAndTime turns the pen's ramp segment lists into distances and times
 * on the same scale as the length.
 */
using System.Collections.Generic;
using GlmSharp;
using OBNELIN.Marker.Assets;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Device.ScanHead;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;

namespace OBNELIN.Marker.Job.Validation
{
    internal class RampingValidator:BaseValidator
    {
        public RampingValidator (ValidationErrors errors)
            : base (errors) {}

        public override void ValidateJob(JobDefinition jobDefinition, WorkspaceConfiguration workspaceConfiguration,
            IReadOnlyCollection<JobElementHolderAndProcessData> jehpds)
        {

        }

        public override void ValidateJobElement (JobElementHolderAndProcessData jehpd, JobDefinition jobDefinition,
            WorkspaceConfiguration workspaceConfiguration, List<ScanControllerAndProperties> usedScanControllers)
        {
            // Elements without a markable job element get no ramping check.
            if (jehpd.MarkableJobElement != null)
            {
                if (jehpd.MarkableJobElement is BaseMarkableBitmapGraphic)
                {
                    ValidateBitmapRampingSettings(jehpd, usedScanControllers);
                    return;
                }
                ValidateVectorGraphicRampingPenSettings(jehpd);
            }
        }

        /// <summary>
        /// Records the deepest level at which the current pen was set, which decides how long a
        /// stretch each ramp check covers.
        /// </summary>
        private enum PenRange
        {
            Job,
            JobElement,
            VectorGraphic,
            Layer,
            Path,
            Commands
        }

        public override void ValidateControllerPenSettings(ScanControllerAndProperties scp, int penNumber, MarkerPen pen)
        {
        }


        /// <summary>
        /// Every bitmap element gets the same message; ValidationErrors stores identical text only
        /// once.
        /// </summary>
        private void ValidateBitmapRampingSettings (JobElementHolderAndProcessData jehpd,
            List<ScanControllerAndProperties> usedScanControllers)
        {
            string txt = "- " + GUIResources.ValidationRampingBitmap;
            ErrTxt.AddError(txt, JobValidatorCategory.Ramping);
        }

        private void ValidateVectorGraphicRampingPenSettings(JobElementHolderAndProcessData jehpd)
        {
            // Both casts throw InvalidCastException if the element is not a markable vector
            // graphic.
            BaseMarkableJobElement je = (BaseMarkableJobElement)jehpd.Jeh.JobElement;
            BaseMarkableVectorGraphic baseMarkableVectorGraphic = (BaseMarkableVectorGraphic)je;
            VectorGraphicEngine e = baseMarkableVectorGraphic.VectorGraphicEngine;


            // Die erste Abfrage ist, ob der Pen-Wechsel am Anfang des Jobs zu RAmping-Pens führt.
            PenSet penSet = jehpd.Mc.MarkerProfile.PenSet;
            // The starting pen is the job element's own, and penRange stays JobElement unless a
            // lower level changes the pen.
            int pen = je.PenNumber;
            MarkerPen markerPen = penSet[je.PenNumber];
            PenRange penRange = PenRange.JobElement;
            double marklength = 0, grouplength = 0, pathlength = 0;


            // Die zweite Abfrage ist, ob die Vektorgrafik einen Pen-Wechsel bekommt.
            int vectorgraphicPen = baseMarkableVectorGraphic.PenNumber;
            MarkerPen vectorgraphicMarkerPen = penSet[vectorgraphicPen];
            bool hasDrill = false;

            // The graphic's pen takes over only when the looked-up pens differ by !=; equal pens
            // leave penRange unchanged.
            if (vectorgraphicMarkerPen != markerPen)
            {
                pen = vectorgraphicPen;
                markerPen = vectorgraphicMarkerPen;
                penRange = PenRange.VectorGraphic;

            }
            
            foreach (VectorGraphicLayer l in e.Layers)
            {
                // Remembers the running total at the layer's start, so the layer's own length is
                // grouplength minus this value once its paths are summed.
                double layerStart = grouplength;
                bool layerHasDrill = false;

                // Die dritte Abfrage ist, ob im Layer einen Pen-Wechsel ist.
                int layerPen = l.PenNumber ?? int.MinValue;
                // A null layer pen is mapped to int.MinValue and means no change.
                if (layerPen != int.MinValue)
                {
                    MarkerPen layerMarkerPen = penSet[layerPen];
                    if (layerMarkerPen != markerPen)
                    {
                        pen = layerPen;
                        markerPen = layerMarkerPen;
                        penRange = PenRange.Layer;
                    }
                }


                // pen, markerPen and penRange carry over between layers and paths and are never
                // reset. Once a path or command has set the pen, every later path is checked on
                // its own until a later layer pen change sets Layer.
                foreach (VectorGraphicPath p in l.Paths)
                {
                    // Die vierte Abfrage ist, ob im Path einen Pen-Wechsel ist.
                    int pathPen = p.PenNumber ?? int.MinValue;
                    if (pathPen != int.MinValue)
                    {
                        MarkerPen pathMarkerPen = penSet[pathPen];
                        if (pathMarkerPen != markerPen)
                        {
                            pen = pathPen;
                            markerPen = pathMarkerPen;
                            penRange = PenRange.Path;
                        }
                    }

                    // pathlength restarts for each path, while grouplength keeps summing across
                    // all layers.
                    pathlength = 0;
                    bool pathHasDrill = false;

                    foreach (BaseMetafileCommand metafileCommand in p.Commands)
                    {
                        // Alle MetafileCommands werden nach Laenge bzw. Dauer des LaserOn-Kommandos
                        // und nach SetPen-Kommandos untersucht 

                        double? metafileCommandLength = metafileCommand.GetTransformedLength(jehpd.Mc.ModelMatrix);
                        
                        // For a laser-on command, the geometric length is replaced by the distance
                        // the current pen's mark speed covers during the firing time. For example,
                        // in pulse mode 100 pulses at LaserFrequency 1000 give a time of 0.1, and
                        // MarkSpeed 2 turns that into 0.2.
                        if (metafileCommand is LaserOnMetafileCommand LaserOn)
                        {
                            double time = LaserOn.Mode == LaserOnMode.Standard ? LaserOn.Time :
                                LaserOn.Pulses / markerPen.LaserFrequency.Value;

                            metafileCommandLength = markerPen.MarkSpeed.Value * time;
                            
                            // hasDrill covers the whole graphic; the layer and path flags restart
                            // for each layer and path.
                            hasDrill = true;
                            layerHasDrill = true;
                            pathHasDrill = true;

                        }
                        // Commands without a length count as zero.
                        pathlength += metafileCommandLength ?? 0;

                        // die fünfte Abfrage ist, ob im Path Command ein Pen-Wechsel ist.
                        if (metafileCommand is SetPenMetafileCommand curCmdPen)
                        {
                            // A SetPen command switches the pen for the following commands in this
                            // path, including their laser-on time calculation, and for later
                            // paths.
                            pen = curCmdPen.PenNumber;
                            markerPen = penSet[pen];
                            penRange = PenRange.Commands;

                        }
                    }

                    // The check uses the pen in effect at the end of the path, together with the
                    // whole path length.
                    if (penRange == PenRange.Commands || penRange == PenRange.Path)
                    {
                        // Ramp Prüfung im Bereich der Commands 
                        ValidateRamps(markerPen, pen, pathlength, pathHasDrill);
                    }

                    // Each path's length is added to the running total; the layer's share
                    // starts at layerStart.
                    grouplength += pathlength;
                }

                // Reached when the last pen change came from a layer, either this one or an
                // earlier one; the check covers only this layer's share of grouplength.
                if (penRange == PenRange.Layer)
                {
                    // Ramp Prüfung im Bereich der Commands vom Layer
                    ValidateRamps(markerPen, pen, grouplength - layerStart, layerHasDrill);
                }
            }

            // marklength starts at 0, so it equals the total length of all paths.
            marklength += grouplength;

            // The whole graphic is checked at once only when no layer, path or command changed the
            // pen; here hasDrill covers every path.
            if (penRange == PenRange.VectorGraphic || penRange == PenRange.JobElement)
            {
                // Ramp Prüfung im Bereich der Commands und des JobElements
                ValidateRamps(markerPen, pen, marklength, hasDrill);
            }
        }

        private void ValidateRamps(MarkerPen pen, int penNumber, double length, bool hasDrill)
        {
            // The label shows the pen's name in quotes, or its number when the name is empty.
            string penLabel =
                $"{GUIResources.Pen} {(string.IsNullOrEmpty(pen.Name) ? $"{penNumber}" : $"'{pen.Name}'")}";
            string label = CreateLabels("", "", "", penLabel, ": ");

            // Distance ramps over a stretch containing any laser-on command give a single drill
            // message and skip the remaining checks.
            if ((pen.RampingMode == RampingMode.Distance) && hasDrill)
            {
                ErrTxt.AddError($"{label}{GUIResources.ValidationRampingDrills}", JobValidatorCategory.Ramping);
                return;
            }
            
            (double startRampDist, double startRampTime, double endRampDist, double endRampTime) = GetRampingsDistanceAndTime(pen);

            // The length and the ramp values from GetRampingsDistanceAndTime are both divided by
            // 1000, so they compare on the same scale, and a null MarkSpeed counts as 1. For
            // example, length 5000 at MarkSpeed 2 gives lengthMetre 5 and markDuration 2.5.
            double lengthMetre = length / 1000.0;
            double markDuration = lengthMetre / (pen.MarkSpeed ?? 1);

            // Each single-ramp check applies only in its own mode, so with RampingMode.Off none of
            // these checks fire.
            if (pen.RampingMode == RampingMode.Distance && startRampDist > lengthMetre)
                ErrTxt.AddError($"{label}{string.Format(GUIResources.ValidationStartRampingDistanceExceedsContourLength, startRampDist, lengthMetre)}", JobValidatorCategory.Ramping);

            if (pen.RampingMode == RampingMode.Time && startRampTime > markDuration)
                ErrTxt.AddError($"{label}{string.Format(GUIResources.ValidationStartRampingTimeExceedsContourExecTime, startRampTime, markDuration)}", JobValidatorCategory.Ramping);

            if (pen.RampingMode == RampingMode.Distance && endRampDist > lengthMetre)
                ErrTxt.AddError($"{label}{string.Format(GUIResources.ValidationEndRampingDistanceExceedsContourLength, endRampDist, lengthMetre)}", JobValidatorCategory.Ramping);

            if (pen.RampingMode == RampingMode.Time && endRampTime > markDuration)
                ErrTxt.AddError($"{label}{string.Format(GUIResources.ValidationEndRampingTimeExceedsContourExecTime, endRampTime, markDuration)}", JobValidatorCategory.Ramping);

            // For the sum check, time ramps are turned into distances with the mark speed, so both
            // modes compare start plus end against the length. For example, times 1 and 2 at
            // MarkSpeed 2 give 6, which exceeds a lengthMetre of 5.
            if (pen.RampingMode != RampingMode.Off)
            {
                startRampDist = pen.RampingMode == RampingMode.Time ? (pen.MarkSpeed ?? 1) * startRampTime : startRampDist;
                endRampDist = pen.RampingMode == RampingMode.Time ? (pen.MarkSpeed ?? 1) * endRampTime : endRampDist;

                if (startRampDist + endRampDist > lengthMetre)
                    ErrTxt.AddError($"{label}{string.Format(GUIResources.ValidationSumOfRampsExceedsContourLength, startRampDist + endRampDist, (startRampDist + endRampDist) / (pen.MarkSpeed ?? 1), lengthMetre, markDuration)}", JobValidatorCategory.Ramping);
            }
        }

        private (double startRampingDistanceMetre, double startRampingTimeSeconds, double endRampingDistanceMetre, double endRampingTimeSeconds) GetRampingsDistanceAndTime(MarkerPen pen)
        {
            double markspeedMetrePerSecond = pen.MarkSpeed ?? 1;
            double startRampingDistanceInUm, startRampingTimeInSeconds;
            double endRampingDistanceInUm, endRampingTimeInSeconds;
            int startSegments = pen.RampingStartSegments.Count;
            int endSegments = pen.RampingEndSegments.Count;
            // Item1 of the last segment in each ramp list is taken as the whole ramp's distance or
            // time; an empty list gives 0.
            double startRampingDistanceOrTime = startSegments > 0 ? pen.RampingStartSegments[startSegments - 1].Item1 : 0;
            double endRampingDistanceOrTime = endSegments > 0 ? pen.RampingEndSegments[endSegments - 1].Item1 : 0;

            // Any mode other than Distance, including Off, treats the value as a time and derives
            // the distance from the mark speed; Distance mode derives the time instead.
            if (pen.RampingMode != RampingMode.Distance)
            {
                startRampingTimeInSeconds = startRampingDistanceOrTime;
                startRampingDistanceInUm = startRampingTimeInSeconds * markspeedMetrePerSecond;
                endRampingTimeInSeconds = endRampingDistanceOrTime;
                endRampingDistanceInUm = endRampingTimeInSeconds * markspeedMetrePerSecond;
            }
            else
            {
                startRampingDistanceInUm = startRampingDistanceOrTime;
                startRampingTimeInSeconds = startRampingDistanceInUm / markspeedMetrePerSecond;
                endRampingDistanceInUm = endRampingDistanceOrTime;
                endRampingTimeInSeconds = endRampingDistanceInUm / markspeedMetrePerSecond;
            }

            // All four values are divided by 1000 before returning. For example, a last start
            // segment of 500 in Distance mode at MarkSpeed 2 returns a distance of 0.5 and a time
            // of 0.25.
            return (startRampingDistanceInUm / 1000, startRampingTimeInSeconds / 1000, endRampingDistanceInUm / 1000, endRampingTimeInSeconds / 1000);
        }



    }
}
