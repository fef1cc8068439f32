/*
 * Builds an axis-aligned rectangle centred on the origin, with sharp or rounded corners, and links
 * its size and corner radius to a MarkableRectangleSettingView. BuildContent draws one closed
 * path. DoShowUI and DoShowUICallback copy values to and from the view, honouring the mask's Dirty
 * flags when several elements are edited. DoCompareWith flags values that differ across a
 * selection. CreateFromBox takes the size and centre from two opposite corners and places the
 * shape through the model matrix rather than by moving its points.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using GlmSharp;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Common.GUI;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;

namespace OBNELIN.MarkerPlugin.JobElements;

/// <summary>
/// A markable rectangle.
/// </summary>
[PluginMetadata("Rectangle", "Simple rectangle", @"MarkableRectangle.cs")]
public class MarkableRectangle : BaseMarkableVectorGraphic
{
	/// <summary>
	/// Size of this rectangle.
	/// </summary>
	public dvec2 Size
    {
        get => _size;
        set => UpdateField(ref _size, value);
    }

    /// <summary>
    /// Corner radius.
    /// </summary>
    public double CornerRadius
    {
        get => _cornerRadius;
        set => UpdateField(ref _cornerRadius, value);
    }

    /// <summary>
    /// Same tolerance as in the polygon: below it a corner radius counts as zero, and ten times it
    /// is used when comparing radii.
    /// </summary>
    private const double _delta = 5e-8;
    private dvec2 _size = new dvec2(50e3 /* 50 mm */, 50e3);
    private double _cornerRadius;

    /// <inheritdoc/>
    public override void Initialize() => BuildContent();

    /// <inheritdoc />
    [SuppressMessage("Style", "IDE0008:Use explicit type", Justification = "Performance")]
    protected override void BuildContent()
    {
        lock (DirtyFlagLocker)
        {
            Logger.Debug($"Rebuilding rectangle '{PluginMetadata.ShortLabel}' of size {Size} with center at {MarkableConfiguration.Offset}");
            var layer = VectorGraphicEngine.AddLayer();
            // A corner radius within 5e-8 of zero, of either sign, gives sharp corners.
            if (Math.Abs(_cornerRadius) < _delta)
            {
                // Runs counterclockwise from the bottom-left corner and back to it. A 50000 square
                // goes from (−25000, −25000) through (25000, −25000), (25000, 25000) and (−25000,
                // 25000).
                var path = layer.AddPath(-0.5 * new dvec3(Size.x, Size.y, 0), false, false);
                path.LineTo(new dvec3(+0.5 * Size.x, -0.5 * Size.y, 0));
                path.LineTo(+0.5 * new dvec3(Size.x, Size.y, 0));
                path.LineTo(new dvec3(-0.5 * Size.x, 0.5 * Size.y, 0));
                path.LineTo(-0.5 * new dvec3(Size.x, Size.y, 0));
            }
            else
            {
                // The radius is capped at half the shorter side, so opposite arcs can meet but not
                // overlap: for a 50000 × 20000 rectangle with radius 15000 it becomes 10000.
                var fixedR = Math.Min(Math.Min(Size.x, Size.y) / 2, _cornerRadius);
                // Starts on the bottom edge just right of the bottom-left arc. Each edge is
                // followed by a quarter-turn arc around the centre of its corner circle, and the
                // last arc, at the bottom-left, ends back at the start.
                var path = layer.AddPath(new dvec3(-0.5 * Size.x + fixedR, -0.5 * Size.y, 0), false, false);
                path.LineTo(new dvec3(+0.5 * Size.x - fixedR, -0.5 * Size.y, 0));
                path.ArcTo(+Math.PI / 2, new dvec3(+0.5 * Size.x - fixedR, -0.5 * Size.y + fixedR, 0), false);
                path.LineTo(new dvec3(+0.5 * Size.x, +0.5 * Size.y - fixedR, 0));
                path.ArcTo(+Math.PI / 2, new dvec3(+0.5 * Size.x - fixedR, +0.5 * Size.y - fixedR, 0), false);
                path.LineTo(new dvec3(-0.5 * Size.x + fixedR, +0.5 * Size.y, 0));
                path.ArcTo(+Math.PI / 2, new dvec3(-0.5 * Size.x + fixedR, +0.5 * Size.y - fixedR, 0), false);
                path.LineTo(new dvec3(-0.5 * Size.x, -0.5 * Size.y + fixedR, 0));
                path.ArcTo(+Math.PI / 2, new dvec3(-0.5 * Size.x + fixedR, -0.5 * Size.y + fixedR, 0), false);
            }
        }
    }

    /// <inheritdoc/>
    protected override System.Windows.Controls.Control DoShowUI(JobElementHolder jobElementHolder, string id)
        => DoShowUI(jobElementHolder, id, null);

    /// <inheritdoc/>
    protected override System.Windows.Controls.Control DoShowUI(JobElementHolder jobElementHolder, string id, PropertyMask? dirtyStatusMask)
    {
        // The view holds the size as a three-component vector, so z is set to 0 here and dropped
        // again by .xy in the callback.
        var monoView = new MarkableRectangleSettingView {
            Mask = dirtyStatusMask,
            JobElementSize = new dvec3(Size, 0),
            CornerRadius = CornerRadius
        };

        return monoView;
    }

    /// <inheritdoc/>
    protected override void DoShowUICallback(JobElementHolder jobElementHolder, PluginSettingsView settingsView)
    {
        // Returns without changes when the settings panel holds a different kind of view.
        if (settingsView.CustomSettingsView is not MarkableRectangleSettingView monoView) return;
        var dirtyStatusMask = monoView.Mask as MarkableJobElementMask;

        MultipleValuesFlag flagSize = 0, flagCornerRadius = 0;
        if (dirtyStatusMask != null)
        {
            var typ = typeof(MarkableRectangleSettingView);
            var key = dirtyStatusMask.GetPropertyFullName(typ, nameof(MarkableRectangleSettingView.JobElementSize));
            flagSize = dirtyStatusMask.PropertyMap[key];
            key = dirtyStatusMask.GetPropertyFullName(typ, nameof(MarkableRectangleSettingView.CornerRadius));
            flagCornerRadius = dirtyStatusMask.PropertyMap[key];
        }

        // Without a mask both values are written; with one, only Dirty ones are. A null from the
        // view keeps the current value.
        if (dirtyStatusMask == null || flagSize.HasFlag(MultipleValuesFlag.Dirty))
            Size = monoView.JobElementSize?.xy ?? _size;
        if (dirtyStatusMask == null || flagCornerRadius.HasFlag(MultipleValuesFlag.Dirty))
            CornerRadius = monoView.CornerRadius ?? _cornerRadius;
    }

    /// <inheritdoc/>
    protected override PropertyMask DoGetUIMask() => new MarkableJobElementMask();

    /// <inheritdoc/>
    protected override void DoCompareWith(JobElementHolder jobElementHolder, JobElementHolder other, PropertyMask dirtyStatusMask)
    {
        // Only another rectangle, checked against a MarkableJobElementMask, is compared. Flags
        // already marked mixed are not rechecked.
        if (dirtyStatusMask is MarkableJobElementMask && other.JobElement is MarkableRectangle rectangle)
        {
            var typ = typeof(MarkableRectangleSettingView);
            var key = dirtyStatusMask.GetPropertyFullName(typ, nameof(MarkableRectangleSettingView.JobElementSize));
            var flag = dirtyStatusMask.PropertyMap[key];
            // The sizes differ when either component is 5e-8 or more apart, a tolerance ten times
            // tighter than the corner-radius check below.
            if (!flag.HasFlag(MultipleValuesFlag.MixedOrNotApplicable) &&
                (dvec2.Abs(Size - rectangle.Size) >= new dvec2(_delta)).Any)
                dirtyStatusMask.AddFlag(key, MultipleValuesFlag.MixedOrNotApplicable);

            key = dirtyStatusMask.GetPropertyFullName(typ, nameof(MarkableRectangleSettingView.CornerRadius));
            flag = dirtyStatusMask.PropertyMap[key];
            if (!flag.HasFlag(MultipleValuesFlag.MixedOrNotApplicable) && Math.Abs(CornerRadius - rectangle.CornerRadius) >= _delta * 10)
                dirtyStatusMask.AddFlag(key, MultipleValuesFlag.MixedOrNotApplicable);
        }
    }

    /// <inheritdoc/>
    public override void CreateFromBox(dvec3 p0, dvec3 p1)
    {
        // Size defined by delta between the two wizard points.
        Size = dvec2.Abs((p0 - p1).xy);

        // The position is the vector p0 + delta / 2
        var offset = p0 + ((p1 - p0) / 2);

        // Translate to center of wizard rectangle.
        MarkableConfiguration.ModelMatrix = dmat4.Translate(offset);
    }
}
