/*
 * Replaces each layer's single-segment horizontal and vertical polylines with straight paths drawn
 * by dashed pens, whose patterns reproduce the original dashes and gaps. SortXY sorts a layer's
 * one-segment polylines into horizontal and vertical sets and sets all other commands aside. It
 * then clears the layer and passes each set to SetLines, which splits it into lines and into runs
 * of equal dash and gap. SetLine turns each run into a dash/gap pattern and offset, reuses or
 * creates a pen in the shared PenSet, and adds one path spanning the run. The set-aside commands
 * are re-added last, and the patterns, vectorGraphicLayer and newPath fields are working state
 * that SortXY must set before the other methods run.
 */
using GlmSharp;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OBNELIN.Marker.SolarWaferPlugin
{
    internal class DashedLineOptimizer
    {
        /// <summary>
        /// Default for minRepetition: a line with more than two segments but fewer than this is
        /// turned into one pattern covering the whole line.
        /// </summary>
        const int minimumPatternRepetition = 8;

        internal DashedLineOptimizer(PenSet penSet, int digits, bool entireLineAsPattern)
        {
            this.penSet = penSet;
            this.digits = digits;
            // Tolerance derived from digits, e.g. digits 3 gives 0.001; this replaces the 0.1
            // field initializer, which runs before the constructor body.
            Delta = Math.Pow(10, -digits);
            // With entireLineAsPattern, every line of more than two segments is merged into a
            // single whole-line pattern, since no segment count reaches Int32.MaxValue.
            minRepetition = entireLineAsPattern ? Int32.MaxValue : minimumPatternRepetition;
        }

        readonly PenSet penSet;
        readonly int digits;

        /// <summary>
        /// Used when detecting whether segments lie on the same line and when calculating if pattern lengths and offsets differ by less than Delta.
        /// </summary>
        readonly double Delta = 0.1;

        /// <summary>
        /// Used for calculating if close approximations of horizontal and vertical angles can be considered ones.
        /// </summary>
        readonly double AngleDelta = 0.01;

        /// <summary>
        /// Minimum number of segments in a list of line segments so that this list can be considered pattern in its own right.
        /// </summary>
        readonly int minRepetition;

        VectorGraphicLayer vectorGraphicLayer;
        /// <summary>
        /// Holds the last path added; when set-aside commands are re-added, they may be appended to
        /// it.
        /// </summary>
        VectorGraphicPath newPath;

        /// <summary>
        /// List of patterns consisting of list of dash length and gap length pairs.
        /// </summary>
        List<(List<double> pattern, double offset)> patterns;

        internal void SortXY(IList<VectorGraphicLayer> layers)
        {
            // Reset once per call but shared by all layers and both directions, so equal dashes
            // anywhere map to the same pen; pattern index i belongs to pen i + 2, and pen 1 is
            // kept for runs without a pattern.
            patterns = new List<(List<double> pattern, double offset)>();

            foreach (VectorGraphicLayer layer in layers)
            {
                vectorGraphicLayer = layer;
                newPath = null;

                // One-segment polylines along an axis are collected with their endpoints ordered;
                // every other command keeps its original order in commands.
                List<Tuple<dvec3, dvec3>> xSegments = new List<Tuple<dvec3, dvec3>>();
                List<Tuple<dvec3, dvec3>> ySegments = new List<Tuple<dvec3, dvec3>>();
                List<BaseMetafileCommand> commands = new List<BaseMetafileCommand>();

                double right = Math.PI / 2;

                foreach (VectorGraphicPath path in layer.Paths)
                {
                    foreach (BaseMetafileCommand com in path.Commands)
                    {
                        if (com is PolyLineMetafileCommand polyLine)
                        {
                            if (polyLine.PointCount == 1)
                            {
                                dvec3 start = polyLine.SegmentEndPointPair.Item1;
                                dvec3 end = polyLine.SegmentEndPointPair.Item2;
                                double angle = (end - start).xy.Angle;
                                // Only negative angles beyond the tolerance move up by 2π, so
                                // small negative angles still compare with 0 and downward
                                // directions compare with 3π/2.
                                if (angle < -AngleDelta)
                                {
                                    angle += 2.0 * Math.PI;
                                }
                                if (angle > 2.0 * Math.PI - AngleDelta)
                                {
                                    angle -= 2.0 * Math.PI;
                                }
                                if (Math.Abs(angle) < AngleDelta)
                                {
                                    xSegments.Add(new Tuple<dvec3, dvec3>(start, end));
                                }
                                else if (Math.Abs(angle - 2.0 * right) < AngleDelta)
                                {
                                    // Leftward segments are stored reversed, so every horizontal
                                    // segment runs from smaller to larger x.
                                    xSegments.Add(new Tuple<dvec3, dvec3>(end, start));
                                }
                                else if (Math.Abs(angle - right) < AngleDelta)
                                {
                                    ySegments.Add(new Tuple<dvec3, dvec3>(start, end));
                                }
                                else if (Math.Abs(angle - 3.0 * right) < AngleDelta)
                                {
                                    // Downward segments are stored reversed, so every vertical
                                    // segment runs upward.
                                    ySegments.Add(new Tuple<dvec3, dvec3>(end, start));
                                }
                                else
                                {
                                    commands.Add(polyLine);
                                }
                            }
                            else
                            {
                                commands.Add(polyLine);
                            }
                        }
                        else
                        {
                            commands.Add(com);
                        }
                    }
                }

                // Rows are taken from the top down and left to right within a row, columns from
                // the left and bottom to top; rounding to digits keeps tiny coordinate noise from
                // splitting one row or column.
                List<Tuple<dvec3, dvec3>> sortedXSegments = xSegments.OrderBy(c => -Math.Round(c.Item1.y, digits)).ThenBy(c => Math.Round(c.Item1.x, digits)).ToList();
                List<Tuple<dvec3, dvec3>> sortedYSegments = ySegments.OrderBy(c => Math.Round(c.Item1.x, digits)).ThenBy(c => Math.Round(c.Item1.y, digits)).ToList();

                // Delete path on VectorGraphicLayer
                int count = vectorGraphicLayer.Paths.Count;
                // Removing index 0 count times empties the layer, so from here on the collected
                // segments and commands are the layer's only content.
                for (int i = 0; i < count; i++)
                {
                    vectorGraphicLayer.RemovePath(0, true);
                }

                if (sortedXSegments.Any())
                {
                    SetLines(sortedXSegments);
                }

                if (sortedYSegments.Any())
                {
                    SetLines(sortedYSegments, false);
                }

                foreach (BaseMetafileCommand com in commands)
                {
                    // A command joins the current path only if it starts where the layer currently
                    // ends; otherwise a new path is opened at its start point.
                    if (newPath == null || vectorGraphicLayer.EndPoint != com.SegmentEndPointPair.Item1)
                    {
                        newPath = vectorGraphicLayer.AddPath(com.SegmentEndPointPair.Item1, false, false);
                    }
                    newPath.InsertMetafileCommand(newPath.Commands.Count, com);
                }
            }
        }

        /// <summary>
        /// Splits the sorted segments into lines (rows when byY, columns otherwise) and each line
        /// into runs of consecutive segments with equal length and spacing, then passes every
        /// finished line to SetLine.
        /// </summary>
        private void SetLines(List<Tuple<dvec3, dvec3>> a, bool byY = true)
        {
            dvec3? lastEnd = null;
            
            List<Tuple<dvec3, dvec3>> pair = new List<Tuple<dvec3, dvec3>>();
            List<List<Tuple<dvec3, dvec3>>> outside = new List<List<Tuple<dvec3, dvec3>>>(1) { pair };
            // Flips at each new line, so consecutive lines are emitted in alternating directions;
            // horizontal sets start in stored order and vertical sets start reversed.
            bool normal = !byY;
            double lastDistance = Double.MaxValue;
            double lastLength = 0;
            for (int i = 0; i < a.Count; i++)
            {
                Tuple<dvec3, dvec3> current = a[i];
                double currentLength = (current.Item2 - current.Item1).xy.Length;
                if (lastEnd != null)
                {
                    // A line ends when the segment's y (x for columns) differs from the previous
                    // end by more than Delta; for columns dist has the same sign for every gap,
                    // and only differences between gaps are compared.
                    bool isLineEnd = (byY ? Math.Abs(current.Item2.y - lastEnd.Value.y) > Delta : Math.Abs(current.Item2.x - lastEnd.Value.x) > Delta);
                    double dist = byY ? current.Item1.x - lastEnd.Value.x : lastEnd.Value.y - current.Item1.y;
                    if (isLineEnd)
                    {
                        // lastDistance becomes MaxValue, so the first gap of the new line is not
                        // compared with the last gap of the old one.
                        dist = Double.MaxValue;
                        SetLine(outside, normal, byY);
                        normal = !normal;
                        pair = new List<Tuple<dvec3, dvec3>>();
                        outside = new List<List<Tuple<dvec3, dvec3>>>(1) { pair };
                    }
                    else if (Math.Abs(currentLength - lastLength) > Delta ||
                        lastDistance != Double.MaxValue && Math.Abs(dist - lastDistance) > Delta)
                    {
                        // Example: a row [0,1],[2,3],[4,5],[6,8] has lengths 1,1,1,2, so at the
                        // fourth segment the runs become [0..5] and [6,8]. A run of one segment is
                        // never closed, so a mismatching segment joins it instead.
                        if (pair.Count > 1)
                        {
                            pair = new List<Tuple<dvec3, dvec3>>();
                            outside.Add(pair);
                        }
                    }
                    lastDistance = dist;
                }

                pair.Add(current);
                lastEnd = current.Item2;
                lastLength = currentLength;
            }

            SetLine(outside, normal, byY);
            vectorGraphicLayer.AddPath(dvec3.Zero, false, false);
        }

        private void SetLine(List<List<Tuple<dvec3, dvec3>>> outside, bool normal, bool byY)
        {
            int countPath = outside.Sum(c => c.Count);

            // Lines of 3 to minRepetition − 1 segments become one path whose pattern lists every
            // dash and gap, while lines of one or two segments and longer lines are emitted run by
            // run. With the default of 8, a 5-segment row gives one path and a 10-segment row
            // gives one path per run.
            if (countPath < minRepetition && countPath > 2)
            {
                List<Tuple<dvec3, dvec3>> oneLongPath = new List<Tuple<dvec3, dvec3>>();
                for (int i = 0; i < outside.Count; i++)
                {
                    oneLongPath.AddRange(outside[i]);
                }
                SetLine(oneLongPath, normal, byY, true);
            }
            else
            {
                for (int i = 0; i < outside.Count; i++)
                {
                    // When the line is reversed, its runs are emitted in reverse order as well, so
                    // the output follows the reversed direction.
                    int o = normal ? outside.Count - 1 - i : i;
                    SetLine(outside[o], normal, byY, false);
                }
            }
        }

        /// <summary>
        /// Replaces a run with one straight path from its first start to its last end and picks the
        /// path's pen from the dash lengths and gaps along the axis.
        /// </summary>
        private void SetLine(List<Tuple<dvec3, dvec3>> a, bool normal, bool byY, bool AllInOnePath)
        {
            List<Tuple<dvec3, dvec3>> editedA = new List<Tuple<dvec3, dvec3>>();
            // When normal, the segments are taken in reverse order with each endpoint pair
            // swapped, so the run is drawn the opposite way; otherwise a itself is used.
            if (!normal)
            {
                editedA = a;
            }
            else
            {
                int i = a.Count;
                while (--i >= 0)
                {
                    editedA.Add(new Tuple<dvec3, dvec3>(a[i].Item2, a[i].Item1));
                }
            }

            // d alternates each dash with the gap after it, so n segments give 2(n − 1) values and
            // the last dash is left out: x ranges [0,2],[3,5],[6,8] give d = 2,1,2,1.
            List<double> d = new List<double>();
            for (int i = 1; i < editedA.Count; i++)
            {
                d.Add(Math.Abs(byY ?
                    editedA[i - 1].Item2.x - editedA[i - 1].Item1.x :
                    editedA[i - 1].Item2.y - editedA[i - 1].Item1.y));
                d.Add(Math.Abs(byY ?
                    editedA[i].Item1.x - editedA[i - 1].Item2.x :
                    editedA[i].Item1.y - editedA[i - 1].Item2.y));
            }

            List<double> patternContainig = new List<double>();

            int penNumber = 1;

            if (AllInOnePath)
            {
                // patternContainig is the same list as d, so adding the last dash here also
                // extends d; since the first entry is d[0], the offset below becomes 0.
                patternContainig = d;
                patternContainig.Add(Math.Abs(byY ?
                    editedA.Last().Item2.x - editedA.Last().Item1.x :
                    editedA.Last().Item2.y - editedA.Last().Item1.y));
            }
            else if (d.Count > 1)
            {
                List<double> d1 = new List<double>();
                List<double> d2 = new List<double>();
                // Longer runs skip their first pairs: 2 segments start at pair 0, 3 or 4 segments
                // at pair 1, and 5 or more at pair 2. Because d.Count is even and at least 2, the
                // loop accepts at least one pair, so the averages never see an empty list.
                int offset = d.Count < 4 ? 0 : d.Count < 7 ? 2 : 4;
                for (int i = offset; i < d.Count - 1; i += 2) // starts at index 'offset' so that a line with a start-up pattern can be recognized
                {
                    if ((d1.Any() && (d[i] > 1.01 * d1.Last() || d[i] < 0.99 * d1.Last())) ||
                        (d2.Any() && (d[i + 1] > 1.10 * d2.Last() || d[i + 1] < 0.90 * d2.Last()))) // 1% deviation is tolerated for the first, and 10% for the second
                    {
                        break; // only consecutive matching patterns in line are averaged without allowing this pattern to change
                    }
                    else
                    {
                        d1.Add(d[i]);
                        d2.Add(d[i + 1]);
                    }
                }
                patternContainig.Add(d1.Average());
                patternContainig.Add(d2.Average());
            }

            // A single-segment run has no gaps and leaves the pattern empty, so it keeps pen 1.
            if (patternContainig.Count > 0)
            {
                // Example: for d = 3,1,2,1,2,1,2,1 the pairs from index 4 give pattern 2,1 and
                // offset |3 − 2| = 1; a difference under Delta counts as 0.
                double offset = Math.Abs(d[0] - patternContainig[0]) < Delta ? 0 : Math.Abs(d[0] - patternContainig[0]);


                // An existing pattern is reused only if it has the same number of entries, every
                // entry lies within Delta and the offset lies within Delta.
                for (int i = 0; i < patterns.Count; i++)
                {
                    var (pattern, off) = patterns[i];
                    if (pattern.Count == patternContainig.Count)
                    {
                        if (!pattern.Zip(patternContainig, (c, c1) => Math.Abs(c - c1) > Delta).Any(c => c) &&
                                Math.Abs(off - offset) < Delta)
                        {
                            penNumber = i + 2;
                            break;
                        }
                    }
                }

                if (penNumber == 1)
                {
                    patterns.Add(new ValueTuple<List<double>, double>(patternContainig, offset));

                    // Count + 1 equals the new index plus 2, which matches the lookup above; the
                    // pen is created if missing, and its dash settings are overwritten in either
                    // case.
                    penNumber = patterns.Count + 1;

                    if (!penSet.PenMap.ContainsKey(penNumber))
                    {
                        MarkerPen mp = new MarkerPen();
                        penSet.AddPen(penNumber, mp);
                    }
                    // The suffix is Y for row-grouped (horizontal) sets and X for column-grouped
                    // (vertical) ones.
                    penSet.PenMap[penNumber].Name = "PenSet_DashedPen" + (byY ? "Y" : "X");
                    penSet.PenMap[penNumber].DashedLine = true;
                    penSet.PenMap[penNumber].DashedLinePattern = patternContainig;
                    penSet.PenMap[penNumber].DashedLineOffset = offset;
                }
            }

            // One line spans the whole run, and the original gaps come back through the pen's dash
            // pattern; editedA is never empty, since each run holds at least one segment.
            newPath = vectorGraphicLayer.AddPath(editedA[0].Item1, false, false);
            newPath.PenNumber = penNumber;
            newPath.LineTo(editedA.Last().Item2);
        }
    }
}
