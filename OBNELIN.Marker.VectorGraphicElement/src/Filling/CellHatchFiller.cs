/*
 * Draws straight hatch lines across cells, where a cell is a closed path made of one four-point
 * polyline. Each cell gets Lines lines along its main axis, which is horizontal unless Vertical is
 * set, multiplied by how many times wider the cell is across than the smallest cell. A line that
 * starts where an earlier line ended is extended rather than started again, so lines in a row of
 * adjacent cells join. Lines are then ordered from the top, or from the right when vertical, and
 * with Bidirectional every other row is reversed. FilterPath exposes the same cell test.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Clipper2Lib;

using GlmSharp;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;

namespace OBNELIN.Marker.VectorGraphicElement.Filling
{
    internal class CellHatchFiller : BaseFiller
    {
        private const double _delta = 1e-6;

        protected override IList<IList<VectorGraphicPath>> DoExecute(IList<VectorGraphicPath> commands, BaseFillingProfile baseFillingProfile, dmat4 transformation, int sequenceCount, int sequenceOffset, Cuboid referenceMask, bool shouldMultiThread)
        {
            IList<IList<VectorGraphicPath>> retVal = new List<IList<VectorGraphicPath>>();
            var lines = new List<VectorGraphicPath>();
            CellHatchFillingProfile profile = (CellHatchFillingProfile)baseFillingProfile;
            dvec2 scale = Utils.GetScaleAbs(transformation);
            dvec2 padding = profile.Padding / scale;
            // bounds holds one box per qualifying cell in command order; the loop below applies
            // the same test, so h walks through the boxes in step.
            var bounds = commands
                .Where(x => x.Commands.Count == 1 && x.Commands[0] is PolyLineMetafileCommand { PointCount: 4 } &&
                            (x.Location - x.EndPoint).Length <= _delta).Select(x => x.GetBoundingBox()).ToArray();
            // directionMain indexes the axis that lines run along and directionSecondary the axis
            // they are spaced across; 0 is X and 1 is Y.
            int directionMain = profile.Vertical ? 1 : 0;
            int directionSecondary = profile.Vertical ? 0 : 1;
            // Zero when no matching cell exists.
            double minSize = bounds.Length == 0 ? 0 : bounds.Min(x => x.Size[directionSecondary]);
            int h = 0;
            for (var i = 0; i < commands.Count; i++)
            {
                VectorGraphicPath command = commands[i];
                if (!(command.Commands.Count == 1 && command.Commands[0] is PolyLineMetafileCommand
                {
                    PointCount: 4
                }) || ( command.Location - command.EndPoint).Length > _delta)
                {
                    continue;
                }

                var boundingBox = bounds[h++];
                var measure = boundingBox.Size[directionSecondary];
                int div = minSize == 0 ? 1 : (int)Math.Round(measure / minSize, 0);
                double lineCount = profile.Lines * div;
                // Lines are spaced evenly across the padded width, each at the middle of its
                // strip; a negative spacing means the padding is larger than the cell.
                double sizePerLine = (boundingBox.Size[directionSecondary] - 2 * padding[directionSecondary]) / lineCount;
                if (sizePerLine < 0)
                {
                    continue;
                }


                for (int l = 0; l < lineCount; l++)
                {
                    // A cell shorter along the main axis than twice the padding gets no lines.
                    if (2 * padding[directionMain] > (boundingBox.Size[directionMain]))
                    {
                        continue;
                    }
                    // lo is the line's cross-axis position, counted down from the far edge; for a
                    // 6-unit cell with no padding and 3 lines, the positions are 5, 3 and 1 above
                    // the origin.
                    double lo = boundingBox.Origin[directionSecondary] + boundingBox.Size[directionSecondary] - padding[directionSecondary] - sizePerLine * (l + 0.5);
                    VectorGraphicPath drillLine = null;
                    var start = profile.Vertical ? new dvec3(lo, boundingBox.Origin[directionMain] + padding[directionMain], boundingBox.Z) :
                        new dvec3(boundingBox.Origin[directionMain] + padding[directionMain], lo, boundingBox.Z);
                    // Searching from the newest line back, an existing line whose end lies within
                    // 1 unit of this start in the XY plane is reused, and the new end is appended
                    // to its polyline so adjacent cells form one stroke.
                    for (int u = lines.Count; --u >= 0;)
                    {
                        VectorGraphicPath pa = lines[u];
                        if ((pa.EndPoint - start).xy.Length < 1)
                        {
                            drillLine = pa;
                            break;
                        }
                    }
                    var end = profile.Vertical ? new dvec3(lo, boundingBox.Origin[directionMain] + boundingBox.Size[directionMain] - padding[directionMain], boundingBox.Z) :
                        new dvec3(boundingBox.Origin[directionMain] + boundingBox.Size[directionMain] - padding[directionMain], lo, boundingBox.Z);
                    if (drillLine == null)
                    {
                        drillLine = PathFactory(false);
                        drillLine.Location = start;
                        drillLine.LineTo(end);
                        lines.Add(drillLine);
                    }
                    else
                    {
                        ((PolyLineMetafileCommand)drillLine.Commands[0]).Points.Add(end);
                    }
                }
            }

            // Sorting by descending cross-axis position puts the top row first for horizontal
            // lines and the right-most column first for vertical ones.
            lines = lines.OrderBy(x => -x.Location[directionSecondary]).ToList();

            if (!profile.Bidirectional)
            {
                retVal.Add((IList<VectorGraphicPath>)lines);
                return retVal;
            }

            var invertedPaths = new List<VectorGraphicPath>();
            // invert starts true and flips before the first row, so the first row keeps its drawn
            // direction and the next is reversed with ReverseOrder.
            bool invert = true;
            double comparer = double.MaxValue;
            var cellLines = new List<VectorGraphicPath>();
            for (int i = 0; i < lines.Count; i++)
            {
                if (Math.Abs(comparer - lines[i].Location[directionSecondary]) > _delta)
                {
                    EvaluateLine();
                    cellLines.Clear();
                    invert = !invert;
                    comparer = lines[i].Location[directionSecondary];
                }

                cellLines.Add(lines[i]);
            }

            // Flushes the last row, which the loop never closes.
            EvaluateLine();
            retVal.Add((IList<VectorGraphicPath>)invertedPaths);
            return retVal;

            void EvaluateLine()
            {
                if (invert)
                {
                    invertedPaths.AddRange(cellLines.OrderBy(x => -x.Location[directionMain]).Select(x =>
                    {
                        x.ReverseOrder(1, true);
                        return x;
                    }));
                }
                else
                {
                    invertedPaths.AddRange(cellLines.OrderBy(x => x.Location[directionMain]));
                }
            }
        }

        /// <summary>
        /// Uses the same cell test as DoExecute: one four-point polyline whose start and end lie
        /// within _delta of each other.
        /// </summary>
        internal static bool FilterPath(VectorGraphicPath path)
        {
            return path.Commands.Count == 1 && path.Commands[0] is PolyLineMetafileCommand { PointCount: 4 } &&
                   (path.Location - path.EndPoint).Length <= _delta;
        }
    }
}
