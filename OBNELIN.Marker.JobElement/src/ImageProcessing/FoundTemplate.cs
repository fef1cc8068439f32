/*
 * Holds one template match found by image processing, with its match quality, its rotated
 * rectangular outline and a list of display rows for the GUI. Both constructors derive the outline
 * from center, size and the negated angle. CreateBoundingBoxD yields four corners in double
 * precision, and ConvertDvec3ArrayToPointArray rounds them to pixel points, so BoundingBoxD and
 * BoundingBox describe the same rectangle right after construction. ObjectFields is rebuilt on
 * every read from the current Center, Angle, Quality and DistanceToRoiCenter, and ObjectText
 * formats that list. CloneDeep goes through the copy constructor.
 */
using System;
using System.Collections.Generic;
using GlmSharp;

namespace OBNELIN.Marker.JobElement.ImageProcessing
{
    /// <summary>
    /// Represents a found object through a <see cref="TemplateDetectionElement"/>
    /// </summary>
    public class FoundTemplate : BaseFoundImageProcessingObject, IFoundObject
    {
        /// <summary>
        /// The correlation quality
        /// </summary>
        public double Quality { get; set; }

        public dvec3[] BoundingBoxD { get; set; }

        public System.Drawing.Point[] BoundingBox { get; set; }

        public string ObjectTypeTitle => Assets.GUIResources.FoTemplateTitle;

        public string ObjectText => FoundObjectProperty.ToString(ObjectFields);

        public FoundObjectProperty[] ObjectFields
        {
            get
            {
                // Positions and distances are divided by UnitFactor and rounded to three decimals
                // for display; for example, Center.x of 1234.5678 with UnitFactor 1000 shows as
                // 1.235.
                double centerX = Math.Round(Center.x / UnitFactor, 3);
                double centerY = Math.Round(Center.y / UnitFactor, 3);
                double distanceToOrigin = Math.Round(Center.Length / UnitFactor, 3);
                double distanceToROICenter = Math.Round(DistanceToRoiCenter / UnitFactor, 3);

                List<FoundObjectProperty> fields = new List<FoundObjectProperty>();
                // Titles are left-padded with spaces so the colons line up in a fixed-width view.
                // The center and origin-distance rows carry no PropertyName, while the last three
                // rows carry a tooltip and the unrounded, unscaled value under their property
                // name.
                FoundObjectProperty fo = new FoundObjectProperty
                {
                    Title = $"                center: ({centerX}; {centerY})"
                }; fields.Add(fo);
                fo = new FoundObjectProperty
                {
                    Title = $"    distance to origin: {distanceToOrigin:N3}"
                }; fields.Add(fo);
                fo = new FoundObjectProperty
                {
                    Title = $"distance to ROI center: {distanceToROICenter:N3}",
                    ToolTip = Assets.GUIResources.FoTemplateFilterByDistanceTooltip,
                    PropertyName = nameof(DistanceToRoiCenter),
                    PropertyValue = DistanceToRoiCenter
                }; fields.Add(fo);
                // Angle is held in radians but the row shows degrees, so π/4 shows as 45°, while
                // PropertyValue keeps the radian value.
                fo = new FoundObjectProperty
                {
                    Title = $"                 angle: {Math.Round(Angle * 180 / Math.PI, 3)}°",
                    ToolTip = Assets.GUIResources.FoTemplateFilterByAngleTooltip,
                    PropertyName = nameof(Angle),
                    PropertyValue = Angle
                }; fields.Add(fo);
                fo = new FoundObjectProperty
                {
                    Title = $"               quality: {Math.Round(Quality, 3)}",
                    ToolTip = Assets.GUIResources.FoTemplateFilterByQualityTooltip,
                    PropertyName = nameof(Quality),
                    PropertyValue = Quality
                }; fields.Add(fo);
                return fields.ToArray();
            }
        }

        public string[] FilterFields { get; set; } = Array.Empty<string>();

        public FoundTemplate(dvec3 center, dvec2 size, double angle, dvec3 roiCenter)
        {
            Center = center;
            Size = size;
            Angle = angle;
            // The outline is built with the negated angle, so it turns opposite to the sense
            // RotateZ gives a positive value.
            BoundingBoxD = CreateBoundingBoxD(center, size, -angle);
            BoundingBox = ConvertDvec3ArrayToPointArray(BoundingBoxD);
            RoiCenter = roiCenter;
        }

        public FoundTemplate(FoundTemplate other) : base(other)
        {
            Angle = other.Angle;
            Quality = other.Quality;
            // The outline is recomputed from Center and Size rather than copied, so the clone owns
            // fresh arrays that are not shared with other.
            BoundingBoxD = CreateBoundingBoxD(Center, Size, -Angle);
            BoundingBox = ConvertDvec3ArrayToPointArray(BoundingBoxD);
            RoiCenter = other.RoiCenter;
        }

        /// <summary>
        /// Lays out the rectangle's corners around the origin from half the size, in the order
        /// (-x,-y), (+x,-y), (+x,+y), (-x,+y). It rotates each corner about the Z axis as a
        /// homogeneous point through a 4x4 matrix, then shifts it by center, so each z equals
        /// center.z. For example, size (4, 2), angle 0 and center (10, 5, 0) give (8, 4), (12, 4),
        /// (12, 6), (8, 6).
        /// </summary>
        public dvec3[] CreateBoundingBoxD(dvec3 center, dvec2 size, double angle)
        {
            dvec3 p1 = new dvec3(-size.x / 2, -size.y / 2, 0);
            dvec3 p2 = new dvec3(size.x / 2, -size.y / 2, 0);
            dvec3 p3 = new dvec3(size.x / 2, size.y / 2, 0);
            dvec3 p4 = new dvec3(-size.x / 2, size.y / 2, 0);

            dmat4 mat4 = dmat4.RotateZ(angle);
            dvec3 p1Rotated = (mat4 * new dvec4(p1, 1)).xyz;
            dvec3 p2Rotated = (mat4 * new dvec4(p2, 1)).xyz;
            dvec3 p3Rotated = (mat4 * new dvec4(p3, 1)).xyz;
            dvec3 p4Rotated = (mat4 * new dvec4(p4, 1)).xyz;

            dvec3 p1Abs = p1Rotated + center;
            dvec3 p2Abs = p2Rotated + center;
            dvec3 p3Abs = p3Rotated + center;
            dvec3 p4Abs = p4Rotated + center;

            return new[] { p1Abs, p2Abs, p3Abs, p4Abs };
        }

        public System.Drawing.Point[] ConvertDvec3ArrayToPointArray(dvec3[] dvec3Array)
        {
            System.Drawing.Point[] points = new System.Drawing.Point[dvec3Array.Length];
            for (int i = 0; i < dvec3Array.Length; i++)
            {
                // Only x and y are kept. Math.Round uses its default round-half-to-even, so 2.5
                // becomes 2 and 3.5 becomes 4.
                points[i] = new System.Drawing.Point((int)Math.Round(dvec3Array[i].x), (int)Math.Round(dvec3Array[i].y));
            }

            return points;
        }

        public override BaseFoundImageProcessingObject CloneDeep()
        {
            return new FoundTemplate(this);
        }
    }
}
