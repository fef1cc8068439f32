/*
 * Builds the vector jobs the laser marks for camera calibration and runs the automatic camera
 * calibration. The job builders create MarkableVectorGraphic elements. Their layers get paths
 * either drawn directly or copied from other markable graphics, after every metafile command has
 * been shifted by an offset. Each finished element is placed with the transform from
 * GetSelectionTransformForJob. StartAutoCalibration either fills in emulator values or runs
 * clickAndTeachAlgorithm, which chains the tile-size search, tiling calibration and focus search.
 * The outcome goes into _autoCalibrationFailed and _autoCalibrationSucceeded, which the fallback
 * or saving step reads afterwards.
 */
using Emgu.CV;
using GlmSharp;
using Prism.Events;
using Prism.Mvvm;
using OBNELIN.Marker.ClickAndTeachPlugin.JobElements;
using OBNELIN.Marker.CamerasPlugin;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device.LaserController;
using static OBNELIN.Marker.GUI.Common.StatusBarNotification;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.Filling;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using OBNELIN.MarkerPlugin.JobElements;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Input;

namespace OBNELIN.Marker.ClickAndTeachPlugin
{
    public partial class ClickAndTeachViewModel : BindableBase, IClickAndTeachSelectionModeChanged
    {
        #region Private Methods

        /// <summary>
        /// Derives the tile sizes and the two opposite corners of the scan head field scaled by
        /// heightMM. For example, mmX = 30 gives xTile = 2 and yTile = 6. p0 is the upper-left
        /// corner (negative x, positive y) and p1 the lower-right one, both centred on the origin.
        /// </summary>
        private void TilingMark(double mmX, double heightMM, out double xTile, out double yTile, out dvec2 p0, out dvec2 p1)
        {
            xTile = mmX / 15;
            yTile = xTile * 3;
            p0 = new dvec2(-Camera.ScanHead.FieldSize.x * heightMM / 2, Camera.ScanHead.FieldSize.y * heightMM / 2);
            p1 = new dvec2(Camera.ScanHead.FieldSize.x * heightMM / 2, -Camera.ScanHead.FieldSize.y * heightMM / 2);
        }
        /// <summary>
        /// Adds two hatch-filled squares of side bSizeCross whose centres sit half a side away from
        /// (locX, locY) on both axes, so they touch only at that point and form a checkerboard
        /// cross. With isFirstDB0 the squares fill the upper-right and lower-left quadrants,
        /// otherwise the upper-left and lower-right ones.
        /// </summary>
        private void AddCross(JobDefinition jobDefinition, double bSizeCross, double locX, double locY, bool isFirstDB0)
        {
            MarkableRectangle markRec1 = new MarkableRectangle { Size = new dvec2(bSizeCross, bSizeCross), PenNumber = Camera.PenNumber };
            MarkableRectangle markRec0 = new MarkableRectangle { Size = new dvec2(bSizeCross, bSizeCross), PenNumber = Camera.PenNumber };

            HatchFillingProfile markHatch = new HatchFillingProfile() { Angle = 0.0, Bidirectional = true, Pitch = 100.0, Padding = 0.0 };
            JobElementHolder jeh0 = jobDefinition.AddJobElement(markRec1);
            JobElementHolder jeh1 = jobDefinition.AddJobElement(markRec0);

            // Both squares receive the same HatchFillingProfile instance, so a change to markHatch
            // applies to both.
            markRec1.AddFilling(markHatch);
            markRec0.AddFilling(markHatch);

            if (isFirstDB0)
            {
                jeh0.MoveTo(new dvec3(locX + bSizeCross / 2, locY + bSizeCross / 2, 0.0));
                jeh1.MoveTo(new dvec3(locX - bSizeCross / 2, locY - bSizeCross / 2, 0.0));
            }

            else
            {
                jeh0.MoveTo(new dvec3(locX - bSizeCross / 2, locY + bSizeCross / 2, 0.0));
                jeh1.MoveTo(new dvec3(locX + bSizeCross / 2, locY - bSizeCross / 2, 0.0));
            }
        }
        /// <summary>
        /// Merges every element of the job into one layer of a single new MarkableVectorGraphic,
        /// hatches it and makes it the job's only element. Each element must be a
        /// BaseMarkableVectorGraphic, or the cast throws. Its offset is taken from the translation
        /// column of its resulting model matrix.
        /// </summary>
        private void AccumulateTilingMetafilesInJob(JobDefinition jobDefinition)
        {
            MarkableVectorGraphic markableVectorGraphic = new MarkableVectorGraphic();
            VectorGraphicLayer accumulatorLayer = markableVectorGraphic.VectorGraphicEngine.AddLayer();
            GetWorkspaceOffsets(out _, out _);
            foreach (JobElementHolder jobElementHolder in jobDefinition.JobElements)
            {
                BaseMarkableVectorGraphic bmvg = (BaseMarkableVectorGraphic)jobElementHolder.JobElement;
                dvec3 loc = jobElementHolder.CalculateResultingModelMatrix().Column3.xyz;
                AppendMarkableVectorGraphic(accumulatorLayer, bmvg, loc);
            }
            HatchFillingProfile markHatch = new HatchFillingProfile() { Angle = 0.0, Bidirectional = true, Pitch = 100.0, Padding = 0.0 };
            markableVectorGraphic.AddFilling(markHatch);
            markableVectorGraphic.PenNumber = Camera.PenNumber;
            dmat4 m = GetSelectionTransformForJob();
            // The job is cleared only after the loop has read every element, because clearing
            // earlier would empty the collection being enumerated.
            jobDefinition.ClearAllJobElements();
            jobDefinition.AddJobElement(markableVectorGraphic).Transform(m);
        }

