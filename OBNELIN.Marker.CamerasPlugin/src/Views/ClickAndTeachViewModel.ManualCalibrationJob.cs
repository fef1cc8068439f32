/*
 * Builds laser job geometry for camera calibration and flattens several markable graphics into
 * single vector graphics placed in scan-head world coordinates. CreateManualCalibrationJob draws a
 * ruler-style grid, two text labels and two crosses into one layer, then positions it with the
 * inverted field/process transform plus the workspace offset. CreateCombinedVectorGraphic takes
 * checker patterns that AddCheckerPattern already placed in a job, merges them into one hatched
 * graphic and replaces the job's elements with it. The translate helpers shift geometry by editing
 * path and command points directly, so the source graphics are changed in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using GlmSharp;
using Prism.Mvvm;
using Prism.Events;
using OBNELIN.Marker;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.CamerasPlugin;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Device.ScanHead;
using OBNELIN.Marker.Device.Cameras;
using OBNELIN.Marker.GUI.Common.Services;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using slf4net;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.VectorGraphicElement.Filling;
using OBNELIN.MarkerPlugin.JobElements;

namespace OBNELIN.Marker.CamerasPlugin.Views
{
    public partial class ClickAndTeachViewModel : BindableBase
    {
        /// <summary>
        /// Derives checker-pattern sizes from standardMeasure and a field rectangle centred on the
        /// scan-head origin. For example, standardMeasure 30000 gives squares of 2000 spaced 6000
        /// apart. A field of 100000 by 100000 at percentage 0.8 gives corners (-40000, 40000) and
        /// (40000, -40000).
        /// </summary>
        private void GetDistancesWrld(
            double standardMeasure,
            double percentage,
            out double blackSquareSizeWrld,
            out double patternDistanceWrld,
            out dvec2 upperLeftCorner,
            out dvec2 lowerRightCorner)
        {
            blackSquareSizeWrld = standardMeasure / 15d;
            patternDistanceWrld = blackSquareSizeWrld * 3;
            // Y grows upward here, so the upper-left corner has negative x and positive y, and the
            // lower-right corner mirrors it through the origin.
            upperLeftCorner = new dvec2(
                -_camera.ScanHead.FieldSize.x * percentage / 2,
                 _camera.ScanHead.FieldSize.y * percentage / 2);
            lowerRightCorner = new dvec2(
                _camera.ScanHead.FieldSize.x * percentage / 2,
                -_camera.ScanHead.FieldSize.y * percentage / 2);
        }

        /// <summary>
        /// Adds two filled squares that touch diagonally at (xWrld, yWrld), making a 2x2 checker
        /// cell centred on that point. Both squares are separate job elements in jd.
        /// </summary>
        private void AddCheckerPattern(
            JobDefinition jd,
            double blackSquareSizeWrld,
            double xWrld,
            double yWrld,
            bool isToFlip)
        {
            MarkableRectangle mr1 = new MarkableRectangle()
            {
                Size = new dvec2(blackSquareSizeWrld, blackSquareSizeWrld),
            };
            mr1.PenNumber = _camera.PenNumber;
            MarkableRectangle mr2 = new MarkableRectangle()
            {
                Size = new dvec2(blackSquareSizeWrld, blackSquareSizeWrld),
            };
            mr2.PenNumber = _camera.PenNumber;
            // One profile instance is shared by both squares, so any later change to it affects
            // both fillings.
            HatchFillingProfile hatchFilling = new HatchFillingProfile()
            {
                Angle = 0.0,
                Bidirectional = true,
                Padding = 0.0,
                Pitch = 100
            };
            JobElementHolder jeh1 = jd.AddJobElement(mr1);
            JobElementHolder jeh2 = jd.AddJobElement(mr2);
            mr1.AddFilling(hatchFilling);
            mr2.AddFilling(hatchFilling);
            // Flipped puts the squares upper-right and lower-left. Unflipped puts them upper-left
            // and lower-right, so neighbouring cells can alternate.
            if (isToFlip)
            {
                jeh1.MoveTo(new dvec3(xWrld + blackSquareSizeWrld / 2, yWrld + blackSquareSizeWrld / 2, 0));
                jeh2.MoveTo(new dvec3(xWrld - blackSquareSizeWrld / 2, yWrld - blackSquareSizeWrld / 2, 0));
            }
            else
            {
                jeh1.MoveTo(new dvec3(xWrld - blackSquareSizeWrld / 2, yWrld + blackSquareSizeWrld / 2, 0));
                jeh2.MoveTo(new dvec3(xWrld + blackSquareSizeWrld / 2, yWrld - blackSquareSizeWrld / 2, 0));
            }
        }

        /// <summary>
        /// Merges every element currently in jobDef into one hatched vector graphic, then clears
        /// jobDef and leaves only that graphic. The cast throws if any element is not a
        /// BaseMarkableVectorGraphic.
        /// </summary>
        private void CreateCombinedVectorGraphic(JobDefinition jobDef)
        {
            MarkableVectorGraphic mvg = new MarkableVectorGraphic();
            VectorGraphicLayer layer = mvg.VectorGraphicEngine.AddLayer();

            // Get offset of scan head field origin (0/0) to the center of the camera image
            GetScanHeadFieldsizeAndOffsetWrld(out var _, out var wsCenterOffsetWrld);

            // append the checker patterns
            foreach (JobElementHolder jae in jobDef.JobElements)
            {
                BaseMarkableVectorGraphic bmvg = (BaseMarkableVectorGraphic)jae.JobElement;
                dmat4 resMod = jae.CalculateResultingModelMatrix();
                // Only the translation column of the element's resulting model matrix is used. Any
                // rotation or scale in that matrix does not reach the merged geometry.
                dvec3 jaeLoc = resMod.Column3.xyz;
                // This shifts the element's own paths in place before their paths are appended to
                // the shared layer.
                AppendMarkableVectorGraphicWithOffsetToLayer(layer, bmvg, jaeLoc);
            }

            // add additional Settings for cameras with BiLevel = true
            HatchFillingProfile hatchFilling = new HatchFillingProfile()
            {
                Angle = 0.0,
                Bidirectional = true,
                Padding = 0.0,
                Pitch = 100.0
            };
            mvg.AddFilling(hatchFilling);
            mvg.PenNumber = _camera.PenNumber;

            GetFieldAndProcessTrafo(out var process, out var field, out _);

            // In GlmSharp, m32 is column 3, row 2, the z translation. Zeroing it drops the process
            // transform's height so z is set only by zTrafo.
            process.m32 = 0;
            var res = process * field;
            var wsTrafo2 = dmat4.Translate(wsCenterOffsetWrld); // workspace offset
            var zTrafo = dmat4.Translate(new dvec3(0, 0, _zCoordinate));

            // clear all job elements
            jobDef.ClearAllJobElements();
            // Clearing must come after the loop above, which reads the elements. The matrices
            // apply right to left: the inverse field/process transform first, then the workspace
            // offset, then the z shift.
            jobDef.AddJobElement(mvg).Transform(zTrafo * wsTrafo2 * res.Inverse);
        }

        /// <summary>
        /// Builds the manual calibration graphic and adds it to jobDef. Returns false, adding
        /// nothing, when the workspace/field union is too small around the camera offset. Grid,
        /// text and crosses are drawn relative to the offset and carry _zCoordinate in their
        /// points; the final transform moves them into place.
        /// </summary>
        private bool CreateManualCalibrationJob(JobDefinition jobDef)
        {
            _logger.Debug("Click&Teach: CreateManualCalibrationJob(): invoked.");

            MarkableVectorGraphic mvg = new MarkableVectorGraphic();
            VectorGraphicLayer layer = mvg.VectorGraphicEngine.AddLayer();
            dvec3 s, e;
            PolyLineMetafileCommand plmfc;

            // workspace
            WorkspaceConfiguration ws = GetWorkspaceConfiguration();

            // calculate some initial values
            GetScanHeadFieldsizeAndOffsetWrld(out _, out dvec3 offsetWrld);
            CalcUnifiedAndIntersectedCuboidsWrld(ws,
                out _,
                out _,
                out _,
                out Cuboid wsUnionFieldCuboidWrld);

            // A 20000 by 20000 area built from the offset must fit inside the union cuboid, or the
            // job is not created.
            dvec3 minSize = new dvec3(20000, 20000, 0);
            if (!CheckOnInsideOfField(minSize, offsetWrld, wsUnionFieldCuboidWrld))
            {
                return false;
            }

            // create the grid
            int minSizeWrld = 60000;

            // Takes the smallest distance from the offset to the four union edges, doubles it,
            // caps it at 60000 and truncates it down to a multiple of 10000. For example, edge
            // distances 23000, 40000, 35000 and 30000 give 46000, then 4.6, then 4, so gridSize is
            // 40000 and halfGridSize is 20000.
            int gridSize = (int)(Math.Min(new List<double> {
                    offsetWrld.x - wsUnionFieldCuboidWrld.MinMinMin.x,
                    wsUnionFieldCuboidWrld.MinMaxMin.y - offsetWrld.y,
                    wsUnionFieldCuboidWrld.MaxMinMin.x - offsetWrld.x,
                    offsetWrld.y - wsUnionFieldCuboidWrld.MinMinMin.y
                }.Min() * 2, minSizeWrld) / 10000) * 10000; // gridSize is a multiple of 10000
            // gridSize should be an even number for the horizontal lines
            int halfGridSize = gridSize / 2;

            // Draws the horizontal axis from -halfGridSize to +halfGridSize at y = 0. The path
            // starts at e and the polyline runs to s.
            e = new dvec3(-halfGridSize, 0, _zCoordinate);
            s = new dvec3(halfGridSize, 0, _zCoordinate);
            plmfc = new PolyLineMetafileCommand();
            plmfc.AddPoint(s);
            layer.AddPath(e).AddMetafileCommand(plmfc);

            int pp;
            // halfGridSize is a multiple of 5000, so stepping by 1000 lands exactly on both ends
            // of the inclusive range.
            for (pp = -halfGridSize; pp <= halfGridSize; pp = pp + 1000)
            {
                int length;
                // Tick lengths are 6000 at the origin, 4000 every 10000, 2000 every 5000 and 1000
                // otherwise. For example, pp = -15000 gives -15000 % 10000 = -5000, so it falls to
                // the Abs check, 15000 % 5000 = 0, and gets 2000.
                if (pp == 0)
                {
                    length = 6000;
                }
                else if (pp % 10000 == 0)
                {
                    length = 4000;
                }
                else if (Math.Abs(pp) % 5000 == 0)
                {
                    length = 2000;
                }
                else
                {
                    length = 1000;
                }

                {
                    // Each tick is vertical and centred on the axis, half its length above and
                    // half below.
                    e = new dvec3(pp, -length / 2, _zCoordinate);
                    s = new dvec3(pp, length / 2, _zCoordinate);
                    plmfc = new PolyLineMetafileCommand();
                    plmfc.AddPoint(s);
                    layer.AddPath(e).AddMetafileCommand(plmfc);
                }
            }

            // create the horizontal lines
            _logger.Debug("Click&Teach: CreateManualCalibrationJob(): create the horizontal lines ...");
            // Full-width lines every 1000 in y, skipping the band between -3000 and 3000 apart
            // from the axis already drawn there.
            for (pp = -halfGridSize; pp <= -3000; pp = pp + 1000)
            {
                int length = gridSize;
                e = new dvec3(-length / 2, pp, _zCoordinate);
                s = new dvec3(length / 2, pp, _zCoordinate);
                plmfc = new PolyLineMetafileCommand();
                plmfc.AddPoint(s);
                layer.AddPath(e).AddMetafileCommand(plmfc);
            }
            for (pp = 3000; pp <= halfGridSize; pp = pp + 1000)
            {
                int length = gridSize;
                e = new dvec3(-length / 2, pp, _zCoordinate);
                s = new dvec3(length / 2, pp, _zCoordinate);
                plmfc = new PolyLineMetafileCommand();
                plmfc.AddPoint(s);
                layer.AddPath(e).AddMetafileCommand(plmfc);
            }

            // text -------------------------------------------
            _logger.Debug("Click&Teach: CreateManualCalibrationJob(): create the text ...");
            // Each label gets a fixed 20000 by 2500 size and is merged into the same layer at its
            // own offset, above and below the axis.
            MarkableText mt1 = new MarkableText()
            {
                Text = "OBROTOR"
            };
            mt1.PenNumber = _camera.PenNumber;
            mt1.IsSizeFixed = true;
            mt1.FixedSize = new dvec2(20000, 2500);
            AppendMarkableVectorGraphicWithOffsetToLayer(layer, mt1, new dvec3(0, 3250, _zCoordinate));

            MarkableText mt2 = new MarkableText()
            {
                Text = "Click & Teach"
            };
            mt2.PenNumber = _camera.PenNumber;
            mt2.IsSizeFixed = true;
            mt2.FixedSize = new dvec2(20000, 2500);
            AppendMarkableVectorGraphicWithOffsetToLayer(layer, mt2, new dvec3(0, -5650, _zCoordinate));

            // wave length crosses  --------------------------
            _logger.Debug("Click&Teach: CreateManualCalibrationJob(): create the wave length crosses ...");

            // Top left corner
            // Make sure pattern is completely contained
            // this would be the minimum if we keep square sides symmetrical around the center
            var mt = new Cuboid(wsUnionFieldCuboidWrld);
            // The union cuboid is scaled by 0.95 per axis, and stored corners must lie inside this
            // reduced box.
            mt.Scale(new dvec3(.95,.95,.95));
            // The camera stores the cross corners relative to the offset and keeps them between
            // calls. A stored corner is reset only when, shifted to absolute coordinates, it falls
            // outside the reduced box.
            if (!mt.IsInCuboid(new dvec3(_camera.UpperLeftCornerWorld, 0) + offsetWrld))
            {
                // For example, a union centred at (0, 0) with size 100000 by 80000 and a
                // percentage of 0.8 gives an absolute corner of (-40000, 32000). Subtracting an
                // offset of (5000, 0) stores (-45000, 32000).
                double initialX = wsUnionFieldCuboidWrld.CenterX - wsUnionFieldCuboidWrld.SizeX * _waveLengthPatternDistPercentage / 2;
                double initialY = wsUnionFieldCuboidWrld.CenterY + wsUnionFieldCuboidWrld.SizeY * _waveLengthPatternDistPercentage / 2;
                _camera.UpperLeftCornerWorld = new dvec2(initialX, initialY) - offsetWrld.xy;
            }

            // Bottom right corner
            if (!mt.IsInCuboid(new dvec3(_camera.LowerRightCornerWorld, 0) + offsetWrld))
            {
                double initialX = wsUnionFieldCuboidWrld.CenterX + wsUnionFieldCuboidWrld.SizeX * _waveLengthPatternDistPercentage / 2;
                double initialY = wsUnionFieldCuboidWrld.CenterY - wsUnionFieldCuboidWrld.SizeY * _waveLengthPatternDistPercentage / 2;
                _camera.LowerRightCornerWorld = new dvec2(initialX, initialY) - offsetWrld.xy;
            }

            // Each cross has arms 4000 long in total, 2000 to each side of the corner.
            int halfLength = 4000 / 2;
            AddCrossToLayer(layer,
                _camera.UpperLeftCornerWorld,
                halfLength * 2);
            AddCrossToLayer(layer,
                _camera.LowerRightCornerWorld,
                halfLength * 2);

            // trafos -----------------------------------------
            GetFieldAndProcessTrafo(out var process, out var field, out _);

            // The z translation of the process transform is cleared here too. No z shift is added
            // because every point already carries _zCoordinate.
            process.m32 = 0;
            var res = process * field;

            var wsTrafo2 = dmat4.Translate(offsetWrld); // workspace offset
            mvg.PenNumber = _camera.PenNumber;
            // The pen is set on the merged graphic, which is the single element this method adds.
            jobDef.AddJobElement(mvg).Transform(wsTrafo2 * res.Inverse);
            return true;
        }

        /// <summary>
        /// Returns whether a cuboid built from offsetWrld and minSize lies inside tileCuboidWrld. A
        /// message is shown only when _isUsedByGUI is set; the result is false either way.
        /// </summary>
        private bool CheckOnInsideOfField(dvec3 minSize, dvec3 offsetWrld, Cuboid tileCuboidWrld)
        {
            Cuboid scanFieldCuboidOffWrld = new Cuboid(offsetWrld, minSize);

            if (!tileCuboidWrld.IsInCuboid(scanFieldCuboidOffWrld))
            {
                if (_isUsedByGUI)
                {
                    ShowMessage(
                        "Calibration job error",
                        "Effective workspace or scan field is too small.");
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Shifts vectorGraphic by offset, then appends each of its paths from every layer to the
        /// target layer. The source graphic keeps the shifted coordinates afterwards.
        /// </summary>
        private void AppendMarkableVectorGraphicWithOffsetToLayer(
            VectorGraphicLayer layer,
            BaseMarkableVectorGraphic vectorGraphic,
            dvec3 offset)
        {
            TranslateMarkableVectorGraphic(vectorGraphic, offset);
            foreach (VectorGraphicLayer vglayer in vectorGraphic.VectorGraphicEngine.Layers)
            {
                foreach (VectorGraphicPath vgpath in vglayer.Paths)
                {
                    layer.AppendPath(vgpath);
                }
            }
        }

        private void TranslateMarkableVectorGraphic(BaseMarkableVectorGraphic vectorGraphic, dvec3 offset)
        {
            VectorGraphicEngine engine = vectorGraphic.VectorGraphicEngine;

            // The graphic is rebuilt with the identity matrix before its paths are read, so the
            // offset is added to geometry produced without a model transform.
            vectorGraphic.Rebuild(dmat4.Identity);

            // iterate paths of vector graphic and translate all commands of each path and whole path itself
            foreach (VectorGraphicLayer layer in engine.Layers)
            {
                foreach (VectorGraphicPath path in layer.Paths)
                {
                    TranslatePath(path, offset);
                }
            }
        }

        private void TranslatePath(VectorGraphicPath path, dvec3 offset)
        {
            // iterate metafile commands and translate all of them
            foreach (BaseMetafileCommand metaCmd in path.Commands)
            {
                TranslateMetafileCommand(metaCmd, offset);
            }
            // Commands hold absolute points, so both the command points above and the path start
            // location are shifted.
            path.Location += offset;
        }

        /// <summary>
        /// Shifts the points of the four handled command types by offset. For arcs only the centre
        /// point moves. Every command, including unhandled types, has both SegmentEndPointPair
        /// points shifted.
        /// </summary>
        private void TranslateMetafileCommand(BaseMetafileCommand cmd, dvec3 offset)
        {
            if (cmd is PolyLineMetafileCommand plmfCmd)
            {
                for (int ii = 0; ii < plmfCmd.Points.Count; ii++)
                {
                    plmfCmd.Points[ii] += offset;
                }
            }
            else if (cmd is ArcToMetafileCommand arctocmd)
            {
                arctocmd.CenterPoint += offset;
            }
            else if (cmd is QuadraticCurveToMetafileCommand quadCurTocmd)
            {
                quadCurTocmd.ControlPoint += offset;
                quadCurTocmd.EndPoint += offset;
            }
            else if (cmd is CubicCurveToMetafileCommand cubCurToCmd)
            {
                cubCurToCmd.FirstControlPoint += offset;
                cubCurToCmd.SecondControlPoint += offset;
                cubCurToCmd.EndPoint += offset;
            }
            cmd.SegmentEndPointPair = (
                cmd.SegmentEndPointPair.Item1 + offset,
                cmd.SegmentEndPointPair.Item2 + offset);
        }

        /// <summary>
        /// Adds a plus sign at center as two separate paths, one horizontal and one vertical, each
        /// length long and drawn at _zCoordinate.
        /// </summary>
        private void AddCrossToLayer(VectorGraphicLayer layer, dvec2 center, double length)
        {
            dvec3 begin = new dvec3(
                center.x - (length / 2),
                center.y,
                _zCoordinate);
            dvec3 end = new dvec3(
                center.x + (length / 2),
                center.y,
                _zCoordinate);
            PolyLineMetafileCommand plmfc = new PolyLineMetafileCommand();
            plmfc.AddPoint(end);
            layer.AddPath(begin).AddMetafileCommand(plmfc);
            begin = new dvec3(
                center.x,
                center.y - (length / 2),
                _zCoordinate);
            end = new dvec3(
                center.x,
                center.y + (length / 2),
                _zCoordinate);
            plmfc = new PolyLineMetafileCommand();
            plmfc.AddPoint(end);
            layer.AddPath(begin).AddMetafileCommand(plmfc);
        }
    }
}
