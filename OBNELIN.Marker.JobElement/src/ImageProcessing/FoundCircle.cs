/*
 * Holds one circle or ellipse found by image processing. It is built from a center and radius,
 * from an ellipse's center, size and angle, or as the circumcircle of three points. Size holds the
 * full width and height, and Ratio compares them. ObjectFields turns the values, scaled by
 * UnitFactor, into display rows that also offer filter properties.
 */
using GlmSharp;
using OBNELIN.Marker.Assets;
using OBNELIN.Shared;
using System;
using System.Collections.Generic;

namespace OBNELIN.Marker.JobElement.ImageProcessing
{
    public class FoundCircle : BaseFoundImageProcessingObject, IFoundObject, IComparable
    {
        public double Radius { get; set; }

        /// <summary>
        /// Both values come from Radius alone, so an ellipse is measured as a circle of its mean
        /// radius.
        /// </summary>
        public override double Length => Radius * 2 * Math.PI;
        public override double Area => Radius * Radius * Math.PI;

        /// <summary>
        /// Height over width, or 0 when the width is 0; size (10; 5) gives 0.5.
        /// </summary>
        public double Ratio => CalcRatio(Size);

        public String[] FilterFields { get; set; } = Array.Empty<String>();

        public FoundCircle(dvec3 center, double radius, dvec3 roiCenter)
        {
            Center = center;
            Radius = radius;
            Size = new dvec2(Radius * 2, Radius * 2);
            Angle = 0;
            RoiCenter = roiCenter;
        }

        public FoundCircle(dvec3 center, dvec2 size, double angle, dvec3 roiCenter)
        {
            Center = center;
            Angle = angle;
            Size = size;
            // The mean of the two half-axes: size (10; 6) gives radius 4.
            Radius = (size.x + size.y) / 4;
            RoiCenter = roiCenter;
        }

        /// <summary>
        /// Circumcircle of three points. K is the determinant of the points' coordinates and is
        /// zero exactly when they are collinear. For (1;0), (0;1) and (-1;0), K is 2, L and M are 0
        /// and N is -2, so the center is (0;0) and the radius is sqrt(16/16) = 1.
        /// </summary>
        public FoundCircle(dvec2 p1, dvec2 p2, dvec2 p3, dvec3 roiCenter)
        {
            double A = p2.y - p3.y;
            double B = p2.x - p3.x;
            double C = p3.y - p2.y;
            double D = p1.y - p3.y;
            double E = p2.y - p1.y;
            double F = p3.x - p1.x;
            double G = p1.x - p2.x;
            double H = p1.x * p1.x + p1.y * p1.y;
            double I = p2.x * p2.x + p2.y * p2.y;
            double J = p3.x * p3.x + p3.y * p3.y;

            double K = p1.x * A - p1.y * B + p2.x * p3.y - p3.x * p2.y;
            double L = H * C + I * D + J * E;
            double M = H * B + I * F + J * G;
            double N = H * (p3.x * p2.y - p2.x * p3.y) + I * (p1.x * p3.y - p3.x * p1.y) + J * (p2.x * p1.y - p1.x * p2.y);

            // Only an exact zero throws; nearly collinear points give a very large radius.
            if (K == 0) throw new ApplicationException("Points are collinear.");
            Center = new dvec3(((-L) / (2 * K)), (-M / (2 * K)), 0);
            Radius = Math.Sqrt((L * L + M * M - 4 * K * N) / (4 * K * K));

            Size = new dvec2(Radius * 2, Radius * 2);
            Angle = 0;
            RoiCenter = roiCenter;
        }

        public static double CalcRatio(dvec2 size)
        {
            return (size.x == 0) ? 0 : (size.y / size.x);
        }

        /// <summary>
        /// Orders by ascending Size.Length, then puts the circle farther from the origin first,
        /// then orders by descending Angle. obj must be a FoundCircle.
        /// </summary>
        public int CompareTo(object obj)
        {
            FoundCircle found = obj as FoundCircle;
            if (found.Size.Length > Size.Length)
            {
                return (-1);
            }
            else if (found.Size.Length < Size.Length)
            {
                return (1);
            }
            else if (found.DistanceToOrigin > DistanceToOrigin)
            {
                return (1);
            }
            else if (found.DistanceToOrigin < DistanceToOrigin)
            {
                return (-1);
            }
            return found.Angle.CompareTo(Angle);
        }

        public string ObjectTypeTitle => GUIResources.FoCircleTitle;

        public string ObjectText => FoundObjectProperty.ToString(ObjectFields);

        public FoundObjectProperty[] ObjectFields
        {
            get
            {
                List<FoundObjectProperty> foundObjectProperties = new List<FoundObjectProperty>();

                // Titles show values divided by UnitFactor and rounded to three places, while the
                // Center and Size filter values stay unscaled.
                double cx = Math.Round(Center.x / UnitFactor, 3);
                double cy = Math.Round(Center.y / UnitFactor, 3);
                double radius = Math.Round(Radius / UnitFactor, 3);
                dvec2 size = new dvec2()
                {
                    x = Math.Round(Size.x / UnitFactor, 3),
                    y = Math.Round(Size.y / UnitFactor, 3)
                };

                FoundObjectProperty property;
                property = new FoundObjectProperty()
                {
                    Title = $@"center: ({cx}; {cy})",
                    ToolTip = GUIResources.FoCircleFilterByDominantCircleTooltip,
                    PropertyName = "Center",
                    PropertyValue = Center
                };
                foundObjectProperties.Add(property);

                property = new FoundObjectProperty()
                {
                    Title = $@"radius: {radius:N3} ({size.x / 2:N3}; {size.y / 2:N3})",
                    ToolTip = GUIResources.FoCircleFilterByRadiusTooltip,
                    PropertyName = "Size",
                    PropertyValue = Size
                };
                foundObjectProperties.Add(property);

                property = new FoundObjectProperty()
                {
                    Title = $@"ratio : {Ratio:N3}",
                    ToolTip = GUIResources.FoCircleFilterByRatioTooltip,
                    PropertyName = Ratio == 1 ? null : "Ratio",
                    PropertyValue = Ratio == 1 ? null : (object)Ratio
                };
                foundObjectProperties.Add(property);

                // Unlike center and size, the angle row shows and filters by degrees rounded to
                // three places.
                double angle = Math.Round(Angle.ToDegree(), 3);
                property = new FoundObjectProperty()
                {
                    Title = $@"angle : {angle}°",
                    ToolTip = GUIResources.FoCircleFilterByAngleTooltip,
                    PropertyName = "Angle",
                    PropertyValue = angle
                };
                foundObjectProperties.Add(property);

                return foundObjectProperties.ToArray();
            }
        }
    }
}