        /// <summary>
        /// Adds one limits graphic to the job and places it with the selection transform. With
        /// filled set it adds the rectification cross pattern. Otherwise it adds the workspace
        /// ruler pattern and returns false, adding nothing, when markWorkspaceLimits rejects the
        /// workspace.
        /// </summary>
        private bool AddForeignWorkspaceLimits(bool filled, JobDefinition jobDefinition)
        {
            WorkspaceConfiguration workspaceConfiguration = GetCurrentWorkspaceConfiguration();
            GetWorkspaceOffsets(out _, out var workspaceOrigin);
            Cuboid fov, wsc, marginWsc, foreignWsc;
            dmat4 mtx, mty, mrot;
            MeasureAndSetMargins(workspaceConfiguration, out fov, out wsc, out marginWsc, out foreignWsc);
            SetUpMatrices(out mtx, out mty, out mrot);
            mtx.m32 = 0;

            MarkableVectorGraphic blackoutMVG;
            JobElementHolder jeh;
            if (filled)
            {
                blackoutMVG = CreateMarkableVectorGraphicForRectification();
                blackoutMVG.PenNumber = Camera.PenNumber;
                jeh = jobDefinition.AddJobElement(blackoutMVG);
            }
            else
            {
                blackoutMVG = markWorkspaceLimits(workspaceOrigin, foreignWsc);
                if (blackoutMVG == null)
                {
                    return false;
                }
                blackoutMVG.PenNumber = Camera.PenNumber;
                jeh = jobDefinition.AddJobElement(blackoutMVG);
            }
            dmat4 m = GetSelectionTransformForJob();
            jeh.Transform(m);
            return true;
        }

        /// <summary>
        /// Builds the placement matrix for the generated graphics. It keeps only the Z rotation
        /// angle extracted from mpos, so any scale in mpos is dropped. Clearing m32 zeroes the z
        /// entry of the translation column before that angle is extracted. The workspace origin is
        /// applied without its z part, and the z offset comes from _hatchZoffset alone.
        /// </summary>
        private dmat4 GetSelectionTransformForJob()
        {
            dvec3 vec3;
            GetWorkspaceOffsets(out _, out vec3);
            vec3.z = 0.0;
            SetUpMatrices(out var mpos, out var mneg, out _);
            mpos.m32 = 0;
            dmat4 m_node = dmat4.Translate(new dvec3(0.0, 0.0, _hatchZoffset));
            OBNELIN.Marker.VectorGraphicElement.Utils.GetScaleAbsRotation(mpos, out _, out var rot);
            mpos = dmat4.RotateZ(rot);
            dmat4 dmat5 = mpos * mneg;
            dmat4 mtrans = dmat4.Translate(vec3);
            // The matrices are applied right to left: first the inverse of the rotation times
            // mneg, then the workspace translation, then the z offset _hatchZoffset.
            return m_node * mtrans * dmat5.Inverse;
        }

