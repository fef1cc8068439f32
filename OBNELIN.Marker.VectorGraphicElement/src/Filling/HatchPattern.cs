namespace OBNELIN.Marker.VectorGraphicElement.Filling
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text.RegularExpressions;

    using Clipper2Lib;

    using GlmSharp;

    using CLIPtype = Clipper2Lib.ClipType;
    using IntPoint = Clipper2Lib.Point64;
    using PFtype = Clipper2Lib.FillRule;
    using PlotPath = Clipper2Lib.Path64;
    using PlotPaths = Clipper2Lib.Paths64;
    using POLYtype = Clipper2Lib.PathType;
    using RectType = Clipper2Lib.Rect64;

    /// <summary>The hatch pattern.</summary>
    public class HatchPattern
    {
        #region Fields

        /// <summary>
        /// The hatch line items.
        /// </summary>
        private readonly List<HatchItem> hatchLineItems = new List<HatchItem>();

        /// <summary>
        ///     The pattern scaling factor for all items in the pattern
        ///     will be set to this amount. This number is normally used to scale a .25" tall pattern to a larger size when
        ///     applied to a shape that is significantly bigger - 1000" x 1000".
        /// </summary>
        private double scaleFactor = 1.0E06;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="HatchPattern"/> class.
        /// </summary>
        /// <param name="filename">
        /// The filename.
        /// </param>
        public HatchPattern(string filename = null)
        {
            if (filename != null)
            {
                this.LoadPatternFromFile(filename);
            }
        }

        #endregion

        #region Public Properties

        /// <summary>Gets the file name.</summary>
        public string FileName { get; private set; }

        /// <summary>Gets the count.</summary>
        public int Count => this.hatchLineItems.Count;

        /// <summary>Gets or sets the scale factor.</summary>
        public double ScaleFactor
        {
            get
            {
                return this.scaleFactor;
            }

            set
            {
                this.scaleFactor = value;
            }
        }

        /// <summary>Gets the pattern name.</summary>
        public string PatternName { get; private set; }

        /// <summary>Gets the pattern description.</summary>
        public string PatternDescription { get; private set; }

        #endregion

        #region Public methods

        /// <summary>
        /// Converts the hatch pattern to be repeated horizontally and vertically across the cuboid provided using the pattern size provided.
        /// It uses the displacement values for each line to move it horizontally and vertically to fit in the box from edge to edge (inclusive).
        /// </summary>
        /// <param name="contourBBox">The contour BBox.</param>
        /// <param name="patternSize">The pattern size.</param>
        /// <returns>The <see cref="PlotPaths"/></returns>
        public PlotPaths ToDisplacedPaths(RectType contourBBox, dvec2 patternSize)
        {
            double wFactor = 1;
            double hFactor = 1;

            // Need to scale ALL HatchItems up to their final size
            RectType scaleBbox = this.GetPathsBBox(this.ToPaths(this.ScaleFactor));
            IntPoint scalePatternXY = new IntPoint(scaleBbox.right - scaleBbox.left, scaleBbox.bottom - scaleBbox.top);
            double wRatio = patternSize.x / scalePatternXY.X;
            double hRatio = patternSize.y / scalePatternXY.Y;
            double ratio = Math.Min(wRatio, hRatio);
            PlotPaths scaledUpPaths = this.ToPaths(this.ScaleFactor * ratio);

            RectType scaledPatternBbox = this.GetPathsBBox(scaledUpPaths);
            IntPoint scaledPatternXY = new IntPoint(scaledPatternBbox.right - scaledPatternBbox.left, scaledPatternBbox.bottom - scaledPatternBbox.top);

            // This draws the hatch pattern from bottom to top, left to right vertical lines
            PlotPaths hatchPaths = new PlotPaths();
            for (long hi = contourBBox.left; hi <= contourBBox.right; hi += (long)(scaledPatternXY.X * wFactor))
            {
                for (long vi = contourBBox.top; vi <= contourBBox.bottom; vi += (long)(scaledPatternXY.Y * hFactor))
                {
                    hatchPaths.AddRange(this.TranslatePath(scaledUpPaths, new IntPoint(hi, vi)));
                    if ((long)(scaledPatternXY.Y * hFactor) <= 0)
                    {
                        break;
                    }
                }

                if ((long)(scaledPatternXY.X * wFactor) <= 0)
                {
                    break;
                }
            }

            return hatchPaths;
        }

        /// <summary>
        /// Converts the HatchPattern to PlotPaths.
        /// </summary>
        /// <param name="scaleFactor">The scale factor.</param>
        /// <returns>The <see cref="PlotPaths"/>.</returns>
        /// <exception cref="ApplicationException">
        /// </exception>
        public PlotPaths ToPaths(double scaleFactor)
        {
            PlotPaths paths = new PlotPaths();

            foreach (HatchItem item in this.hatchLineItems)
            {
                if (item.DashDotSpacePairs.Count == 0)
                {
                    throw new ApplicationException(
                        "Hatch Pattern Line item must have numbers for plot and skip distances.");
                }

                paths.AddRange(this.ToPaths(item, scaleFactor, item.Origin));
            }

            return paths;
        }

        /// <summary>
        /// Converts the HatchPattern to PlotPaths.
        /// </summary>
        /// <param name="hatchItem">The hatch item.</param>
        /// <param name="scaleFactor">The scale factor.</param>
        /// <param name="origin">The origin.</param>
        /// <returns>The <see cref="PlotPaths"/>.</returns>
        public PlotPaths ToPaths(HatchItem hatchItem, double scaleFactor, dvec2 origin)
        {
            PlotPaths hatchPaths = new PlotPaths();
            PlotPath path = new PlotPath();

            dvec2 xyStart, origin1;
            origin1 = xyStart = new dvec2();

            // IMPORTANT NOTE: Had issues using pairs > 2.
            if (hatchItem.DashDotSpacePairs.Count != 2)
            {
                throw new ApplicationException(
                    "Hatch Pattern Line Item created a pattern of more than one plot and skip pair in the DashDotSpacePairs member array.");
            }

            bool nextIgnoresZeroDistance = false;
            foreach (double distance in hatchItem.DashDotSpacePairs)
            {
                if (distance > 0)
                {
                    path.Add(new IntPoint((long)(xyStart.x * scaleFactor), (long)(xyStart.y * scaleFactor)));
                    xyStart.x += distance;
                    path.Add(new IntPoint((long)(xyStart.x * scaleFactor), (long)(xyStart.y * scaleFactor)));
                }
                else if (distance < 0)
                {
                    // this should only be excecuted once for every two times a negative number is the first item in the paired numbers of DashDotSpacePairs
                    if (nextIgnoresZeroDistance)
                    {
                        // path from current position to position + delta
                        // Trying to get an OpenPath at that intersects properly, so a few options: +-distance, between +-distance, between +-distance*mag(pos)
                        path.Add(new IntPoint((long)((xyStart.x + (distance / 100)) * scaleFactor), (long)(xyStart.y * scaleFactor)));
                        path.Add(new IntPoint((long)((xyStart.x - (distance / 100)) * scaleFactor), (long)(xyStart.y * scaleFactor)));

                        nextIgnoresZeroDistance = false;
                    }

                    xyStart.x += -distance;
                }
                else
                {
                    // when number == 0 set value to be true to add path in next addition that is negative
                    nextIgnoresZeroDistance = true;
                }
            }

            if (path.Count > 0)
            {
                if (hatchItem.Angle != 0)
                {
                    double degAngle = 180 * hatchItem.Angle / Math.PI;
                    path = this.RotatePath(path, degAngle);
                }

                if (((origin != dvec2.NaN) && (origin.x != 0)) || (origin.y != 0))
                {
                    path = this.TranslatePath(path, new IntPoint((long)(origin.x * scaleFactor), (long)(origin.y * scaleFactor)));
                }

                hatchPaths.Add(path);
            }

            return hatchPaths;
        }

        /// <summary>
        /// The load pattern from file.
        /// </summary>
        /// <param name="fileName">
        /// The file name.
        /// </param>
        /// <exception cref="FileNotFoundException">
        /// </exception>
        public void LoadPatternFromFile(string fileName)
        {
            if ((fileName == null) || !File.Exists(fileName))
            {
                throw new FileNotFoundException("LoadPatternFromFile(): File has NOT been found: " + fileName);
            }

            this.FileName = fileName;
            StreamReader sr = new StreamReader(this.FileName);
            int itemCount = 0;
            bool descriptionFound = false;
            while (true)
            {
                string line = sr.ReadLine();
                if (line == null)
                {
                    break;
                }

                ++itemCount;

                line = Regex.Replace(line, @"[\=\s]+", string.Empty).Trim();

                if (string.IsNullOrEmpty(line))
                {
                    continue;
                }

                if (descriptionFound)
                {
                    HatchItem hatchItem = new HatchItem(line);
                    this.hatchLineItems.Add(hatchItem);
                }
                else
                {
                    if (!this.SetPatternFromLine(line))
                    {
                        throw new ApplicationException(
                            "LoadPatternFromFile(): Description of pattern NOT valid. Missing *");
                    }

                    descriptionFound = true;
                }
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// The set pattern from line.
        /// </summary>
        /// <param name="line">
        /// The line.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        private bool SetPatternFromLine(string line)
        {
            if (!line.StartsWith("*"))
            {
                return false;
            }

            string[] varr = line.Split(',');
            int maxIndex = varr.GetUpperBound(0);
            if (maxIndex < 0)
            {
                return false;
            }

            this.PatternName = varr[0].Substring(1);
            if (maxIndex < 1)
            {
                return true;
            }

            for (int j = 1; j <= maxIndex; j++)
            {
                this.PatternDescription += ((j < maxIndex) ? varr[j] + "," : varr[j]);
            }

            return true;
        }

        /// <summary>
        /// Gets the PathsBBox.
        /// </summary>
        /// <param name="paths">The PlotPaths to get BBox of.</param>
        /// <returns>The <see cref="RectType"/>.</returns>
        private RectType GetPathsBBox(PlotPaths paths)
        {
            RectType bbox = new RectType();
            bbox.top = bbox.left = long.MaxValue;
            bbox.right = bbox.bottom = long.MinValue;

            // walk all the points of each plotpath and get min and max x & y
            foreach (PlotPath path in paths)
            {
                foreach (IntPoint point in path)
                {
                    bbox.top = Math.Min(bbox.top, point.Y);
                    bbox.left = Math.Min(bbox.left, point.X);
                    bbox.right = Math.Max(bbox.right, point.X);
                    bbox.bottom = Math.Max(bbox.bottom, point.Y);
                }
            }

            return bbox;
        }

        /// <summary>
        /// The translate paths.
        /// </summary>
        /// <param name="paths">
        /// The paths.
        /// </param>
        /// <param name="delta">
        /// The delta.
        /// </param>
        /// <returns>
        /// The <see cref="PlotPaths" />.
        /// </returns>
        private PlotPaths TranslatePath(PlotPaths paths, IntPoint delta)
        {
            PlotPaths translatedPaths = new PlotPaths();
            foreach (PlotPath path in paths)
            {
                PlotPath translatedPath = this.TranslatePath(path, delta);
                translatedPaths.Add(translatedPath);
            }

            return translatedPaths;
        }

        /// <summary>
        /// Translates a path by the given delta amount.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="delta">The delta.</param>
        /// <returns>The translated <see cref="PlotPath"/>.</returns>
        private PlotPath TranslatePath(PlotPath path, IntPoint delta)
        {
            PlotPath translatedPath = new PlotPath();
            foreach (IntPoint point in path)
            {
                IntPoint translatedPoint;
                translatedPoint.X = point.X + delta.X;
                translatedPoint.Y = point.Y + delta.Y;
                translatedPath.Add(translatedPoint);
            }

            return translatedPath;
        }

        /// <summary>
        /// Rotates the given paths.
        /// </summary>
        /// <param name="paths">The paths.</param>
        /// <param name="angle">The angle.</param>
        /// <returns>The rotated <see cref="PlotPaths"/>.</returns>
        private PlotPaths RotatePaths(PlotPaths paths, double angle)
        {
            PlotPaths rotatedPaths = new PlotPaths();
            foreach (PlotPath path in paths)
            {
                PlotPath rotatedPath = this.RotatePath(path, angle);
                rotatedPaths.Add(rotatedPath);
            }

            return rotatedPaths;
        }

        /// <summary>
        /// Rotates the given path.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="angle">The angle.</param>
        /// <returns>The rotated <see cref="PlotPath"/>.</returns>
        private PlotPath RotatePath(PlotPath path, double angle)
        {
            PlotPath rotatedPath = new PlotPath();
            IntPoint xy;

            double angleRadians = angle * Math.PI / 180;
            double angleRadiansSin = Math.Sin(angleRadians);
            double angleRadiansCos = Math.Cos(angleRadians);

            for (int idx = 0; idx < path.Count; idx++)
            {
                IntPoint xxyy = path[idx];
                xy.X = (long)((xxyy.X * angleRadiansCos) - (xxyy.Y * angleRadiansSin));
                xy.Y = (long)((xxyy.Y * angleRadiansCos) + (xxyy.X * angleRadiansSin));
                rotatedPath.Add(xy);
            }

            return rotatedPath;
        }
        #endregion
    }
}
