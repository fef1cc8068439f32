/*
 * Holds a detected polygon as an ordered list of corners and derives from them its vertex mean,
 * shoelace area, closed edge list and perimeter; each value is cached until AddCorner clears the
 * caches. IsEquilateral compares edge lengths within a 1% tolerance, ObjectTypeTitle names the
 * shape by corner count, and ObjectFields builds display rows scaled by UnitFactor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using GlmSharp;
using OBNELIN.Marker.Assets;

namespace OBNELIN.Marker.JobElement.ImageProcessing
{
    public class FoundPolygon : BaseFoundImageProcessingObject, IFoundObject
    {
        /// <summary>
        /// Order matters, because consecutive corners plus the last-to-first pair form the edges
        /// and the area. The caches are cleared only in AddCorner, so a change made directly on
        /// this list does not reach values that are already computed.
        /// </summary>
        public List<dvec3> Corners { get; }
        public bool IsTriangle => Corners.Count == 3;
        public bool IsQuad => Corners.Count == 4;
        public bool IsPentagon => Corners.Count == 5;
        public bool IsHexagon => Corners.Count == 6;

        /// <summary>
        /// _area and _length are reset here as well, so they are recomputed for the new corner
        /// count.
        /// </summary>
        public void AddCorner(dvec3 corner)
        {
            Corners.Add(corner);
            _edges = null;
            _center = null;
            _area = null;
            _length = null;
        }

        /// <summary>
        /// Arithmetic mean of the corners rather than the area centroid; with no corners, the
        /// divisions by zero give NaN.
        /// </summary>
        public override dvec3 Center
        {
            get
            {
                if (!_center.HasValue)
                {
                    double cx = 0, cy = 0, cz = 0;

                    int c = Corners.Count;

                    for (int i = 0; i < c; i++)
                    {
                        cx += Corners[i].x;
                        cy += Corners[i].y;
                        cz += Corners[i].z;
                    }

                    _center = new dvec3(cx / c, cy / c, cz / c);
                }

                return _center.Value;
            }
        }

        /// <summary>
        /// Shoelace formula over consecutive pairs with wrap-around, made positive so the winding
        /// direction does not matter, with z ignored. For (0,0), (2,0), (2,2), (0,2) the cross
        /// terms sum to 0 + 4 + 4 + 0 = 8, giving area 4.
        /// </summary>
        public override double Area
        {
            get
            {
                if (!_area.HasValue)
                {
                    _area = 0;

                    for (int i = 0; i < Corners.Count; i++)
                    {
                        int j = (i + 1) % Corners.Count;
                        _area += Corners[i].x * Corners[j].y;
                        _area -= Corners[j].x * Corners[i].y;
                    }
                    _area /= 2;
                    _area = Math.Abs(_area.Value);
                }
                return _area.Value;
            }
        }

        public Point[] BoundingBox { get; set; }

        private List<Edge> _edges = null;
        /// <summary>
        /// One edge per corner, closing from the last corner back to the first. A single corner
        /// gives one zero-length edge, and an empty list makes Corners[Corners.Count - 1] throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public List<Edge> Edges
        {
            get
            {
                if (_edges == null)
                {
                    _edges = new List<Edge>();
                    for (int i = 0; i < Corners.Count - 1; i++)
                    {
                        var edge = new Edge { P1 = Corners[i], P2 = Corners[i + 1] };
                        _edges.Add(edge);
                    }
                    _edges.Add(new Edge { P1 = Corners[Corners.Count - 1], P2 = Corners[0] });
                }

                return _edges;
            }
        }

        public class Edge
        {
            public dvec3 P1 { get; set; }
            public dvec3 P2 { get; set; }

            public double Length { get => (P2 - P1).Length; }
        }

        /// <summary>
        /// Perimeter, summed over the closed edge list and cached.
        /// </summary>
        public override double Length
        {
            get
            {
                if (!_length.HasValue)
                {
                    _length = 0;

                    // With no corners there are no edges, so the length stays 0.
                    if (Corners.Count == 0)
                        return 0;

                    foreach (var edge in Edges)
                        _length += edge.Length;
                }

                return _length.Value;
            }
        }

        public string[] FilterFields { get; set; } = Array.Empty<string>();

        public FoundPolygon(dvec3 roiCenter)
        {
            Corners = new List<dvec3>();
            RoiCenter = roiCenter;
        }

        /// <summary>
        /// This approach works if the corner detection and edge detection only has a certain inaccuracy
        /// error. It calculates the avg of all lines and then tols 1% of each line length to avg: maxLengthDiff
        /// Then if there are two lines with different lengths, we know that there is no Hexagon!
        /// </summary>
        /// <returns>If all edges have about the same length</returns>
        public bool IsEquilateral()
        {
            if (Corners.Count == 0)
                return false;

            // avg is the perimeter divided by the corner count, which equals the edge count, and
            // every edge must lie within ±1% of it. For edges 10, 10.05 and 9.98: avg = 10.01 and
            // the tolerance is 0.1001, so all edges pass and the result is true.
            var avg = 0.0;

            foreach (var Edge in Edges)
                avg += Edge.Length;

            avg /= Corners.Count;
            var maxLengthDiff = avg / 100; // max 1 percent difference between lines

            foreach (var Edge in Edges)
                if (Edge.Length < (avg - maxLengthDiff) || Edge.Length > (avg + maxLengthDiff))
                    return false;

            return true;
        }

        /// <summary>
        /// Index c - 3 maps 3 to 6 corners onto the four resource titles in order; other counts get
        /// a generic text with the number.
        /// </summary>
        public string ObjectTypeTitle
        {
            get
            {
                var corners = new[]
                {
                    GUIResources.FoPolygonTitleTriangle,
                    GUIResources.FoPolygonTitleQuadrangle,
                    GUIResources.FoPolygonTitlePentagon,
                    GUIResources.FoPolygonTitleHexagon
                };

                if (Corners == null || Corners.Count == 0)
                    return GUIResources.FoPolygonTitleNoPolygon;
                else
                {
                    var c = Corners.Count;

                    if (c < 3 || c > 6)
                        return $"Polygon ({c} corners)";
                    else
                        return corners[c - 3];
                }
            }
        }
        public string ObjectText => FoundObjectProperty.ToString(ObjectFields);
        /// <summary>
        /// Area is divided by UnitFactor squared because it is in squared units. The distance, area
        /// and corner-count rows carry a PropertyValue, with distance and area scaled, while center
        /// and angle are display only. The angle comes from the inherited Angle, converted to
        /// degrees.
        /// </summary>
        public FoundObjectProperty[] ObjectFields
        {
            get
            {
                var fields = new System.Collections.Generic.List<FoundObjectProperty>();

                var x = Math.Round(Center.x / UnitFactor, 3);
                var y = Math.Round(Center.y / UnitFactor, 3);
                var field = new FoundObjectProperty
                {
                    Title = $"center: ({x}; {y})"
                };
                fields.Add(field);

                field = new FoundObjectProperty
                {
                    PropertyName = nameof(DistanceToOrigin),
                    PropertyValue = DistanceToOrigin / UnitFactor,
                    Title = $"distance : {(DistanceToOrigin / UnitFactor):N3}",
                    ToolTip = GUIResources.FoPolygonFilterByDistanceTooltip
                };
                fields.Add(field);

                field = new FoundObjectProperty
                {
                    Title = $"angle  : {Math.Round(Angle * 180 / Math.PI, 3)}°"
                };
                fields.Add(field);

                var area = Math.Round(Area / (UnitFactor * UnitFactor), 3);
                field = new FoundObjectProperty
                {
                    PropertyName = nameof(Area),
                    PropertyValue = Area / (UnitFactor * UnitFactor),
                    Title = $"area   : {area} mm²",
                    ToolTip = GUIResources.FoPolygonFilterByAreaTooltip
                };
                fields.Add(field);

                field = new FoundObjectProperty
                {
                    PropertyName = nameof(Corners),
                    PropertyValue = Corners.Count,
                    Title = $"corners: {Corners.Count}",
                    ToolTip = GUIResources.FoPolygonFilterByNumberOfCornersTooltip
                };
                fields.Add(field);

                return fields.ToArray();
            }
        }
    }
}