        /// <summary>
        /// Draws the workspace test pattern: a ruler along the x axis, blocks of horizontal lines
        /// above and below it, two text labels, and a cross with a circle at each camera reference
        /// corner. Coordinates are relative to the workspace origin. It returns null when
        /// AreWSCSufficient rejects the workspace, and that call has already shown a warning.
        /// </summary>
        private MarkableVectorGraphic markWorkspaceLimits(dvec3 workspaceOrigin, Cuboid wsc)
        {
            {
                _logger?.Debug(Resources.Code_Testing__markWorkspaceLimits_is_No_15238);
            }
            MarkableVectorGraphic mvg = new MarkableVectorGraphic();
            var ve = mvg.VectorGraphicEngine;
            mvg.PluginMetadata.ShortLabel = Resources.Logs__Limits_326;
            var p0 = new dvec3(20000, 20000, 0);
            if (!AreWSCSufficient(p0, workspaceOrigin, wsc))
            {
                return null;
            }
            int wsDrawLength = 60000;
            // shadeLength is twice the smallest distance from the origin to any of the four
            // workspace edges, capped at wsDrawLength. For example, distances 35000, 42000, 50000
            // and 38000 give min(70000, 60000) = 60000.
            int shadeLength = (int)Math.Min(new List<double>(4)
                {
                    workspaceOrigin.x - wsc.MinMinMin.x,
                    wsc.MinMaxMin.y - workspaceOrigin.y,
                    wsc.MaxMinMin.x - workspaceOrigin.x,
                    workspaceOrigin.y - wsc.MinMinMin.y
                }.Min() * 2.0, wsDrawLength);

            // Rounds down to a multiple of 10000, for example 34000 to 30000. gridLength is
            // therefore a multiple of 5000, so the tick loop lands exactly on both ends.
            shadeLength = (int)(shadeLength / 10000) * 10000;

            var blackoutLayer = ve.AddLayer();
            blackoutLayer.Label = Resources.Code_Testing__fov_lines_328;
            var gridLength = shadeLength / 2;
            var xStart = new dvec3(-gridLength, 0, 0);
            var xStop = new dvec3(gridLength, 0, 0);
            var xLine = new PolyLineMetafileCommand();
            xLine.AddPoint(xStop);
            blackoutLayer.AddPath(xStart).AddMetafileCommand(xLine);

            // Ticks every 1000 along the ruler are centred on the axis. The check order matters:
            // zero is also a multiple of 10000, and multiples of 10000 are also multiples of 5000.
            // So the centre gets 6000, every 10000 gets 4000, every 5000 gets 2000, and the rest
            // get 1000.
            for (var xpos = -gridLength; xpos <= gridLength; xpos += 1000)
            {
                int length;
                if (xpos == 0)
                {
                    length = 6000;
                }
                else if (xpos % 10000 == 0)
                {
                    length = 4000;
                }
                else if (xpos % 5000 == 0)
                {
                    length = 2000;
                }
                else
                {
                    length = 1000;
                }
                var ystart = new dvec3(xpos, -length / 2, 0);
                var ystop = new dvec3(xpos, length / 2, 0);
                var yLine = new PolyLineMetafileCommand();
                yLine.AddPoint(ystop);
                blackoutLayer.AddPath(ystart).AddMetafileCommand(yLine);
            }

            var blockLayer = ve.AddLayer();
            blockLayer.Label = Resources.Code_Testing__references_330;
            {
                _logger?.Debug(Resources.Code_Testing__AddVectorGraphicForCalibration__16142);
            }
            // The horizontal block lines stop at y = -3000 and restart at 3000. This leaves a band
            // around the ruler at least as wide as its longest tick, whose half-length is 3000.
            for (var ypos = -gridLength; ypos <= -3000; ypos += 1000)
            {
                int height = (int)shadeLength;
                var xstart = new dvec3(-height / 2, ypos, 0);
                var xstop = new dvec3(height / 2, ypos, 0);
                var rowLine = new PolyLineMetafileCommand();
                rowLine.AddPoint(xstop);
                blockLayer.AddPath(xstart).AddMetafileCommand(rowLine);
            }
            for (var ypos = 3000; ypos <= gridLength; ypos += 1000)
            {
                int height = shadeLength;
                var xstart = new dvec3(-height / 2, ypos, 0);
                var xstop = new dvec3(height / 2, ypos, 0);
                var rowLine = new PolyLineMetafileCommand();
                rowLine.AddPoint(xstop);
                blockLayer.AddPath(xstart).AddMetafileCommand(rowLine);
            }


            var fovLayer = ve.AddLayer();
            fovLayer.Label = Resources.Code_Testing__fov_pos_332;
            {
                _logger?.Debug(Resources.Codes_Testing__340_17483);
            }
            // The two labels have a fixed size of 20000 by 2500 and are shifted into the pattern
            // above and below the ruler band.
            MarkableText markableText6 = new MarkableText { Text = Resources.Code_Testing_pos_y_361 };
            ((BaseMarkableJobElement)markableText6).PenNumber = Camera.PenNumber;
            markableText6.IsSizeFixed = true;
            markableText6.FixedSize = new dvec2(20000.0, 2500.0);
            MarkableText markableText = markableText6;
            AppendMarkableVectorGraphic(fovLayer, markableText, new dvec3(0, 3250, 0));


            MarkableText markableText7 = new MarkableText { Text = Resources.Codes_Testing_neg_y_358 };
            ((BaseMarkableJobElement)markableText7).PenNumber = Camera.PenNumber;
            markableText7.IsSizeFixed = true;
            markableText7.FixedSize = new dvec2(20000.0, 2500.0);
            MarkableText markableText2 = markableText7;
            AppendMarkableVectorGraphic(fovLayer, markableText2, new dvec3(0, -5650, 0));


            var dotsLayer = ve.AddLayer();
            dotsLayer.Label = Resources.Code_Testing_dots_333;
            {
                _logger?.Debug(Resources.Code_Testing__AddVectorGraphicForCalibration__16243);
            }
            // A camera corner that falls outside the workspace scaled by 0.95 is replaced. The
            // replacement is the matching corner of a rectangle centred on the workspace, covering
            // _testPatternFieldPortion of its width and height, and stored relative to the
            // workspace origin.
            var paddedWsc = new Cuboid(wsc);
            paddedWsc.Scale(new dvec3(0.95, 0.95, 0.95));
            if (!paddedWsc.Contains(new dvec3(Camera.UpperLeftCornerWorld, 0) + workspaceOrigin))
            {
                var xloc = wsc.CenterX - wsc.SizeX * _testPatternFieldPortion / 2;
                var yloc = wsc.CenterY + wsc.SizeY * _testPatternFieldPortion / 2;
                Camera.UpperLeftCornerWorld = new dvec2(xloc, yloc) - workspaceOrigin.xy;
            }
            if (!paddedWsc.Contains(new dvec3(Camera.LowerRightCornerWorld, 0) + workspaceOrigin))
            {
                var xloc = wsc.CenterX + wsc.SizeX * _testPatternFieldPortion / 2;
                var yloc = wsc.CenterY - wsc.SizeY * _testPatternFieldPortion / 2;
                Camera.LowerRightCornerWorld = new dvec2(xloc, yloc) - workspaceOrigin.xy;
            }
            // Each corner gets a 4000-wide cross plus a circle of diameter 4000 around the same
            // point.
            int crossWidth = 4000;
            AppendMarkableCrossToLayer(dotsLayer, Camera.UpperLeftCornerWorld, crossWidth);
            AppendMarkableCrossToLayer(dotsLayer, Camera.LowerRightCornerWorld, crossWidth);
            AppendMarkableCirclesToLayer(dotsLayer, Camera.UpperLeftCornerWorld, crossWidth);
            AppendMarkableCirclesToLayer(dotsLayer, Camera.LowerRightCornerWorld, crossWidth);
            return mvg;
        }
        /// <summary>
        /// Returns true when wsc contains the cuboid spanned by workspaceOrigin and p0. Otherwise
        /// it shows a warning message and returns false.
        /// </summary>
        private bool AreWSCSufficient(dvec3 p0, dvec3 workspaceOrigin, Cuboid wsc)
        {
            // is the required workspace contianed in the workpsace?
            var lcb = new Cuboid(workspaceOrigin, p0);
            if (wsc.Contains(lcb))
            {
                return true;
            }
            var warningStr = Resources.Code_Testing_Foreign_workspace_Required_lower_403;
            ShowMessage(warningStr, Resources.Code_Testing__AreWSCSufficient_);

            return false;
        }

