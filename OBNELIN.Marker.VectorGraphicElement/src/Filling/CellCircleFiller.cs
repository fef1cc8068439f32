/*
 * Places circles, squares or rounded squares inside closed single-command paths, which serve as
 * cells. Qualifying paths are sorted row by row by the center of their bounding box, and with
 * Bidirectional every other row is reversed to give a serpentine order. Each cell is then padded
 * and receives either Count concentric shapes at its center or a Count by Count grid of equal
 * shapes. All shapes go into a single result list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Clipper2Lib;

using GlmSharp;

namespace OBNELIN.Marker.VectorGraphicElement.Filling
{
    internal class CellCircleFiller : BaseFiller
    {
        private const double _delta = 1e-6;

        protected override IList<IList<VectorGraphicPath>> DoExecute(IList<VectorGraphicPath> commands, BaseFillingProfile baseFillingProfile, dmat4 transformation, int sequenceCount, int sequenceOffset, Cuboid referenceMask, bool shouldMultiThread)
        {
            IList<IList<VectorGraphicPath>> paths = new List<IList<VectorGraphicPath>>();
            var circles = new List<VectorGraphicPath>();
            paths.Add((IList<VectorGraphicPath>)circles);
            CellCircleFillingProfile profile = (CellCircleFillingProfile)baseFillingProfile;
            var filteredPath = new List<(VectorGraphicPath path, Cuboid boundingbox)>();
            foreach (VectorGraphicPath path in commands)
            {
                // A cell must be closed, with its start within _delta of its end, and must consist
                // of exactly one command; any other path is skipped.
                if ((path.Location - path.EndPoint).Length > _delta || path.Commands.Count != 1)
                {
                    continue;
                }

                Cuboid boundingBox = path.GetBoundingBox();
                filteredPath.Add((path, boundingBox));
            }

            // Rows are ordered by center Y ascending, then by center X within a row.
            filteredPath = filteredPath
                        .OrderBy(x => x.boundingbox.CenterY)
                        .ThenBy(x => x.boundingbox.CenterX)
                        .ToList();
            double comparer;
            // A new row starts whenever center Y differs from the previous row's by more than
            // _delta. invert starts true and is flipped before the first row, so the first row
            // runs left to right and later rows alternate.
            if (profile.Bidirectional)
            {
                var invertedPaths = new List<(VectorGraphicPath path, Cuboid boundingbox)>();
                bool invert = true;
                comparer = double.MaxValue;
                var cellLine = new List<(VectorGraphicPath path, Cuboid boundingbox)>();
                for (int i = 0; i < filteredPath.Count; i++)
                {
                    if (Math.Abs(comparer - filteredPath[i].boundingbox.CenterY) > _delta)
                    {
                        EvaluateLine();
                        cellLine.Clear();
                        invert = !invert;
                        comparer = filteredPath[i].boundingbox.CenterY;
                    }
                    cellLine.Add(filteredPath[i]);
                }

                // The last row is flushed here, because the loop flushes a row only when the next
                // one starts.
                EvaluateLine();
                filteredPath = invertedPaths;

                void EvaluateLine()
                {
                    if (invert)
                        invertedPaths.AddRange(cellLine.OrderBy(x => -x.boundingbox.CenterX));
                    else
                        invertedPaths.AddRange(cellLine.OrderBy(x => x.boundingbox.CenterX));
                }
            }


            dvec2 scale = Utils.GetScaleAbs(transformation);
            // Padding is divided per axis by the scale from Utils.GetScaleAbs; Padding 0.2 with a
            // scale of 2 gives 0.1 in path units.
            dvec2 padding = profile.Padding / scale;
            int count = profile.Count;
            foreach ((VectorGraphicPath path, Cuboid boundingbox) in filteredPath)
            {
                Cuboid boundingBox = boundingbox;
                double sizeX = boundingBox.SizeX - 2 * padding.x;
                double sizeY = boundingBox.SizeY - 2 * padding.y;
                // A cell smaller than twice the padding on either axis gets no shapes.
                if (sizeY < 0 || sizeX < 0)
                {
                    continue;
                }

                if (profile.Concentric)
                {
                    for (int i = 0; i < count; i++)
                    {
                        // Radii grow evenly up to the largest; with Count 3, Scale 1 and a padded
                        // cell of 6 by 4, the radii are about 0.67, 1.33 and 2.
                        double radius = Math.Min(sizeX, sizeY) / 2 * profile.Scale * (i + 1) / profile.Count;
                        double x = boundingBox.X + padding.x + sizeX * 0.5;
                        // comparer is reused here as the center Y, measured down from the cell's
                        // top edge; row grouping is finished by this point.
                        comparer = boundingBox.Y + boundingBox.SizeY - padding.y - sizeY * 0.5;
                        addCircle(new dvec3(x, comparer, boundingBox.Z), radius);
                    }
                }
                else
                {
                    // The padded cell is split into Count equal parts per axis; each radius is
                    // half the smaller part side times Scale, and shapes are emitted row by row
                    // from the top, left to right within a row.
                    sizeX = sizeX / count;
                    sizeY = sizeY / count;
                    double radius = Math.Min(sizeX, sizeY) / 2 * profile.Scale;
                    for (int yCount = 0; yCount < count; yCount++)
                    {
                        comparer = boundingBox.Y + boundingBox.SizeY - padding.y - sizeY * (yCount + 0.5);
                        for (int xCount = 0; xCount < count; xCount++)
                        {
                            double x = boundingBox.X + padding.x + sizeX * (xCount + 0.5);
                            addCircle(new dvec3(x, comparer, boundingBox.Z), radius);
                        }
                    }
                }
            }

            return paths;

            void addCircle(dvec3 center, double radius)
            {
                var circle = PathFactory(false);
                // Roundness at or near 1 gives a full circle: one 2π arc around the center,
                // starting at its right-most point.
                if (profile.Roundness >= 1 - _delta)
                {
                    circle.Location = center + new dvec3(radius, 0, 0);
                    circle.ArcTo(2 * Math.PI, center, false);
                }
                else if (profile.Roundness < _delta)
                {
                    // Roundness near 0 gives a square with half-side radius, drawn from the
                    // top-right corner (center plus (r, r)) through the other three corners and
                    // back.
                    circle.Location = center - radius * new dvec3(-1, -1, 0);
                    circle.PolyLineTo(new List<dvec3>
                    {
                        center - radius * new dvec3(1, -1, 0),
                        center - radius * new dvec3(1, 1, 0),
                        center - radius * new dvec3(-1, 1, 0),
                        center - radius * new dvec3(-1, -1, 0),
                    });
                }
                else
                {
                    // Straight edges span twice the distance and the quarter arcs have radius
                    // Roundness times radius; with Roundness 0.25 and radius 4, distance is 3,
                    // each edge is 6 long and each corner arc has radius 1.
                    double distance = (1 - profile.Roundness) * radius;
                    circle.Location = center + new dvec3(-distance, -radius, 0);
                    circle.LineTo(center + new dvec3(+distance, -radius, 0));
                    circle.ArcTo(Math.PI / 2, center + new dvec3(distance, -distance, 0), false);
                    circle.LineTo(center + new dvec3(radius, +distance, 0));
                    circle.ArcTo(Math.PI / 2, center + new dvec3(distance, distance, 0), false);
                    circle.LineTo(center + new dvec3(-distance, +radius, 0));
                    circle.ArcTo(Math.PI / 2, center + new dvec3(-distance, distance, 0), false);
                    circle.LineTo(center + new dvec3(-radius, -distance, 0));
                    circle.ArcTo(Math.PI / 2, center + new dvec3(-distance, -distance, 0), false);
                }
                circles.Add(circle);
            }
        }
    }
}
