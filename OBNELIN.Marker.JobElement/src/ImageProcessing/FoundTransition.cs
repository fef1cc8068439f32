/*
 * Extends a found line with the point where an edge transition was detected, gray-value statistics
 * around it and a scan position, and can produce a small cross marker at that point. The
 * constructors differ in what they fill. The dvec2 end-point and point-plus-angle constructors set
 * TransitionPoint, and the dvec3 pair sets only ScanPosition. The System.Drawing.Point pair sets
 * neither, leaving TransitionPoint at the zero vector and ScanPosition at 50. CloneDeep uses the
 * copy constructor, which copies every property declared here.
 */
using System.Drawing;
using GlmSharp;
using Point = System.Drawing.Point;

namespace OBNELIN.Marker.JobElement.ImageProcessing
{
    /// <summary>
    /// Represents a found edge through a <see cref="EdgeDetectionElement"/>
    /// </summary>
    public class FoundTransition : FoundLine, IFoundObject
    {
        public dvec3 TransitionPoint { get; set; }
        public int GrayValue { get; set; }
        public double AveGrayValue { get; set; }
        public int MinGrayValue { get; set; }
        public int MaxGrayValue { get; set; }
        /// <summary>
        /// Derived on each read, so it needs no copying; for example, min 40 and max 200 give 160.
        /// </summary>
        public int GrayValueRange => MaxGrayValue - MinGrayValue;
        public int ScanPosition { get; set; } = 50;

        public FoundTransition(dvec3 p1, dvec3 p2, dvec3 roiCenter, int scanPosition = 50) : base(p1, p2, roiCenter)
        {
            ScanPosition = scanPosition;
        }

        public FoundTransition(dvec2 p1, dvec2 p2, dvec2 transitionPoint, dvec3 roiCenter) : base(p1, p2, roiCenter)
        {
            TransitionPoint = new dvec3(transitionPoint, 0);
        }

        public FoundTransition(dvec3 p1, double angle, dvec3 roiCenter) : base(p1, angle, roiCenter)
        {
            TransitionPoint = p1;
        }

        public FoundTransition(Point p1, Point p2, dvec3 roiCenter) : base(p1, p2, roiCenter)
        {
        }

        public FoundTransition(FoundTransition other) : base(other)
        {
            TransitionPoint = other.TransitionPoint;
            ScanPosition = other.ScanPosition;
            GrayValue = other.GrayValue;
            AveGrayValue = other.AveGrayValue;
            MinGrayValue = other.MinGrayValue;
            MaxGrayValue = other.MaxGrayValue;
        }

        public override BaseFoundImageProcessingObject CloneDeep()
        {
            return new FoundTransition(this);
        }

        public string ObjectTypeTitle => Assets.GUIResources.FoTransitionTitle;

        /// <summary>
        /// Rounds each double end point from the dvec2 overload to the nearest whole pixel.
        /// </summary>
        public void GetTransitionPointCross(double size, out Point p1, out Point p2, out Point p3, out Point p4)
        {
            GetTransitionPointCross(size, out dvec2 p1d, out dvec2 p2d, out dvec2 p3d, out dvec2 p4d);
            p1 = new Point((int)System.Math.Round(p1d.x), (int)System.Math.Round(p1d.y));
            p2 = new Point((int)System.Math.Round(p2d.x), (int)System.Math.Round(p2d.y));
            p3 = new Point((int)System.Math.Round(p3d.x), (int)System.Math.Round(p3d.y));
            p4 = new Point((int)System.Math.Round(p4d.x), (int)System.Math.Round(p4d.y));
        }

        /// <summary>
        /// Returns two arms of length size crossing at TransitionPoint. p1 and p2 lie size/2 on
        /// either side along the direction from P2 to P1, and p3 and p4 lie size/2 on either side
        /// along a helper line built at Angle + π/2. For example, P1 (0, 0), P2 (20, 0),
        /// TransitionPoint (10, 0) and size 10 give p1 (5, 0) and p2 (15, 0).
        /// </summary>
        public void GetTransitionPointCross(double size, out dvec2 p1, out dvec2 p2, out dvec2 p3, out dvec2 p4)
        {
            dvec2 p1p2 = (P1 - P2).xy;
            dvec2 p1p2Normalized = p1p2 / p1p2.Length;
            p1 = TransitionPoint.xy + (p1p2Normalized * size / 2);
            p2 = TransitionPoint.xy - (p1p2Normalized * size / 2);
            // Only the helper line's two end points are used, for their direction, so its roi
            // center is passed as zero.
            FoundLine perpendicularLine = new FoundLine(TransitionPoint, Angle + (System.Math.PI / 2), dvec3.Zero);
            dvec2 perpendicularP1p2 = (perpendicularLine.P1 - perpendicularLine.P2).xy;
            p3 = TransitionPoint.xy + perpendicularP1p2.Normalized * size / 2;
            p4 = TransitionPoint.xy - perpendicularP1p2.Normalized * size / 2;
        }
    }
}