        /// <summary>
        /// Shifts bmvg's own paths by loc, so the passed graphic is changed in place. It then
        /// appends each path of every layer to accumulatorLayer in layer order.
        /// </summary>
        private void AppendMarkableVectorGraphic(VectorGraphicLayer accumulatorLayer, BaseMarkableVectorGraphic bmvg, dvec3 loc)
        {
            //adding the item to the accumulating layer
            MoveBMVGBy(bmvg, loc);
            foreach (var layer in bmvg.VectorGraphicEngine.Layers)
            {
                foreach (var path in layer.Paths)
                {
                    accumulatorLayer.AppendPath(path);
                }
            }
        }
        /// <summary>
        /// Rebuild is called with the identity matrix before shifting, so the offset applies to the
        /// paths as they stand after that rebuild.
        /// </summary>
        private void MoveBMVGBy(BaseMarkableVectorGraphic bmvg, dvec3 da)
        {
            VectorGraphicEngine vge = bmvg.VectorGraphicEngine;

            bmvg.Rebuild(dmat4.Identity);
            foreach (var layer in vge.Layers)
            {
                foreach (var path in layer.Paths)
                {
                    MovePathBy(path, da);
                }
            }
        }

        private void MovePathBy(VectorGraphicPath path, dvec3 da)
        {
            foreach (var command in path.Commands)
            {
                MoveCommandBy(command, da);
            }
            // The path's start location is moved as well as its commands, which keeps the whole
            // path together.
            path.Location += da;
        }

