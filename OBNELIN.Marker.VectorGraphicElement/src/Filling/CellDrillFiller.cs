/*
 * Places drill points, each a laser-on action at one spot, in a Points by Points grid inside each
 * closed single-command path after padding. All points are then sorted from the highest Y down.
 * With Bidirectional, points that share a Y are grouped into rows that alternate between
 * left-to-right and right-to-left. The result is one list that holds every point.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Clipper2Lib;

using GlmSharp;

namespace OBNELIN.Marker.VectorGraphicElement.Filling
{
    internal class CellDrillFiller : BaseFiller
    {
        private const double _delta = 1e-6;

        protected override IList<IList<VectorGraphicPath>> DoExecute(IList<VectorGraphicPath> commands, BaseFillingProfile baseFillingProfile, dmat4 transformation, int sequenceCount, int sequenceOffset, Cuboid referenceMask, bool shouldMultiThread)
        {
            var drills = new List<VectorGraphicPath>();
            CellDrillFillingProfile profile = (CellDrillFillingProfile)baseFillingProfile;
            dvec2 scale = Utils.GetScaleAbs(transformation);
            dvec2 padding = profile.Padding / scale;
            foreach (var command in commands)
            {
                if ((command.Location - command.EndPoint).Length > _delta || command.Commands.Count != 1)
                {
                    continue;
                }

                Cuboid boundingBox = command.GetBoundingBox();
                // Each padded cell is split into Points equal parts per axis, with a point at the
                // center of each part; a 4 by 4 cell with no padding and Points 2 gets points at
                // offsets 1 and 3.
                double sizeX = (boundingBox.SizeX - 2 * padding.x) / profile.Points;
                double sizeY = (boundingBox.SizeY - 2 * padding.y) / profile.Points;
                // A negative size means the padding is larger than the cell, so the cell is
                // skipped.
                if (sizeY < 0 || sizeX < 0)
                {
                    continue;
                }

                for (int yCount = 0; yCount < profile.Points; yCount++)
                {
                    double y = boundingBox.Y + boundingBox.SizeY - padding.y - sizeY * (yCount + 0.5);
                    for (int xCount = 0; xCount < profile.Points; xCount++)
                    {
                        double x = boundingBox.X + padding.x + sizeX * (xCount + 0.5);
                        var drill = PathFactory(false);
                        drill.Location = new dvec3(x, y, boundingBox.Z);
                        drill.LaserOn(profile.Pulses, profile.Time, profile.LaserOnMode);
                        drills.Add(drill);
                    }
                }
            }

            // Sorting by descending Y puts the top row first; OrderBy is stable, so points that
            // share a Y keep their creation order.
            drills = drills.OrderBy(x => -x.Location.y).ToList();
            if (!profile.Bidirectional)
            {
                IList<IList<VectorGraphicPath>> pr = new List<IList<VectorGraphicPath>>();
                pr.Add((IList<VectorGraphicPath>)drills);
                return pr;
            }

            var invertedPaths = new List<VectorGraphicPath>();
            // invert starts true and flips before the first row, so the first row runs left to
            // right and later rows alternate.
            bool invert = true;
            double comparer = double.MaxValue;
            var cellLine = new List<VectorGraphicPath>();
            for (int i = 0; i < drills.Count; i++)
            {
                if (Math.Abs(comparer - drills[i].Location.y) > _delta)
                {
                    EvaluateLine();
                    cellLine.Clear();
                    invert = !invert;
                    comparer = drills[i].Location.y;
                }

                cellLine.Add(drills[i]);
            }

            // Flushes the last row, which the loop never closes.
            EvaluateLine();
            IList<IList<VectorGraphicPath>> p = new List<IList<VectorGraphicPath>>();
            p.Add((IList<VectorGraphicPath>)invertedPaths);
            return p;

            void EvaluateLine()
            {
                if (invert)
                {
                    invertedPaths.AddRange(cellLine.OrderBy(x => -x.Location.x));
                }
                else
                {
                    invertedPaths.AddRange(cellLine.OrderBy(x => x.Location.x));
                }
            }
        }
    }
}
