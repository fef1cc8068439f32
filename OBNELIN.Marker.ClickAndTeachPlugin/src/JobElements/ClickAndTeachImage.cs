/*
 * Carries data between the click-and-teach workspace and its job elements: a rendered-image
 * result, a set of regions to show, and a helper that turns a rotated rectangle into a colored
 * region of points. CreateAreaJobElementData creates a helper whose PrepareOverWork maps the
 * center through fieldAndProcessTrafo and lays out four corners around it. It then rotates those
 * corners about that center and maps them back with the inverse transform. Only the x and y of
 * each corner are kept.
 */
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.JobElement;
using System;
using System.Collections.Generic;
using System.Linq;
using OBNELIN.Marker.ClickAndTeachPlugin;
using GlmSharp;

namespace OBNELIN.Marker.ClickAndTeachPlugin.JobElements
{
    public class ClickAndTeachWorkspaceRenderedArgument
    {
        public bool Success { get; set; }
        public Guid ImageId { get; set; }
        public byte[] ImageBytes { get; set; }
    }

    public class ClickAndTeachShowWorkspaceRegionArgument
    {
        /// <summary>
        /// Each read builds a new instance whose Regions is an empty array rather than null, so
        /// callers can enumerate it without a null check.
        /// </summary>
        public static ClickAndTeachShowWorkspaceRegionArgument Empty => new ClickAndTeachShowWorkspaceRegionArgument
        {
            Regions = Array.Empty<CustomJobElementData>()
        };

        public ClickAndTeachShowWorkspaceRegionArgument()
        { }

        public ClickAndTeachShowWorkspaceRegionArgument(IEnumerable<CustomJobElementData> regions)
        {
            Regions = regions;
        }

        public IEnumerable<CustomJobElementData> Regions { get; set; }
    }

    public class RegionOfInterestHelper
    {
        public static System.Windows.Media.Color DefaultColor = System.Windows.Media.Colors.Blue;
        public static CustomJobElementData CreateAreaJobElementData(dvec3 centerWorld, dvec3 sizeWorld, double angle,
            System.Windows.Media.Color color, double opacity, dmat4 fieldAndProcessTrafo)
        {
            // The corners' xy values go into a hash set, so corners that coincide merge: with zero
            // width and height, all four collapse into one point.
            RegionOfInterestHelper helper = new RegionOfInterestHelper();
            //Arrange Helper: Return corners
            return new CustomJobElementData()
            {
                Color = color,
                Opacity = opacity,
                Points = helper.PrepareOverWork(centerWorld, sizeWorld, angle, fieldAndProcessTrafo).Select(x => x.xy).ToHashSet(),
            };
        }

        private dvec4[] PrepareOverWork(dvec3 posCenter, dvec3 size, double angle, dmat4 fieldAndProcessTrafo)
        {
            // The half-extents are added after the center is transformed, so size is measured in
            // the transformed space, not in world space. Example: size (4,2) puts the corners at
            // ±2 in x and ±1 in y from the mapped center.
            double halfWidth = size.x / 2;
            double halfHeight = size.y / 2;

            dvec4 posMiddle = fieldAndProcessTrafo * new dvec4(posCenter, 1);

            dvec4 posBottomLeft = new dvec4(posMiddle.x - halfWidth, posMiddle.y - halfHeight, posMiddle.z, 1);
            dvec4 posBottomRight = new dvec4(posMiddle.x + halfWidth, posMiddle.y - halfHeight, posMiddle.z, 1);
            dvec4 posTopRight = new dvec4(posMiddle.x + halfWidth, posMiddle.y + halfHeight, posMiddle.z, 1);
            dvec4 posTopLeft = new dvec4(posMiddle.x - halfWidth, posMiddle.y + halfHeight, posMiddle.z, 1);

            // Create a translation matrix to the center of the rectangle
            dmat4 translationToCenter = dmat4.Translate(posMiddle.xyz);

            // Create a rotation matrix
            dmat4 rotationMatrix = dmat4.RotateZ(angle);

            // Combine the transformations: Translate to center, rotate, translate back, then back into world space
            dmat4 combinedMatrix = (fieldAndProcessTrafo.Inverse) * translationToCenter * rotationMatrix * translationToCenter.Inverse;

            // Apply the combined transformation to each corner
            posBottomLeft = combinedMatrix * posBottomLeft;
            posBottomRight = combinedMatrix * posBottomRight;
            posTopRight = combinedMatrix * posTopRight;
            posTopLeft = combinedMatrix * posTopLeft;

            // The corners run bottom-left, bottom-right, top-right, top-left, going around the
            // rectangle.
            return new dvec4[] { posBottomLeft, posBottomRight, posTopRight, posTopLeft };
        }
    }
}