        /// <summary>
        /// Shifts the stored points of the known command types. For an arc only the centre moves:
        /// its start is the path's previous point and its sweep is an angle, so a shifted centre
        /// keeps the arc's shape. Command types not listed here only get their SegmentEndPointPair
        /// shifted.
        /// </summary>
        private void MoveCommandBy(BaseMetafileCommand command, dvec3 da)
        {
            if (command is PolyLineMetafileCommand plmc)
            {
                for (var j = 0; j < plmc.Points.Count; j++)
                {
                    plmc.Points[j] += da;
                }
            }
            else if (command is ArcToMetafileCommand atmc)
            {
                atmc.CenterPoint += da;
            }
            else if (command is QuadraticCurveToMetafileCommand qctmc)
            {
                qctmc.ControlPoint += da;
                qctmc.EndPoint += da;
            }
            else if (command is CubicCurveToMetafileCommand cctmc)
            {
                cctmc.FirstControlPoint += da;
                cctmc.SecondControlPoint += da;
                cctmc.EndPoint += da;
            }
            command.SegmentEndPointPair = (command.SegmentEndPointPair.Item1 + da, command.SegmentEndPointPair.Item2 + da);
        }

        /// <summary>
        /// Draws a plus sign as two separate straight paths, each crossWidth long and centred on
        /// center.
        /// </summary>
        private void AppendMarkableCrossToLayer(VectorGraphicLayer dotsLayer, dvec2 center, double crossWidth)
        {
            var line1Start = new dvec3(center.x - crossWidth / 2, center.y, 0);
            var line1Stop = new dvec3(center.x + crossWidth / 2, center.y, 0);
            var line1 = new PolyLineMetafileCommand();
            VectorGraphicPath path1 = dotsLayer.AddPath(line1Start);
            line1.AddPoint(line1Stop);
            path1.AddMetafileCommand(line1);

            var line2Start = new dvec3(center.x, center.y - crossWidth / 2, 0);
            var line2Stop = new dvec3(center.x, center.y + crossWidth / 2, 0);
            var line2 = new PolyLineMetafileCommand();
            line2.AddPoint(line2Stop);
            dotsLayer.AddPath(line2Start).AddMetafileCommand(line2);

        }

