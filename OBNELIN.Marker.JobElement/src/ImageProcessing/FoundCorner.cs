/*
 * Holds one corner point found by image processing, with an optional intersection angle and two
 * reference lines. ObjectFields builds display rows from the position and distances scaled by
 * UnitFactor, and CompareTo orders corners by distance from the origin.
 */
using GlmSharp;
using OBNELIN.Marker.Assets;
using System;
using System.Collections.Generic;

namespace OBNELIN.Marker.JobElement.ImageProcessing
{
    public class FoundCorner : BaseFoundImageProcessingObject, IFoundObject, IComparable
    {
        /// <summary>
        /// Both stay 1 whatever the corner's position.
        /// </summary>
        public override double Length => 1;
        public override double Area => 1;

        /// <summary>
        /// NaN means no angle is known, and ObjectFields then leaves out the angle row.
        /// </summary>
        public double IntersectionAngle { get; set; } = Double.NaN;


        public String[] FilterFields { get; set; } = Array.Empty<String>();

        public FoundCorner(dvec3 center, dvec3 roiCenter)
        {
            Center = center;
            RoiCenter = roiCenter;
        }

        public FoundLine RefLine1 { get; set; }
        public FoundLine RefLine2 { get; set; }

        public string ObjectTypeTitle => GUIResources.FoCornerTitle;
        public string ObjectText => FoundObjectProperty.ToString(ObjectFields);

        public FoundObjectProperty[] ObjectFields
        {
            get
            {
                double cx = Math.Round(Center.x / UnitFactor, 3);
                double cy = Math.Round(Center.y / UnitFactor, 3);
                double distanceToOrigin = Math.Round(Center.Length / UnitFactor, 3);
                double distanceToRoiCenter = Math.Round(DistanceToRoiCenter / UnitFactor, 3);

                List<FoundObjectProperty> foundObjectProperties = new List<FoundObjectProperty>();

                FoundObjectProperty property = new FoundObjectProperty()
                {
                    Title = $@"                center: ({cx}; {cy})",
                    ToolTip = GUIResources.FoCornerFilterByDominantCornerTooltip,
                    PropertyName = "Center",
                    PropertyValue = Center
                };
                foundObjectProperties.Add(property);

                // This row has no PropertyName, so it is shown but offers no filter.
                property = new FoundObjectProperty()
                {
                    Title = $@"    distance to origin: {distanceToOrigin:N3}"
                };
                foundObjectProperties.Add(property);

                property = new FoundObjectProperty()
                {
                    Title = $@"distance to ROI center: {distanceToRoiCenter:N3}",
                    ToolTip = GUIResources.FoCornerFilterByDistanceTooltip,
                    PropertyName = "DistanceToRoiCenter",
                    PropertyValue = DistanceToRoiCenter
                };
                foundObjectProperties.Add(property);

                if (!Double.IsNaN(IntersectionAngle))
                {
                    property = new FoundObjectProperty()
                    {
                        Title = $@"    intersection angle: {IntersectionAngle:N3}",
                        ToolTip = GUIResources.FoCornerFilterByAngleTooltip,
                        PropertyName = "IntersectionAngle",
                        PropertyValue = IntersectionAngle
                    };
                    foundObjectProperties.Add(property);
                }

                return foundObjectProperties.ToArray();
            }
        }

        /// <summary>
        /// Puts the corner farther from the origin first and treats equal distances as equal. obj
        /// must be a FoundCorner.
        /// </summary>
        public int CompareTo(object obj)
        {
            FoundCorner found = obj as FoundCorner;
            if (found.DistanceToOrigin > DistanceToOrigin)
            {
                return (1);
            }
            else if (found.DistanceToOrigin < DistanceToOrigin)
            {
                return (-1);
            }
            return (0);
        }
    }
}
