/*
 * Builds a regular polygon or a star as a closed vector path centred on the origin, optionally
 * with rounded corners, and connects its parameters to a settings view. BuildContent computes a
 * ring of vertices from Sides, Radius, SpokeRatio, Type and InvertOrientation. It then either
 * joins them with straight segments or hands them to CreateRoundedPolygon, which replaces each
 * vertex by a tangent arc. DoShowUI seeds a MarkablePolygonSettingView with the current values and
 * DoShowUICallback writes edited values back. DoCompareWith flags properties that differ across
 * several selected polygons. CreateFromBox sizes and places the shape from two corner points of a
 * box.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using GlmSharp;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Common.GUI;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;
using OBNELIN.Marker.VectorGraphicElement;

namespace OBNELIN.MarkerPlugin.JobElements;

/// <summary>
/// A markable polygon.
/// </summary>
[PluginMetadata("Polygon", "Simple polygon", @"MarkablePolygon.cs")]
public class MarkablePolygon : BaseMarkableVectorGraphic
{
	/// <summary>
	/// The sides of this polygon.
	/// </summary>
	public int Sides
	{
		get => _sides;
		set => UpdateField(ref _sides, value);
	}

	/// <summary>
	/// Gets or sets a value indicating whether to invert its orientation.
	/// </summary>
	public bool InvertOrientation { get; set; } = false;

	/// <summary>
	/// The radius.
	/// </summary>
	public double Radius
	{
		get => _radius;
		set => UpdateField(ref _radius, value);
	}

	/// <summary>
	/// Spoke to radius ratio, used if <see cref="Type"/> is star.
	/// </summary>
	public double SpokeRatio
	{
		get => _spokeRatio;
		set => UpdateField(ref _spokeRatio, value);
	}

	/// <summary>
	/// Corner radius.
	/// It applies only if <see cref="Type"/> is <see cref="PolygonType.Regular"/>.
	/// </summary>
	public double CornerRadius
    {
        get => _cornerRadius;
        set => UpdateField(ref _cornerRadius, value);
    }

    /// <summary>
    /// The polygon type.
    /// </summary>
    public PolygonType Type
	{
		get => _type;
		set => UpdateField(ref _type, value);
	}

    /// <summary>
    /// The defaults give a five-sided regular polygon with sharp corners; since 25e3 is 25 mm,
    /// lengths here are in micrometres.
    /// </summary>
    private int _sides = 5;
    private double _radius = 25e3; /* 25 mm */
    private double _cornerRadius;
    /// <summary>
    /// By default the inner points of a star sit at 0.4 times Radius.
    /// </summary>
    private double _spokeRatio = 0.4;
    private PolygonType _type = PolygonType.Regular;

    /// <summary>
    /// Holds the layer added by the latest BuildContent; CreateRoundedPolygon draws into it, so it
    /// must be assigned before that call.
    /// </summary>
    private VectorGraphicLayer _layer;

    /// <inheritdoc/>
    public MarkablePolygon()
    {
        EnvelopingOutline = EnvelopingOutline.FilledHull;
    }

    /// <inheritdoc/>
    public override void Initialize() => BuildContent();

    /// <inheritdoc />
    [SuppressMessage("Style", "IDE0008:Use explicit type", Justification = "Performance")]
    protected override void BuildContent()
    {
        // The lock is held for the whole rebuild, so the vertex ring and the new layer are
        // produced under the same lock as other users of DirtyFlagLocker.
        lock (DirtyFlagLocker)
        {
            Logger.Debug($"Rebuilding {Sides}-sided polygon '{PluginMetadata.ShortLabel}' of radius {Radius} with center in {MarkableConfiguration.Offset}");
            // Vertex 0 sits at π/2, straight up on the +y axis; a pentagon of radius 25000 starts
            // at (0, 25000).
            var startAngle = 0.5 * Math.PI;
            // With -1 the vertices are walked clockwise instead of counterclockwise. The outline
            // is symmetric about the y axis, so the shape stays the same and only the path
            // direction flips.
            var invertFactor = InvertOrientation ? -1 : +1;
            var points = new List<dvec2>();

            if (Type == PolygonType.Regular)
            {
                // Runs Sides+1 times. The last angle equals the first plus a full turn, so the
                // final point repeats point 0 and closes the ring (6 points for a pentagon).
                for (int i = 0; i <= Sides; i++)
                {
                    var angle = startAngle + (invertFactor * Math.PI * 2 / Sides * i);
                    var px = Math.Cos(angle) * Radius;
                    var py = Math.Sin(angle) * Radius;
                    points.Add(new dvec2(px, py));
                }
            }
            else
            {
                // Star: 2·Sides+1 points spaced π/Sides apart, with even indices on the outer
                // radius and odd ones on the inner radius. With 5 sides, Radius 25000 and ratio
                // 0.4, the tips alternate with points at 10000, 11 points in all, and the last
                // repeats the first.
                for (int i = 0; i <= Sides * 2; i++)
                {
                    var angle = startAngle + (invertFactor * Math.PI / Sides * i);
                    var maybeRadius = (i & 1) == 0 ? Radius : Radius * _spokeRatio;
                    var px = Math.Cos(angle) * maybeRadius;
                    var py = Math.Sin(angle) * maybeRadius;
                    points.Add(new dvec2(px, py));
                }
            }

            // A new layer is added on every rebuild, and both branches below draw into it.
            _layer = VectorGraphicEngine.AddLayer();
            // A corner radius below 5e-8 in either sign counts as zero and gives sharp corners. A
            // negative radius beyond that goes to the rounded branch. A star always has sharp corners.
            if (Type != PolygonType.Regular || Math.Abs(_cornerRadius) < _delta)
            {
                // Straight edges: a path is opened at point 0 and extended to each later point.
                // Because the ring's last point repeats the first, the outline closes without an
                // extra segment.
                VectorGraphicPath? path = null;
                for (int i = 0; i < points.Count; i++)
                {
                    if (i == 0) path = _layer.AddPath(new dvec3(points[i], 0), false, false);
                    else path?.LineTo(new dvec3(points[i], 0));
                }
            }
            else
            {
                CreateRoundedPolygon(points);
            }
        }
    }

    /// <summary>
    /// Tolerance for treating a length as zero. DoCompareWith uses ten times this value (5e-7) when
    /// comparing.
    /// </summary>
    private const double _delta = 5e-8;

    [SuppressMessage("Style", "IDE0008:Use explicit type", Justification = "Performance")]
    private void CreateRoundedPolygon(List<dvec2> points)
    {
        VectorGraphicPath? path = null;
        // Drops the repeated closing point so that each index is a distinct vertex and the
        // neighbour lookups below can wrap around both ends.
        points.RemoveAt(points.Count - 1);
        // Start of the path, kept so that the final segment can return to it.
        var firstPoint = dvec3.Zero;

        for (int i = 0; i < points.Count; i++)
        {
            var angularPoint = points[i];
            var nextAngularPoint = points[i == points.Count - 1 ? 0 : i + 1];
            var previousAngularPoint = points[i == 0 ? points.Count - 1 : i - 1];
            // delta points from the previous vertex to this one, and deltaNext points from the
            // next vertex to this one.
            var delta = angularPoint - previousAngularPoint;
            var deltaNext = angularPoint - nextAngularPoint;
            // Half the difference of the two edge directions. That difference may be the interior
            // angle θ or 2π−θ, possibly negated, but taking |tan| of half of it gives tan(θ/2) in
            // every case.
            var angle = (Math.Atan2(delta.y, delta.x) - Math.Atan2(deltaNext.y, deltaNext.x)) / 2;
            var tangent = Math.Abs(Math.Tan(angle));
            // Distance from the vertex to each tangent point along its edges, from the fillet
            // relation r / tan(θ/2). For a square corner (θ = 90°) it equals the corner radius.
            var segment = _cornerRadius / tangent;
            var minDist = Math.Min(delta.Length, deltaNext.Length);

            var cornerFixedRadius = _cornerRadius;
            // If the fillet would run past the nearer neighbouring vertex, the tangent point is
            // pinned there and the radius is shrunk to match. With Sides 4 and Radius 25000 each
            // edge is about 35355, so a corner radius of 50000 is cut to 35355.
            if (segment > minDist)
            {
                segment = minDist;
                cornerFixedRadius = minDist * tangent;
            }

            // The tangent points are the vertex moved by segment along the edge towards the
            // previous vertex, then towards the next one.
            var incisedPoint1 = getIncisedPoint(segment, delta, ref angularPoint);
            var incisedPoint2 = getIncisedPoint(segment, deltaNext, ref angularPoint);
            // Sum of the two vectors from the tangent points to the vertex. It lies along the
            // corner's bisector and points away from the arc centre.
            var r2 = angularPoint * 2 - incisedPoint1 - incisedPoint2;
            // Distance from the vertex to the arc centre: the hypotenuse of the right triangle
            // with legs segment and radius, about 7071 for a radius-5000 fillet on a square
            // corner.
            var r2r = Math.Sqrt(segment * segment + cornerFixedRadius * cornerFixedRadius);
            // Moving that far back along the bisector from the vertex lands on the arc centre.
            var arcCenter = getIncisedPoint(r2r, r2, ref angularPoint);
    
            var angle1 = Math.Atan2(incisedPoint1.y - arcCenter.y, incisedPoint1.x - arcCenter.x);
            var angle2 = Math.Atan2(incisedPoint2.y - arcCenter.y, incisedPoint2.x - arcCenter.x);

            // Sweep from the first tangent point to the second, wrapped into [−π, π] so the short
            // way round is taken: going from 170° to −170° gives −340°, which becomes +20°.
            var arcAngleRad = angle2 - angle1;
            if (arcAngleRad > Math.PI) arcAngleRad -= 2 * Math.PI;
            if (arcAngleRad < -Math.PI) arcAngleRad += 2 * Math.PI;

            // The first vertex opens the path at its entry tangent point. Each later vertex first
            // draws the straight edge from the end of the previous arc.
            if (i == 0)
            {
                firstPoint = new dvec3(incisedPoint1, 0);
                path = _layer.AddPath(firstPoint, false, false);
            }
            else path?.LineTo(new dvec3(incisedPoint1, 0));

            // Turns around arcCenter by the signed sweep computed above.
            path?.ArcTo(arcAngleRad, new dvec3(arcCenter, 0), false);
        }

        // Closes the outline with the last straight edge, from the final arc back to the first
        // tangent point.
        path?.LineTo(firstPoint);

        // Returns angularPoint minus delta rescaled to length vectorSegment, that is, the point
        // vectorSegment away from angularPoint in the direction opposite to delta.
        dvec2 getIncisedPoint(double vectorSegment, dvec2 delta, ref dvec2 angularPoint)
        {
            var vectorLength = delta.Length;
            var tangentLength = delta * vectorSegment / vectorLength;
            return angularPoint - tangentLength;
        }
    }


    /// <inheritdoc/>
    protected override System.Windows.Controls.Control? DoShowUI(JobElementHolder jobElementHolder, string id)
        => DoShowUI(jobElementHolder, id, null);

    /// <inheritdoc/>
    protected override System.Windows.Controls.Control DoShowUI(
        JobElementHolder jobElementHolder, string id, PropertyMask? dirtyStatusMask)
    {
        // The one-argument overload passes a null mask, which the callback treats as a single
        // polygon being edited, so every field is written back.
        var monoView = new MarkablePolygonSettingView {
            Mask = dirtyStatusMask,
            JobElementPolygonType = Type,
            JobElementRadius = Radius,
            JobElementSides = Sides,
            JobElementSpokeRatio = SpokeRatio,
            JobElementCornerRadius = CornerRadius
        };

        return monoView;
    }

    /// <inheritdoc/>
    protected override void DoShowUICallback(JobElementHolder jobElementHolder, PluginSettingsView settingsView)
    {
        // Returns without changes when the settings panel holds a different kind of view.
        if (settingsView.CustomSettingsView is not MarkablePolygonSettingView monoView) return;
        var dirtyStatusMask = monoView.Mask as MarkableJobElementMask;

        MultipleValuesFlag flagPolygonType = 0, flagRadius = 0, flagSides = 0, flagSpokeRatio = 0, flagCornerRadius = 0;
        // With a mask (several elements edited together), per-property flags are looked up by the
        // view's full property names.
        if (dirtyStatusMask != null)
        {
            var typ = typeof(MarkablePolygonSettingView);
            var key = dirtyStatusMask.GetPropertyFullName(typ, nameof(MarkablePolygonSettingView.JobElementPolygonType));
            flagPolygonType = dirtyStatusMask.PropertyMap[key];
            key = dirtyStatusMask.GetPropertyFullName(typ, nameof(MarkablePolygonSettingView.JobElementRadius));
            flagRadius = dirtyStatusMask.PropertyMap[key];
            key = dirtyStatusMask.GetPropertyFullName(typ, nameof(MarkablePolygonSettingView.JobElementSides));
            flagSides = dirtyStatusMask.PropertyMap[key];
            key = dirtyStatusMask.GetPropertyFullName(typ, nameof(MarkablePolygonSettingView.JobElementSpokeRatio));
            flagSpokeRatio = dirtyStatusMask.PropertyMap[key];
            key = dirtyStatusMask.GetPropertyFullName(typ, nameof(MarkablePolygonSettingView.JobElementCornerRadius));
            flagCornerRadius = dirtyStatusMask.PropertyMap[key];
        }

        // Without a mask every property is written; with one, only those flagged Dirty are. A null
        // from the view keeps the current value. Type is assigned first and CornerRadius last.
        if (dirtyStatusMask == null || flagPolygonType.HasFlag(MultipleValuesFlag.Dirty))
            Type = monoView.JobElementPolygonType ?? _type;
        if (dirtyStatusMask == null || flagRadius.HasFlag(MultipleValuesFlag.Dirty))
            Radius = monoView.JobElementRadius ?? _radius;
        if (dirtyStatusMask == null || flagSides.HasFlag(MultipleValuesFlag.Dirty))
            Sides = monoView.JobElementSides ?? _sides;
        if (dirtyStatusMask == null || flagSpokeRatio.HasFlag(MultipleValuesFlag.Dirty))
            SpokeRatio = monoView.JobElementSpokeRatio ?? _spokeRatio;
        if (dirtyStatusMask == null || flagCornerRadius.HasFlag(MultipleValuesFlag.Dirty))
            CornerRadius = monoView.JobElementCornerRadius ?? _cornerRadius;
    }

    /// <inheritdoc/>
    protected override PropertyMask DoGetUIMask() => new MarkableJobElementMask();

    /// <inheritdoc/>
    protected override void DoCompareWith(JobElementHolder jobElementHolder, JobElementHolder other, PropertyMask dirtyStatusMask)
    {
        // Other element types and other mask types leave the mask untouched. A property already
        // flagged MixedOrNotApplicable stays flagged and is not compared again.
        if (dirtyStatusMask is MarkableJobElementMask && other.JobElement is MarkablePolygon poly)
        {
            var typ = typeof(MarkablePolygonSettingView);
            var key = dirtyStatusMask.GetPropertyFullName(typ, nameof(MarkablePolygonSettingView.JobElementPolygonType));
            var flag = dirtyStatusMask.PropertyMap[key];
            if (!flag.HasFlag(MultipleValuesFlag.MixedOrNotApplicable) && Type != poly.Type)
                dirtyStatusMask.AddFlag(key, MultipleValuesFlag.MixedOrNotApplicable);

            key = dirtyStatusMask.GetPropertyFullName(typ, nameof(MarkablePolygonSettingView.JobElementRadius));
            flag = dirtyStatusMask.PropertyMap[key]; 
            // Doubles count as different only when they are 5e-7 or more apart, so 25000 and
            // 25000.0000001 stay a single value.
            if (!flag.HasFlag(MultipleValuesFlag.MixedOrNotApplicable) && Math.Abs(Radius - poly.Radius) >= _delta * 10)
                dirtyStatusMask.AddFlag(key, MultipleValuesFlag.MixedOrNotApplicable);

            key = dirtyStatusMask.GetPropertyFullName(typ, nameof(MarkablePolygonSettingView.JobElementSides));
            flag = dirtyStatusMask.PropertyMap[key];
            if (!flag.HasFlag(MultipleValuesFlag.MixedOrNotApplicable) && Sides != poly.Sides)
                dirtyStatusMask.AddFlag(key, MultipleValuesFlag.MixedOrNotApplicable);

            key = dirtyStatusMask.GetPropertyFullName(typ, nameof(MarkablePolygonSettingView.JobElementSpokeRatio));
            flag = dirtyStatusMask.PropertyMap[key];
            if (!flag.HasFlag(MultipleValuesFlag.MixedOrNotApplicable) && Math.Abs(SpokeRatio - poly.SpokeRatio) >= _delta * 10)
                dirtyStatusMask.AddFlag(key, MultipleValuesFlag.MixedOrNotApplicable);

            key = dirtyStatusMask.GetPropertyFullName(typ, nameof(MarkablePolygonSettingView.JobElementCornerRadius));
            flag = dirtyStatusMask.PropertyMap[key];
            if (!flag.HasFlag(MultipleValuesFlag.MixedOrNotApplicable) && Math.Abs(CornerRadius - poly.CornerRadius) >= _delta * 10)
                dirtyStatusMask.AddFlag(key, MultipleValuesFlag.MixedOrNotApplicable);
        }
    }

    /// <inheritdoc/>
    public override void CreateFromBox(dvec3 p0, dvec3 p1)
    {
        // Diameter and height defined by delta between the two wizard points.
        var delta = (p1 - p0).xy;

        // Radius is half of diameter
        Radius = Math.Abs(delta.x / 2);

        // The position is the vector p0 + delta / 2
        var offset = p0 + new dvec3(delta / 2, 0);

        // Translate to center of wizard rectangle and eventually scales it into an ellipse.
        MarkableConfiguration.ModelMatrix = dmat4.Translate(offset) * dmat4.Scale(1.0, Math.Abs(delta.y / delta.x), 1.0);
    }
}