        /// <summary>
        /// Builds the rectification pattern with one labelled layer per tile position from the
        /// camera, skipping index 4. Each layer gets five small crosses and a text label.
        /// calibLabels is indexed by the same i, so there can be at most nine positions, matching
        /// the labels in row order. Position and corner coordinates are also reported as info
        /// messages.
        /// </summary>
        private MarkableVectorGraphic CreateMarkableVectorGraphicForRectification()
        {
            {
                _logger?.Debug(Resources.Code_Testing_CreateMarkableVectorGraphicForRectification_17784);
            }
            MarkableVectorGraphic mvg = new MarkableVectorGraphic();
            var ve = mvg.VectorGraphicEngine;
            mvg.PluginMetadata.ShortLabel = Resources.Logs__Rect_319;
            var genRFVectors = Camera.GetRectificationCalibrationTilePositions();
            var calibLabels = new string[] { Resources.Code_Testing_Upper_left_353, Resources.Code_Testing_Upper_middle_341, Resources.Code_Testing_Upper_right_344, Resources.Code_Testing_Center_left_347, Resources.Codes_Testing_Center_middle_355, Resources.Codes_Testing_Center_right_350, Resources.Codes_Testing_Lower_left_359, Resources.Codes_Testing_Lower_middle_360, Resources.Code_Testing_Lower_right_348 };
            for (var i = 0; i < genRFVectors.Count; i++)
            {
                // Index 4 is the centre-middle entry in the label order, so that tile gets no
                // layer.
                if (i == 4) continue;
                var label = calibLabels[i];
                var p0 = new dvec3(genRFVectors[i], 0);
                var pos_um = genRFVectors[i] / 1000;
                var infoString = string.Format(Resources.Codes_Testing__label_0__position_1__363, label, pos_um);
                ShowMessage(infoString, NotificationType.Info);

                var refLayer = ve.AddLayer();
                refLayer.Label = label;

                AccumulateCalibLayer(refLayer, p0);

                // The label box is a quarter of the field size times the cross ratio, half the
                // corner cross offset. The text is attached at its bottom centre and placed at p0
                // + (-a, b), so it sits left of and above the tile point.
                double a = Camera.FieldWidthWorld * BasePluginCamera.RectificationCalibrationCrossRatio / 4;
                double b = Camera.FieldHeightWorld * BasePluginCamera.RectificationCalibrationCrossRatio / 4;

                MarkableText markableText10 = new MarkableText { Text = label };
                ((BaseMarkableJobElement)markableText10).PenNumber = Camera.PenNumber;
                markableText10.FontInformation = new FontInformation { AttachmentPoint = AttachmentPoint.BottomCenter };
                markableText10.IsSizeFixed = true;
                markableText10.FixedSize = new dvec2(a, b);
                MarkableText markableText = markableText10;

                AppendMarkableVectorGraphic(refLayer, markableText, p0 + new dvec3(-a, b, 0));
            }
            return mvg;
        }

        /// <summary>
        /// Adds five 1000-wide crosses to refLayer: one at p0 and four at its corners, offset by
        /// half the field width and height times the cross ratio. For example, a field width of
        /// 40000 with ratio 0.5 puts the corners 10000 left and right of p0. The corner coordinates
        /// are reported divided by 1000.
        /// </summary>
        private void AccumulateCalibLayer(VectorGraphicLayer refLayer, dvec3 p0)
        {
            double crossWidth = Camera.FieldWidthWorld * BasePluginCamera.RectificationCalibrationCrossRatio / 2;
            double crossHeight = Camera.FieldHeightWorld * BasePluginCamera.RectificationCalibrationCrossRatio / 2;
            var p1 = new dvec2(p0.x - crossWidth, p0.y + crossHeight);
            var p2 = new dvec2(p0.x + crossWidth, p0.y + crossHeight);
            var p3 = new dvec2(p0.x - crossWidth, p0.y - crossHeight);
            var p4 = new dvec2(p0.x + crossWidth, p0.y - crossHeight);
            double circleRad = 1000;
            AppendMarkableCrossToLayer(refLayer, p0.xy, circleRad);
            AppendMarkableCrossToLayer(refLayer, p1, circleRad);
            AppendMarkableCrossToLayer(refLayer, p2, circleRad);
            AppendMarkableCrossToLayer(refLayer, p3, circleRad);
            AppendMarkableCrossToLayer(refLayer, p4, circleRad);
            ShowMessage(string.Format(Resources.Code_Testing__upper_left___x____y___0___1___364, p1.x / 1E3, p1.y / 1E3), NotificationType.Info);
            ShowMessage(string.Format(Resources.Codes_Testing__upper_right___x____y___0___1___370, p2.x / 1E3, p2.y / 1E3), NotificationType.Info);
            ShowMessage(string.Format(Resources.Codes_Testing__lower_left___x____y___0___1___367, p3.x / 1E3, p3.y / 1E3), NotificationType.Info);
            ShowMessage(string.Format(Resources.Codes_Testing__lower_right___x____y___0___1___949, p4.x / 1E3, p4.y / 1E3), NotificationType.Info);
        }

        /// <summary>
        /// Adds a full circle of radius crossWidth / 2 around p1. The path starts at the circle's
        /// leftmost point and the arc sweeps 2π around the centre.
        /// </summary>
        private void AppendMarkableCirclesToLayer(VectorGraphicLayer refLayer, dvec2 p1, double crossWidth)
        {
            var arcStart = new dvec3(p1.x - crossWidth / 2, p1.y, 0);
            var arc = new ArcToMetafileCommand();
            arc.CenterPoint = new dvec3(p1, 0);
            arc.Angle = 2 * Math.PI;
            refLayer.AddPath(arcStart).AddMetafileCommand(arc);
        }
        #endregion Private Methods

