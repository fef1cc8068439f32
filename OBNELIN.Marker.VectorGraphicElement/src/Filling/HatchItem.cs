namespace OBNELIN.Marker.VectorGraphicElement.Filling
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;

    using GlmSharp;

    /// <summary>The hatch item.</summary>
    public class HatchItem
    {
        #region Fields

        /// <summary>
        /// The dash dot space pairs.
        /// </summary>
        private List<double> dashDotSpacePairs = new List<double>();

        #endregion

        #region Public Properties

        /// <summary>Gets or sets the angle.</summary>
        public double Angle { get; set; }

        /// <summary>Gets or sets the origin.</summary>
        public dvec2 Origin { get; set; }

        /// <summary>
        /// Gets the offset.
        /// </summary>
        public double Offset { get; private set; }

        /// <summary>Gets or sets the displacement.</summary>
        public dvec2 Displacement { get; set; }

        ///<summary>
        /// A sequence of numbers where the odd numbered items will be the plot distance and the even numbered items will be the distance
        ///to ignore.
        /// Positive numbers will vertical line distance and negative numbers will be horizontal distance.
        /// IMPORTANT: Set all distances to be postive amounts. They will internally be set to negative based on the positive item position at 1, 3, 5, etc.
        ///</summary>
        public List<double> DashDotSpacePairs
        {
            get
            {
                return this.dashDotSpacePairs;
            }

            set
            {
                // Replacing the list leaves Offset unchanged.
                this.dashDotSpacePairs = value;
            }
        }

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="HatchItem"/> class.
        /// </summary>
        /// <param name="angle">The angle.</param>
        /// <param name="originX">The origin x.</param>
        /// <param name="originY">The origin y.</param>
        /// <param name="deltaX">The delta x.</param>
        /// <param name="deltaY">The delta y.</param>
        public HatchItem(double angle, double originX, double originY, double deltaX, double deltaY)
        {
            // No pattern is given, so the list stays empty and Offset stays zero.
            this.Offset = 0;
            this.Angle = angle;
            this.Origin = new dvec2(originX, originY);
            this.Displacement = new dvec2(deltaX, deltaY);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="HatchItem"/> class.
        /// </summary>
        /// <param name="angle">The angle.</param>
        /// <param name="originX">The origin x.</param>
        /// <param name="originY">The origin y.</param>
        /// <param name="deltaX">The delta x.</param>
        /// <param name="deltaY">The delta y.</param>
        /// <param name="dashDotSpacePairs">
        ///     A sequence of numbers where the odd numbered items will be the plot distance and the even numbered items
        ///     will be the distance to ignore. Positive numbers will vertical line distance and negative numbers will be horizontal
        ///     distance.
        ///     * Set all distances to be postive amounts. They will internally be set to negative based on the positive item position at 1, 3, 5,
        ///     etc.
        /// </param>
        public HatchItem(double angle, double originX, double originY, double deltaX, double deltaY, List<double> dashDotSpacePairs)
        {
            this.Angle = angle;
            this.Origin = new dvec2(originX, originY);
            this.Displacement = new dvec2(deltaX, deltaY);
            // The caller's list is stored by reference, not copied. A null list throws in the loop
            // below.
            this.DashDotSpacePairs = dashDotSpacePairs;
            this.Offset = 0;
            // Offset is computed only here. Later edits to DashDotSpacePairs do not update it.
            foreach (double item in this.DashDotSpacePairs)
            {
                this.Offset += Math.Abs(item);
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="HatchItem"/> class.
        /// </summary>
        /// <param name="line">The line.</param>
        public HatchItem(string line)
        {
            // The field initializer has already created an empty list, and parsing appends to it.
            // A null line throws before parsing.
            if (!this.SetHatchItemFromLine(line))
            {
                throw new ArgumentException("HatchItem(line): Unable to parse line: " + line);
            }
        }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// The are similar.
        /// </summary>
        /// <param name="item1">
        /// The item 1.
        /// </param>
        /// <param name="item2">
        /// The item 2.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        public static bool AreSimilar(HatchItem item1, HatchItem item2)
        {
            // Origin and Offset are not compared, so items that differ only in origin count as
            // similar. The doubles are compared exactly.
            if ((item1.Angle != item2.Angle) || (item1.Displacement != item2.Displacement)
                || (item1.DashDotSpacePairs.Count != item2.DashDotSpacePairs.Count))
            {
                return false;
            }

            for (int j = 0; j < item1.DashDotSpacePairs.Count; j++)
            {
                if (item1.DashDotSpacePairs[j] != item2.DashDotSpacePairs[j])
                {
                    return false;
                }
            }

            return true;
        }

        #endregion

        #region Methods

        /// <summary>
        /// The to string.
        /// </summary>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        public override string ToString()
        {
            // Writes the same invariant-culture, comma-separated layout that SetHatchItemFromLine
            // parses. The angle may differ in its last digits after a round trip.
            string s = string.Format(
                CultureInfo.InvariantCulture,
                "{0}, {1}, {2}, {3}, {4}",
                (this.Angle * 180 / Math.PI),
                this.Origin.x,
                this.Origin.y,
                this.Displacement.x,
                this.Displacement.y);

            // Entries are written two at a time, so the list must hold an even count or the read
            // at j + 1 goes out of range.
            for (int j = 0; j < this.DashDotSpacePairs.Count; j += 2)
            {
                s += string.Format(
                    CultureInfo.InvariantCulture,
                    ", {0}, {1}",
                    this.DashDotSpacePairs[j],
                    this.DashDotSpacePairs[j + 1]);
            }

            return s;
        }

        /// <summary>
        /// The set hatch item from line.
        /// </summary>
        /// <param name="line">
        /// The line.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        private bool SetHatchItemFromLine(string line)
        {
            string[] varr = line.Split(',');
            int maxIndex = varr.GetUpperBound(0);
            // Five header fields (angle, origin x and y, displacement x and y) must be followed by
            // whole plot/skip pairs, so the field count must be odd and at least five.
            // "45,0,0,0,1" (upper bound 4) passes with no pairs; "45,0,0,0,1,2" (upper bound 5) is
            // rejected.
            if ((maxIndex < 4) || ((maxIndex % 2) != 0))
            {
                return false; // For some reason, either too few items or we have odd numbers and not paired numbers
            }

            // The text holds the angle in degrees and the item stores radians, so 90 becomes PI /
            // 2. ToString converts it back to degrees.
            this.Angle = Math.PI * Convert.ToDouble(varr[0], CultureInfo.InvariantCulture) / 180.0;
            this.Origin = new dvec2(Convert.ToDouble(varr[1], CultureInfo.InvariantCulture), Convert.ToDouble(varr[2], CultureInfo.InvariantCulture));
            this.Displacement = new dvec2(Convert.ToDouble(varr[3], CultureInfo.InvariantCulture), Convert.ToDouble(varr[4], CultureInfo.InvariantCulture));
            this.Offset = 0;
            for (int j = 5; j <= maxIndex; j += 2)
            {
                // Get Pairs of plot strokes and skipped distances from line
                double plot = Convert.ToDouble(varr[j], CultureInfo.InvariantCulture);
                double skip = Convert.ToDouble(varr[j + 1], CultureInfo.InvariantCulture);
                this.DashDotSpacePairs.Add(plot);
                this.DashDotSpacePairs.Add(skip);
                // Offset is the total pattern length, the sum of absolute entries. For example,
                // 0.5 and -0.25 give 0.75.
                this.Offset += Math.Abs(plot);
                this.Offset += Math.Abs(skip);
            }

            return true;
        }

        #endregion
    }
}
