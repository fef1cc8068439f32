/*
 * Describes a rectangular region of interest in workspace coordinates, with a size and a rotation
 * angle, and turns it into an axis-aligned tiling rectangle. GetTilingRectangle starts from the
 * unrotated corners around the centre. When Angle is non-zero, it rotates them about the centre
 * with OpenCV and takes their bounding box. CenterInScanFieldWorld is recomputed on each read as
 * the centre minus the scan field offset. Copy and Clone copy the stored properties.
 */
using GlmSharp;
using System;
using Emgu.CV;
using System.Drawing;
using Emgu.CV.CvEnum;
using Emgu.CV.Util;
using OBNELIN.Marker.Common;

namespace OBNELIN.Marker.CamerasPlugin
{
    public class WorkspaceRegion : ICloneable
    {
        //Roi Position in the workspace size
        public dvec3 CenterInWorkspaceWorld { get; set; } 
        //Size in mm of the Roi
        public dvec3 SizeWorld { get; set; }
        // Workspace Scanfield offset in world
        public dvec3 WorkspaceScanfieldOffset { get; set; }
        //Roi angle in degre
        public double Angle { get; set; }

        // ROI of the marking
        public dvec3 CenterInScanFieldWorld => CenterInWorkspaceWorld - WorkspaceScanfieldOffset;

        public WorkspaceRegion() { }
        /// <summary>
        /// The argument order differs from the property order: the scan field offset comes before
        /// the size.
        /// </summary>
        public WorkspaceRegion(dvec3 pointWrld, dvec3 pointScanOffset, dvec3 sizeWrld, double angle)
        {
            Angle = angle;
            CenterInWorkspaceWorld = pointWrld;
            WorkspaceScanfieldOffset = pointScanOffset;
            SizeWorld = sizeWrld;
        }

        /// <summary>
        /// Y grows upward here, so topLeft holds the larger y. Example: centre (10,20), size (4,6),
        /// angle 0 gives topLeft (8,23) and bottomRight (12,17); z is always 0.
        /// </summary>
        public (dvec3 topLeft, dvec3 bottomRight) GetTilingRectangle()
        {
            double x1 = CenterInWorkspaceWorld.x - SizeWorld.x / 2;
            double y1 = CenterInWorkspaceWorld.y + SizeWorld.y / 2;
            double x2 = CenterInWorkspaceWorld.x + SizeWorld.x / 2;
            double y2 = CenterInWorkspaceWorld.y - SizeWorld.y / 2;
            if (Angle != 0)
            {
                Mat t = new();
                // Scale 1 keeps the corners' distance from the centre, so only rotation by Angle
                // degrees is applied. The centre is narrowed to float.
                CvInvoke.GetRotationMatrix2D(new PointF((float)CenterInWorkspaceWorld.x, (float)CenterInWorkspaceWorld.y), Angle, 1, t);
                var points = new PointF[]
                {
                    new PointF((float)x1,(float)y1),
                    new PointF((float)x2,(float)y1),
                    new PointF((float)x2,(float)y2),
                    new PointF((float)x1,(float)y2),
                };

                using (VectorOfPointF src = new VectorOfPointF(), dst = new VectorOfPointF())
                {
                    src.Push(points);
                    CvInvoke.Transform(src, dst, t);
                    // The rotated corners are rounded to whole units before the box is taken, so a
                    // rotated result loses fractions that the unrotated path keeps.
                    var bbox = CvInvoke.BoundingRectangle(new Point[] { Point.Round(dst[0]), Point.Round(dst[1]) , Point.Round(dst[2]) , Point.Round(dst[3]) });
                    
                    x1 = bbox.Left;
                    // Rectangle.Bottom is the larger y, so assigning it to y1 keeps topLeft
                    // holding the larger y, as in the unrotated case.
                    y1 = bbox.Bottom;
                    x2 = bbox.Right;
                    y2 = bbox.Top;
                }
            }

            dvec3 topLeft = new dvec3(x1, y1, 0);
            dvec3 bottomRight = new dvec3(x2, y2, 0);

            return (topLeft, bottomRight) ;
        }

        public object Clone()
        {
            return Copy();
        }

        /// <summary>
        /// Copies all four stored properties; the scan field centre follows from them and needs no
        /// copying.
        /// </summary>
        public WorkspaceRegion Copy()
        {
            return new ()
            {
                Angle = Angle,
                CenterInWorkspaceWorld = CenterInWorkspaceWorld,
                WorkspaceScanfieldOffset = WorkspaceScanfieldOffset,
                SizeWorld = SizeWorld,
            };
        }
    }

}