        #region Public Methods
        /// <summary>
        /// Runs the automatic calibration and returns early, leaving the camera idle, when no
        /// active camera is available.
        /// </summary>
        internal void StartAutoCalibration(ClickAndTeachViewModel clickAndTeachViewModel = null, bool arePicturesToSave = false)
        {
            if (ActiveCamera(_camera) == null || _camera == null)
            {
                Camera.CameraState = BasePluginCamera.State.Idle;
                return;
            }
            // The emulator path derives the field size from the image and scan head sizes instead
            // of measuring. It sets _autoCalibrationSucceeded and returns before the later steps and before any saving.
            if (Camera.IsEmulator)
            {
                int w = Camera.BigPictureMat.Width;
                int h = Camera.BigPictureMat.Height;
                int w_cam = Camera.FieldWidthMaxPixel;
                int h_cam = Camera.FieldHeightMaxPixel;
                double pixelWidthWorld = Camera.ScanHead.FieldSize.x;
                double pixelHeightWorld = Camera.ScanHead.FieldSize.y;
                // Scales the scan head field by the ratio of the camera field to the full picture
                // in pixels. For example, a field of 100000, w_cam = 1000 and w = 4000 give 25000.
                // The same value goes into the current and calibrated fields.
                Camera.FieldWidthWorld = Camera.FieldWidthWorldFromCalib = pixelWidthWorld * w_cam / w;
                Camera.FieldHeightWorld = Camera.FieldHeightWorldFromCalib = pixelHeightWorld * h_cam / h;
                Camera.CenterOffsetWorld = new dvec2(Camera.PixelWidthWorld * 12, -Camera.PixelHeightWorld * 24);
                Camera.WaveLengthScaleFactor = new dvec2(1, 1);
                Camera.IsDirty = true;
                _autoCalibrationSucceeded = true;
                return;
            }

            // Without a view model the algorithm runs on a background thread, and the wait cursor
            // is shown; its result is then left to the live view tick. With one it runs
            // synchronously on the caller's thread.
            _isAutoCalibrationNotAwaited = clickAndTeachViewModel == null;
            if (clickAndTeachViewModel == null)
            {
                // When started without a view model, holding the left Shift key decides whether
                // pictures are saved. The thread receives this instance and that flag packed in an
                // object array.
                arePicturesToSave = Keyboard.IsKeyDown(Key.LeftShift);
                var objectArray = new object[] { this, arePicturesToSave };
                Thread clickAndTeachThread = new Thread(clickAndTeachAlgorithm);
                clickAndTeachThread.Start(objectArray);
                Mouse.OverrideCursor = Cursors.Wait;
            }
            else
            {
                object[] objArray = new object[] { clickAndTeachViewModel, arePicturesToSave };
                clickAndTeachAlgorithm(objArray);
            }
            
            // In the background case the method returns here, so the fallback and saving below run
            // only after a synchronous run.
            if (_isAutoCalibrationNotAwaited) return;
            
            // A failed run falls back to ExecuteCalibration, and a successful one has its results
            // saved.
            if (_autoCalibrationFailed)
                ExecuteCalibration();
            if (_autoCalibrationSucceeded)
            {
                SaveCalibrationResults();
            }
        }
        /// <summary>
        /// Thread entry point. It unpacks the view model and the save flag from the object array
        /// built by StartAutoCalibration. It publishes ClickAndTeachTilingOrCalibratingEvent with
        /// true before the stages and with false after them, so listeners see the whole calibration
        /// as one busy span.
        /// </summary>
        private void clickAndTeachAlgorithm(object clickAndTeachData)
        {
            object[] objArray = (object[])clickAndTeachData;
            ClickAndTeachViewModel clickAndTeachViewModel = ((ClickAndTeachViewModel)objArray[0]);
            bool arePicturesToSave = (bool)objArray[1];
            int oldClearingMode = clickAndTeachViewModel._clearingMode;
            BaseLaserController laserController = clickAndTeachViewModel.ActiveCamera(_camera).LaserController;
            bool stateOfPointer = laserController.GetPointerEnabled();

            // _clearingMode and the pointer state are saved above and restored at the end. The pointer stays
            // off while the tiles are imaged.
            clickAndTeachViewModel._clearingMode = (int)ClearingModeType.PreserveBackground;
            laserController.EnablePointer(false);

            {
                clickAndTeachViewModel._eventAggregator?.GetEvent<ClickAndTeachTilingOrCalibratingEvent>().Publish(true);
            }
            {
                clickAndTeachViewModel._isAutoCalibrationInProgress = true;
            }

            // Each stage runs only if the previous one succeeded. Any failure sets _autoCalibrationFailed, and only a
            // full run sets _autoCalibrationSucceeded.
            int maxSizeMaxPixel = clickAndTeachViewModel.GetMaximalTilingSizePixel(out bool havtwos);
            if (maxSizeMaxPixel < 0)
            {
                clickAndTeachViewModel._autoCalibrationFailed = true;
            }

            else if (!clickAndTeachViewModel.CalibrateWithTiling(maxSizeMaxPixel, havtwos, arePicturesToSave))
            {
                clickAndTeachViewModel._autoCalibrationFailed = true;
            }

            else if (!clickAndTeachViewModel.FindBestFocusForCamera(maxSizeMaxPixel, havtwos, arePicturesToSave))
            {
                clickAndTeachViewModel._autoCalibrationFailed = true;
            }

            else
            {
                clickAndTeachViewModel._autoCalibrationSucceeded = true;
            }

            if (laserController != null)
            {
                laserController.EnablePointer(stateOfPointer);
            }


            {
                clickAndTeachViewModel._eventAggregator?.GetEvent<ClickAndTeachTilingOrCalibratingEvent>().Publish(false);
            }

            clickAndTeachViewModel._clearingMode = oldClearingMode;
        }

        /// <summary>
        /// Searches for a usable tile size in pixels, trying sizes from a thirty-second to a
        /// quarter of the field width and growing by 1.3 each step. Success means the drawn tiling
        /// image yields at least one calibration point. The search stops at the first failure after
        /// a success, and havtwos is set when any size yields more than one point.
        /// </summary>
        private int GetMaximalTilingSizePixel(out bool havtwos)
        {
            var maxSizeMaxPixel = int.MinValue;
            var minSizeMaxPixel = int.MaxValue;
            var fwp2 = Camera.FieldWidthPixel / 4;
            var fwp32 = Camera.FieldWidthPixel / 32;
            List<dvec2> retTuple;
            var succeeded = false;
            havtwos = false;
            // For a field width of 1280 the sizes tried are 40, 52, 67, 87, 114, 148, 193 and 250.
            // The next value, 326, exceeds 320.
            for (double sizeMaxPixel = fwp32; sizeMaxPixel <= fwp2; sizeMaxPixel *= 1.3)
            {
                Mat tempMat = GetDrawnTilingMat((int)sizeMaxPixel, true);
                retTuple = GetCalibrationPoints(dvec3.Zero, dvec3.Zero, tempMat,
                    false, Resources.Mat_txt_333);

                if (retTuple.Count > 0)
                {
                    succeeded = true;
                    maxSizeMaxPixel = Math.Max((int)sizeMaxPixel, maxSizeMaxPixel);
                    minSizeMaxPixel = Math.Min((int)sizeMaxPixel, minSizeMaxPixel);
                    if (retTuple.Count > 1) havtwos = true;
                }

                else if (succeeded)
                {
                    // The breaking size is not reported, because the loop leaves before the
                    // message below.
                    break;
                }

                var infostr = Resources.Code_Testing_size_pixel_342 + sizeMaxPixel.ToString() + Resources.Code_Testing___462 + retTuple.Count.ToString();
                ShowMessage(infostr, NotificationType.Info);
            }
            // Returns -1 when no size found a point, which clickAndTeachAlgorithm treats as a
            // failure.
            if (!succeeded)
            {
                var infostr = Resources.Code_Testing_Ball_not_found_while_tiling_345;
                ShowMessage(infostr, NotificationType.Info);
                return -1;
            }

            // Returns the midpoint of the successful range using integer division. For example,
            // successes at 67, 87 and 114 give (114 + 67) / 2 = 90.
            var averageSizeMaxPixel = (int)((maxSizeMaxPixel + minSizeMaxPixel) / 2);
            {
                var infostr = Resources.Code_Testing_range_min_348 + minSizeMaxPixel.ToString() + Resources.Code_Testing_range_346 + maxSizeMaxPixel.ToString() + Resources.Code_Testing_range_340 + averageSizeMaxPixel.ToString();
                infostr += havtwos ? Resources.Code_Testing_found_with_368 : Resources.Code_Testing__founded_with_370;
                ShowMessage(infostr, NotificationType.Info);
            }
            return averageSizeMaxPixel;

        }
        #endregion Public Methods
    }

}
