/*
 * Builds a spiral as one vector path in a new layer of the vector-graphic engine, and passes its
 * parameters to and from a settings view. BuildContent picks one of three generators: a round
 * spiral whose wraps come from Radius, InnerRadius and Pitch, a rectangular spiral with rounded
 * corners, or a variant whose corners all have one fixed radius. The last two are sized by Span
 * and Turns instead. Every property setter goes through UpdateField. DoShowUI, DoShowUICallback
 * and DoCompareWith move all thirteen parameters between this element and a
 * MarkableSpiralSettingView: DoCompareWith flags parameters that differ from another spiral in a
 * mask, and the callback writes back only the parameters flagged dirty.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using GlmSharp;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using static OBNELIN.Shared.Extensions;

namespace OBNELIN.MarkerPlugin.JobElements;

[PluginMetadata("Spiral", "Simple spiral")]
public class MarkableSpiral : BaseMarkableVectorGraphic
{
    /// <summary>
    /// Tolerance used by DoCompareWith: double parameters closer than this count as equal.
    /// </summary>
    private const double _delta = 5e-07;
    /// <summary>
    /// Read only by the round builder, together with InnerRadius, StartAngle and ChordLength; the
    /// rectangular and fixed-radius builders never use these four.
    /// </summary>
    private double _radius = 25000;
    private double _pitch = 5000;
    /// <summary>
    /// Target chord length of the round spiral; outer wraps end up with longer chords, see
    /// BuildRegularSpiral.
    /// </summary>
    private double _chordLength = 250;
    /// <summary>
    /// Added directly to the angle passed to Math.Cos and Math.Sin, so it is in radians.
    /// </summary>
    private double _startAngle;
    private double _innerRadius;
    private SweepDirection _orientation = SweepDirection.Counterclockwise;
    private SpiralDirection _direction = SpiralDirection.Outwards;
    private SpiralType _type;
    /// <summary>
    /// Straight-side lengths of the innermost turn for the rectangular and fixed-radius builders;
    /// the larger component becomes the long side.
    /// </summary>
    private dvec2 _span = new(50000, 10000);
    /// <summary>
    /// Turn count for the rectangular and fixed-radius builders; the round builder derives its wrap
    /// count from Radius, InnerRadius and Pitch.
    /// </summary>
    private int _turns = 5;
    /// <summary>
    /// Turns before this index are built and then discarded, so drawing starts at this turn.
    /// </summary>
    private int _startTurn;
    /// <summary>
    /// Corner radius as a fraction of Pitch, used only when UseFixedRadius is set and Type is not
    /// Regular.
    /// </summary>
    private double _fixedRadius = 0.5;
    private bool _useFixedRadius;

    public double Radius
    {
        get => _radius;
        set => UpdateField(ref _radius, value);
    }

    public double Pitch
    {
        get => _pitch;
        set => UpdateField(ref _pitch, value);
    }

    public dvec2 Span
    {
        get => _span;
        set => UpdateField(ref _span, value);
    }

    public double ChordLength
    {
        get => _chordLength;
        set => UpdateField(ref _chordLength, value);
    }

    public double StartAngle
    {
        get => _startAngle;
        set => UpdateField(ref _startAngle, value);
    }

    public double InnerRadius
    {
        get => _innerRadius;
        set => UpdateField(ref _innerRadius, value);
    }

    public int Turns
    {
        get => _turns;
        set => UpdateField(ref _turns, value);
    }

    public int StartTurn
    {
        get => _startTurn;
        set => UpdateField(ref _startTurn, value);
    }

    public double FixedRadius
    {
        get => _fixedRadius;
        set => UpdateField(ref _fixedRadius, value);
    }

    public bool UseFixedRadius
    {
        get => _useFixedRadius;
        set => UpdateField(ref _useFixedRadius, value);
    }

    public SweepDirection Orientation
    {
        get => _orientation;
        set => UpdateField(ref _orientation, value);
    }

    public SpiralDirection Direction
    {
        get => _direction;
        set => UpdateField(ref _direction, value);
    }

    public SpiralType Type
    {
        get => _type;
        set => UpdateField(ref _type, value);
    }

    public MarkableSpiral()
    {
        IsFillable = false;
        MarkerProfile.MarkingMode = MarkingMode.Contour;
        EnvelopingOutline = EnvelopingOutline.BoundingBox;
    }

    /// <summary>
    /// Generates the geometry straight away with the current parameter values.
    /// </summary>
    public override void Initialize() => BuildContent();

    protected override void BuildContent()
    {
        lock (DirtyFlagLocker)
        {
            Logger.Debug($"Rebuilding spiral '{PluginMetadata.ShortLabel}' of size {Radius} with center at {MarkableConfiguration.Offset}");
            // Type takes precedence: UseFixedRadius is read only when Type is not Regular, and a
            // non-Regular type without it gets the rectangular builder.
            if (Type == SpiralType.Regular)
                BuildRegularSpiral();
            else if (UseFixedRadius)
                BuildFixedRadiusSpiral();
            else
                BuildRectangularSpiral();
        }
    }

    /// <summary>
    /// Traces an Archimedean spiral as straight chords. The radius grows by Pitch per full turn of
    /// alpha, and each pass of the outer loop draws one wrap q.
    /// </summary>
    private void BuildRegularSpiral()
    {
        // Origin
        const double x0 = 0;
        const double y0 = 0;

        // Extreme turns
        var qStart = (Radius - InnerRadius) / Pitch - 1.0;
        var qEnd = 0.0;

        // Adapt the starting angle considering the marking orientation
        var alpha0 = StartAngle * (Orientation == SweepDirection.Counterclockwise ? 1 : -1);

        // First step
        var isFirstStep = true;

        // Outwards
        var qStartEffective = Direction == SpiralDirection.Outwards ? qEnd : qStart;
        var qEndEffective = Direction == SpiralDirection.Outwards ? qStart : qEnd;
        var qSign = Direction == SpiralDirection.Outwards ? 1 : -1;

        // Inwards starts at 2π − alpha0 and counts alpha down. Because orientationDeltaAlpha also
        // flips with qSign, the drawn angle rises in both cases, so the rotation sense depends
        // only on Orientation.
        var alpha = Direction == SpiralDirection.Outwards ? alpha0 : -alpha0 + 2 * Math.PI;

        // Create the layer
        var layer = VectorGraphicEngine.AddLayer();
        VectorGraphicPath path = null;
        // Multiplying by qSign lets one condition serve both directions: outwards it keeps q ≤
        // qStart, inwards it keeps q ≥ 0. A fractional qStart such as 4.5 gives q = 0..4 outwards
        // but 4.5, 3.5 … 0.5 inwards.
        for (var q = qStartEffective; qSign * q <= qEndEffective; q = q + qSign)

        {
            // Current radius (+half a wrap)
            var radius = InnerRadius + Pitch * (q + 0.5);

            // Circumference
            var circumference = 2 * Math.PI * radius;

            // Adapt number of steps to the inner or outer radius
            var qRoot = Math.Max(1, Math.Sqrt(q));
            // Points per wrap are the wrap's mid circumference over ChordLength, divided by √q
            // once q > 1. Example with the defaults at q = 4: mid radius 22500, circumference ≈
            // 141372, /250 ≈ 565, /2 ≈ 283 points, deltaAlpha ≈ 0.022 rad, so the chords are about
            // 500 long.
            var w = circumference / ChordLength / qRoot;
            // At least 30 chords per wrap, however large ChordLength is.
            w = Math.Max(w, 30);

            // Resolution in rad / wrap
            var deltaAlpha = 2 * Math.PI / w;

            // Adapt the sign of the marking orientation
            var absOrientationDeltaAlpha = Orientation == SweepDirection.Counterclockwise ? 1 : -1;
            // orientationDeltaAlpha is −1 for clockwise, which mirrors the spiral by negating the
            // angle.
            var orientationDeltaAlpha = qSign * absOrientationDeltaAlpha;

            // Create the wrap
            for (var deltaPhi = Direction == SpiralDirection.Outwards ? alpha0 + 2 * Math.PI : alpha0;
                 qSign * alpha <= deltaPhi; alpha = alpha + deltaAlpha * qSign)
            {
                // Position
                var x = x0 + (InnerRadius + Pitch * (q + 0.5 * (alpha / Math.PI))) * Math.Cos(orientationDeltaAlpha * alpha);
                var y = y0 + (InnerRadius + Pitch * (q + 0.5 * (alpha / Math.PI))) * Math.Sin(orientationDeltaAlpha * alpha);
                var position = new dvec3(x, y, 0);

                if (isFirstStep)
                {
                    // Only the very first point opens the path; every later point, across all
                    // wraps, is a LineTo on that same path.
                    path = layer.AddPath(position, false, false);
                    isFirstStep = false;
                }
                else
                    path.LineTo(position);
            }

            // Slightly recover to be at the start angle
            alpha -= 2 * Math.PI * qSign;
        }
    }

    /// <summary>
    /// Draws a rectangular spiral whose straight sides are joined by arcs, laid out with the longer
    /// Span side along x. A single matrix then swaps, mirrors and recentres the whole path. width
    /// starts at Pitch and grows by Pitch after each half turn; each corner size is half of how far
    /// width exceeds the short side.
    /// </summary>
    private void BuildRectangularSpiral()
    {
        var layer = VectorGraphicEngine.AddLayer();
        VectorGraphicPath path = null;

        double width = Pitch;
        double cornerArcLength = 0;

        var spiralDirection = 0;
        // spiralDirection is the index of the longer Span component (x on ties), and
        // reverseSpiralDirection is the shorter one.
        if (Span.x < Span.y) spiralDirection = 1;

        var reverseSpiralDirection = 1 - spiralDirection;

        // Short side measured in pitches; with the default Span (50000, 10000) and Pitch 5000, n
        // is 2.
        var n = Span[reverseSpiralDirection] / Pitch;

        for (var i = 0; i < Turns; i++)
        {
            if (path == null)
                path = layer.AddPath(dvec3.Zero, false, false);

            // On reaching StartTurn the path is moved to its current end and emptied. Earlier
            // turns are built only to find where turn StartTurn begins; StartTurn 0 or Turns or
            // more drops nothing.
            if (i != 0 && i == StartTurn)
            {
                // Move the path location to its current end point
                path.Location = path.EndPoint;

                // Remove all commands from the metafile
                path.RemoveMetafileCommandRange(0, path.Commands.Count);
            }

            // Holds only on the first turn, because width starts at Pitch and only grows. The
            // first side ends at −long + short/2, which is −50000 + 2500 + 2500 = −45000 with the
            // defaults. It is followed by a π arc, given the point width/2 below the current end.
            if (width <= Pitch)
            {
                if (Span[spiralDirection] > 0)
                    path.LineTo(new dvec3(-Span[spiralDirection] - (i - (n - 1) / 2) * Pitch + width / 2, i * Pitch, 0));
                path.ArcTo(Math.PI, path.EndPoint + new dvec3(0, -width / 2, 0), false);
            }
            else
            {
                var position = new dvec3(-Span[spiralDirection], i * Pitch, 0);
                // cornerArcLength is half the amount by which width exceeds the short side. While
                // that is under Pitch/2, the corner is held at Pitch/2, the end of the horizontal
                // side moves right by the difference, and the vertical side becomes width − Pitch
                // instead of the short side.
                cornerArcLength = (width - Span[reverseSpiralDirection]) / 2;
                var arcSide = Span[reverseSpiralDirection];
                if (cornerArcLength < Pitch / 2)
                {
                    position -= new dvec3(cornerArcLength - 0.5 * Pitch, 0, 0);
                    cornerArcLength = Pitch / 2;
                    arcSide = width - Pitch;
                }

                if (Span[spiralDirection] > 0)
                    path.LineTo(position);
                path.ArcTo(Math.PI / 2, path.EndPoint + new dvec3(0, -cornerArcLength, 0), false);
                if (Span[reverseSpiralDirection] > 0)
                    path.LineTo(path.EndPoint + new dvec3(0, -arcSide, 0));
                path.ArcTo(Math.PI / 2, path.EndPoint + new dvec3(cornerArcLength, 0, 0), false);
            }
            width += Pitch;
            var pos = new dvec3(0, -(i + 1) * Pitch, 0);
            // Same clamp for the second half turn, now one Pitch wider, with the shift mirrored to
            // the left. With the defaults on turn 0, width is 10000, cornerArcLength 0 is raised
            // to 2500, pos becomes (−2500, −5000) and arcSide2 becomes 5000.
            cornerArcLength = (width - Span[reverseSpiralDirection]) / 2;
            var arcSide2 = Span[reverseSpiralDirection];
            if (cornerArcLength < Pitch / 2)
            {
                pos += new dvec3(cornerArcLength - 0.5 * Pitch, 0, 0);
                cornerArcLength = Pitch / 2;
                arcSide2 = width - Pitch;
            }

            if (Span[spiralDirection] > 0)
                path.LineTo(pos);
            path.ArcTo(Math.PI / 2, path.EndPoint + new dvec3(0, cornerArcLength, 0), false);

            // On the first turn only, the path's Location is set to (end x − Pitch, 0).
            if (i == 0)
                path.Location = new dvec3(path.EndPoint.x - Pitch, 0, 0);

            if (Span[reverseSpiralDirection] > 0)
                path.LineTo(path.EndPoint + new dvec3(0, arcSide2, 0));

            // The last arc is cut to |asin((c − Pitch)/c)|, so the spiral stops before completing
            // that corner. With the defaults on turn 4, width is 50000, c is 20000 and the angle
            // is asin(0.75) ≈ 0.85 rad instead of π/2; a c equal to Pitch gives 0.
            var arcAngle = (i == Turns - 1) ? Math.Abs(Math.Asin((cornerArcLength - Pitch) / cornerArcLength)) : Math.PI / 2;
            path.ArcTo(arcAngle, path.EndPoint + new dvec3(-cornerArcLength, 0, 0), false);
            width += Pitch;
        }

        var matrix = dmat4.Identity;
        // The geometry was built with the long side on x; when Span.y is larger, these columns
        // swap the x and y axes.
        if (Span.y > Span.x)
            matrix = new dmat4(dvec4.UnitY, dvec4.UnitX, dvec4.UnitZ, dvec4.UnitW);

        // Clockwise is obtained by mirroring x.
        if (Orientation == SweepDirection.Clockwise)
            matrix *= dmat4.Scale(-1, 1, 1);

        if (path == null)
            return;

        // Only points of PolyLineMetafileCommand commands are measured, and only x is recentred
        // here, unlike the fixed-radius builder. Appending the translation to the matrix applies
        // it before the swap and the mirror, in the frame where the points were measured.
        var points = path.Commands.OfType<PolyLineMetafileCommand>().SelectMany(x => x.Points);
        if (points.Any())
        {
            var maxX = points.Max(p => p.x);
            var minX = points.Min(p => p.x);
            matrix *= dmat4.Translate(-(maxX + minX) / 2.0, 0, 0);
        }

        if (matrix != dmat4.Identity)
            path.Transform(matrix);

        // Inwards is the finished outward path reversed. The shortened final arc therefore becomes
        // its start, and the turns dropped by StartTurn are still the innermost ones.
        if (Direction == SpiralDirection.Inwards)
            path.ReverseOrder(DefaultPenNumber, true);
    }

    /// <summary>
    /// Same layout and post-processing as the rectangular builder, except that every corner is a
    /// quarter arc of radius r and the side lengths come straight from Span. L starts at Span, both
    /// components grow by Pitch after each half turn, and each segment is placed relative to the
    /// current end point.
    /// </summary>
    private void BuildFixedRadiusSpiral()
    {
        // Create the layer
        var layer = VectorGraphicEngine.AddLayer();
        VectorGraphicPath path = null;

        var matrix = dmat4.Identity;

        var spiralDirection = 0;
        if (Span.x < Span.y) spiralDirection = 1;

        var reverseSpiralDirection = 1 - spiralDirection;

        // FixedRadius is a fraction of Pitch: the defaults 0.5 × 5000 give r = 2500.
        var r = FixedRadius * Pitch;

        var LInit = new dvec2(Span);
        var L = LInit;

        // Loop on turns
        for (var i = 0; i < Turns; i++)
        {
            if (path == null)
                path = layer.AddPath(dvec3.Zero, false, false);

            if (i != 0 && i == StartTurn)
            {
                // Move the path location to its current end point
                path.Location = path.EndPoint;

                // Remove all commands from the metafile
                path.RemoveMetafileCommandRange(0, path.Commands.Count);
            }

            // A side of zero or negative length is skipped, which leaves only the arcs.
            if (L[spiralDirection] > 0)
                path.LineTo(path.EndPoint + new dvec3(-L[spiralDirection], 0, 0));

            path.ArcTo(Math.PI / 2, path.EndPoint + new dvec3(0, -r, 0), false);

            if (L[reverseSpiralDirection] > 0)
                path.LineTo(path.EndPoint + new dvec3(0, -L[reverseSpiralDirection], 0));

            path.ArcTo(Math.PI / 2, path.EndPoint + new dvec3(r, 0, 0), false);

            // Turn i therefore uses Span + 2i·Pitch for its first half and Span + (2i + 1)·Pitch
            // for its second half.
            L += new dvec2(Pitch);

            if (L[spiralDirection] > 0)
                path.LineTo(path.EndPoint + new dvec3(L[spiralDirection], 0, 0));

            path.ArcTo(Math.PI / 2, path.EndPoint + new dvec3(0, r, 0), false);

            // On the last turn the final upward side is shortened by Pitch·(1 − FixedRadius), 2500
            // with the defaults, and the closing arc below is left out. The shortening applies
            // only when that side is drawn.
            var cornerOffset = (i == Turns - 1) ? Pitch * (1 - FixedRadius) : 0;
            if (L[reverseSpiralDirection] > 0)
                path.LineTo(path.EndPoint + new dvec3(0, L[reverseSpiralDirection] - cornerOffset, 0));

            if (i != Turns - 1)
                path.ArcTo(Math.PI / 2, path.EndPoint + new dvec3(-r, 0, 0), false);
            L += new dvec2(Pitch);
        }

        if (path == null)
            return;

        // Orientation
        if (Span.y > Span.x)
            matrix = new dmat4(dvec4.UnitY, dvec4.UnitX, dvec4.UnitZ, dvec4.UnitW);

        if (Orientation == SweepDirection.Clockwise)
            matrix *= dmat4.Scale(-1, 1, 1);

        // Unlike the rectangular builder, this centres on the bounding box of all polyline points
        // in x, y and z, so the spiral is centred on both axes.
        var points = path.Commands.OfType<PolyLineMetafileCommand>().SelectMany(x => x.Points);
        if (points.Any())
        {
            var pointMax = dvec3.MinValue;
            var pointMin = dvec3.MaxValue;
            foreach (var point in points)
            {
                pointMax = dvec3.Max(pointMax, point);
                pointMin = dvec3.Min(pointMin, point);
            }

            matrix *= dmat4.Translate(-(pointMax + pointMin) / 2);
        }

        if (matrix != dmat4.Identity)
            path.Transform(matrix);

        if (Direction == SpiralDirection.Inwards)
            path.ReverseOrder(DefaultPenNumber, true);
    }

    /// <summary>
    /// Without a mask, the view opens with a null Mask, which the callback treats as "write back
    /// everything".
    /// </summary>
    protected override Control DoShowUI(JobElementHolder jobElementHolder, string id) => DoShowUI(jobElementHolder, id, null);

    protected override Control DoShowUI(JobElementHolder jobElementHolder, string id, PropertyMask dirtyStatusMask)
    {
        var view = new MarkableSpiralSettingView
        {
            Mask = dirtyStatusMask,
            ChordLength = ChordLength,
            Direction = Direction,
            Radius = Radius,
            Orientation = Orientation,
            Pitch = Pitch,
            StartAngle = StartAngle,
            InnerRadius = InnerRadius,
            JobElementSpiralType = Type,
            Span = Span.ToBindablePoint(),
            Turns = Turns,
            StartTurn = StartTurn,
            UseFixedRadius = UseFixedRadius,
            FixedRadius = FixedRadius
        };
        return view;
    }

    protected override void DoShowUICallback(JobElementHolder jobElementHolder, PluginSettingsView settingsView)
    {
        // Any other custom view is ignored and no parameter changes.
        if (settingsView.CustomSettingsView is not MarkableSpiralSettingView view) return;
        // A mask that is not a MarkableJobElementMask is treated like no mask: d is null and every
        // parameter is written back.
        var d = view.Mask as MarkableJobElementMask;
        var radiusFlag = MultipleValuesFlag.NotDirty;
        var chordLengthFlag = MultipleValuesFlag.NotDirty;
        var directionFlag = MultipleValuesFlag.NotDirty;
        var orientationFlag = MultipleValuesFlag.NotDirty;
        var pitchFlag = MultipleValuesFlag.NotDirty;
        var startAngleFlag = MultipleValuesFlag.NotDirty;
        var innerRadiusFlag = MultipleValuesFlag.NotDirty;
        var typeFlag = MultipleValuesFlag.NotDirty;
        var spanFlag = MultipleValuesFlag.NotDirty;
        var turnsFlag = MultipleValuesFlag.NotDirty;
        var startTurnFlag = MultipleValuesFlag.NotDirty;
        var useFixedRadiusFlag = MultipleValuesFlag.NotDirty;
        var fixedRadiusFlag = MultipleValuesFlag.NotDirty;

        // Flags are looked up under the setting view's property names, the same keys that
        // DoCompareWith sets.
        if (d != null)
        {
            var t = typeof(MarkableSpiralSettingView);
            radiusFlag = d.PropertyMap[d.GetPropertyFullName(t, "Radius")];
            chordLengthFlag = d.PropertyMap[d.GetPropertyFullName(t, "ChordLength")];
            directionFlag = d.PropertyMap[d.GetPropertyFullName(t, "Direction")];
            orientationFlag = d.PropertyMap[d.GetPropertyFullName(t, "Orientation")];
            pitchFlag = d.PropertyMap[d.GetPropertyFullName(t, "Pitch")];
            startAngleFlag = d.PropertyMap[d.GetPropertyFullName(t, "StartAngle")];
            innerRadiusFlag = d.PropertyMap[d.GetPropertyFullName(t, "InnerRadius")];
            typeFlag = d.PropertyMap[d.GetPropertyFullName(t, nameof(MarkableSpiralSettingView.JobElementSpiralType))];
            spanFlag = d.PropertyMap[d.GetPropertyFullName(t, nameof(MarkableSpiralSettingView.Span))];
            turnsFlag = d.PropertyMap[d.GetPropertyFullName(t, nameof(MarkableSpiralSettingView.Turns))];
            startTurnFlag = d.PropertyMap[d.GetPropertyFullName(t, nameof(MarkableSpiralSettingView.StartTurn))];
            useFixedRadiusFlag = d.PropertyMap[d.GetPropertyFullName(t, nameof(MarkableSpiralSettingView.UseFixedRadius))];
            fixedRadiusFlag = d.PropertyMap[d.GetPropertyFullName(t, nameof(MarkableSpiralSettingView.FixedRadius))];
        }

        // A parameter is written only when there is no mask or its flag has DirtyFlag. A null view
        // value keeps the current field, and writes go through the setters and so through
        // UpdateField.
        if (d == null || radiusFlag.HasFlag(MultipleValuesFlag.DirtyFlag))
            Radius = view.Radius ?? _radius;
        if (d == null || chordLengthFlag.HasFlag(MultipleValuesFlag.DirtyFlag))
            ChordLength = view.ChordLength ?? _chordLength;
        if (d == null || directionFlag.HasFlag(MultipleValuesFlag.DirtyFlag))
            Direction = view.Direction ?? _direction;
        if (d == null || orientationFlag.HasFlag(MultipleValuesFlag.DirtyFlag))
            Orientation = view.Orientation ?? _orientation;
        if (d == null || pitchFlag.HasFlag(MultipleValuesFlag.DirtyFlag))
            Pitch = view.Pitch ?? _pitch;
        if (d == null || startAngleFlag.HasFlag(MultipleValuesFlag.DirtyFlag))
            StartAngle = view.StartAngle ?? _startAngle;
        if (d == null || innerRadiusFlag.HasFlag(MultipleValuesFlag.DirtyFlag))
            InnerRadius = view.InnerRadius ?? _innerRadius;
        if (d == null || typeFlag.HasFlag(MultipleValuesFlag.DirtyFlag))
            Type = view.JobElementSpiralType ?? _type;
        // Span is converted back from the view's bindable point; a null point keeps the current
        // Span.
        if (d == null || spanFlag.HasFlag(MultipleValuesFlag.DirtyFlag))
            Span = view.Span?.ToDvec2() ?? _span;
        if (d == null || turnsFlag.HasFlag(MultipleValuesFlag.DirtyFlag))
            Turns = view.Turns ?? _turns;
        if (d == null || startTurnFlag.HasFlag(MultipleValuesFlag.DirtyFlag))
            StartTurn = view.StartTurn ?? _startTurn;
        if (d == null || useFixedRadiusFlag.HasFlag(MultipleValuesFlag.DirtyFlag))
            UseFixedRadius = view.UseFixedRadius ?? _useFixedRadius;
        if (d == null || fixedRadiusFlag.HasFlag(MultipleValuesFlag.DirtyFlag))
            FixedRadius = view.FixedRadius ?? _fixedRadius;
    }

    /// <summary>
    /// Returns a new MarkableJobElementMask, the mask type that DoCompareWith and DoShowUICallback
    /// act on.
    /// </summary>
    protected override PropertyMask DoGetUIMask() => new MarkableJobElementMask();

    /// <summary>
    /// Sets MultipleValues on each parameter where this spiral differs from the other holder's
    /// spiral. A flag already set is left alone, so after several comparisons it stays set if any
    /// pair differed. Nothing happens unless the mask is a MarkableJobElementMask and the other
    /// element is a MarkableSpiral.
    /// </summary>
    protected override void DoCompareWith(JobElementHolder jobElementHolder, JobElementHolder other, PropertyMask dirtyStatusMask)
    {
        if (dirtyStatusMask is MarkableJobElementMask && other.JobElement is MarkableSpiral spiral)
        {
            var t = typeof(MarkableSpiralSettingView);

            var propName = dirtyStatusMask.GetPropertyFullName(t, "Radius");
            var m = dirtyStatusMask.PropertyMap[propName];
            // Doubles count as different only when they differ by at least _delta; enums, ints and
            // bools are compared exactly.
            if (!m.HasFlag(MultipleValuesFlag.MultipleValues) && Math.Abs(Radius - spiral.Radius) >= _delta)
                dirtyStatusMask.AddFlag(propName, MultipleValuesFlag.MultipleValues);

            propName = dirtyStatusMask.GetPropertyFullName(t, "ChordLength");
            m = dirtyStatusMask.PropertyMap[propName];
            if (!m.HasFlag(MultipleValuesFlag.MultipleValues) && Math.Abs(ChordLength - spiral.ChordLength) >= _delta)
                dirtyStatusMask.AddFlag(propName, MultipleValuesFlag.MultipleValues);

            propName = dirtyStatusMask.GetPropertyFullName(t, "Direction");
            m = dirtyStatusMask.PropertyMap[propName];
            if (!m.HasFlag(MultipleValuesFlag.MultipleValues) && Direction != spiral.Direction)
                dirtyStatusMask.AddFlag(propName, MultipleValuesFlag.MultipleValues);

            propName = dirtyStatusMask.GetPropertyFullName(t, "Orientation");
            m = dirtyStatusMask.PropertyMap[propName];
            if (!m.HasFlag(MultipleValuesFlag.MultipleValues) && Orientation != spiral.Orientation)
                dirtyStatusMask.AddFlag(propName, MultipleValuesFlag.MultipleValues);

            propName = dirtyStatusMask.GetPropertyFullName(t, "Pitch");
            m = dirtyStatusMask.PropertyMap[propName];
            if (!m.HasFlag(MultipleValuesFlag.MultipleValues) && Math.Abs(Pitch - spiral.Pitch) >= _delta)
                dirtyStatusMask.AddFlag(propName, MultipleValuesFlag.MultipleValues);

            propName = dirtyStatusMask.GetPropertyFullName(t, "StartAngle");
            m = dirtyStatusMask.PropertyMap[propName];
            if (!m.HasFlag(MultipleValuesFlag.MultipleValues) && Math.Abs(StartAngle - spiral.StartAngle) >= _delta)
                dirtyStatusMask.AddFlag(propName, MultipleValuesFlag.MultipleValues);

            propName = dirtyStatusMask.GetPropertyFullName(t, "InnerRadius");
            m = dirtyStatusMask.PropertyMap[propName];
            if (!m.HasFlag(MultipleValuesFlag.MultipleValues) && Math.Abs(InnerRadius - spiral.InnerRadius) >= _delta)
                dirtyStatusMask.AddFlag(propName, MultipleValuesFlag.MultipleValues);

            propName = dirtyStatusMask.GetPropertyFullName(t, nameof(MarkableSpiralSettingView.JobElementSpiralType));
            m = dirtyStatusMask.PropertyMap[propName];
            if (!m.HasFlag(MultipleValuesFlag.MultipleValues) && Type != spiral.Type)
                dirtyStatusMask.AddFlag(propName, MultipleValuesFlag.MultipleValues);

            propName = dirtyStatusMask.GetPropertyFullName(t, nameof(MarkableSpiralSettingView.Span));
            m = dirtyStatusMask.PropertyMap[propName];
            // Span counts as different when the length of the difference vector reaches _delta, so
            // one tolerance covers both components.
            if (!m.HasFlag(MultipleValuesFlag.MultipleValues) && Math.Abs((Span - spiral.Span).Length) >= _delta)
                dirtyStatusMask.AddFlag(propName, MultipleValuesFlag.MultipleValues);

            propName = dirtyStatusMask.GetPropertyFullName(t, nameof(MarkableSpiralSettingView.Turns));
            m = dirtyStatusMask.PropertyMap[propName];
            if (!m.HasFlag(MultipleValuesFlag.MultipleValues) && Turns != spiral.Turns)
                dirtyStatusMask.AddFlag(propName, MultipleValuesFlag.MultipleValues);

            propName = dirtyStatusMask.GetPropertyFullName(t, nameof(MarkableSpiralSettingView.StartTurn));
            m = dirtyStatusMask.PropertyMap[propName];
            if (!m.HasFlag(MultipleValuesFlag.MultipleValues) && StartTurn != spiral.StartTurn)
                dirtyStatusMask.AddFlag(propName, MultipleValuesFlag.MultipleValues);

            propName = dirtyStatusMask.GetPropertyFullName(t, nameof(MarkableSpiralSettingView.UseFixedRadius));
            m = dirtyStatusMask.PropertyMap[propName];
            if (!m.HasFlag(MultipleValuesFlag.MultipleValues) && UseFixedRadius != spiral.UseFixedRadius)
                dirtyStatusMask.AddFlag(propName, MultipleValuesFlag.MultipleValues);

            propName = dirtyStatusMask.GetPropertyFullName(t, nameof(MarkableSpiralSettingView.FixedRadius));
            m = dirtyStatusMask.PropertyMap[propName];
            if (!m.HasFlag(MultipleValuesFlag.MultipleValues) && Math.Abs(FixedRadius - spiral.FixedRadius) >= _delta)
                dirtyStatusMask.AddFlag(propName, MultipleValuesFlag.MultipleValues);
        }
    }

    /// <summary>
    /// Fits the spiral to a dragged box. Radius becomes half the box width, and the model matrix
    /// first scales y by height/width, then moves the origin to the box centre. Example: p0 (0,0,0)
    /// and p1 (100,40,0) give Radius 50, centre (50,20,0) and a y scale of 0.4. Only the round
    /// builder reads Radius, so for the other types only the matrix changes.
    /// </summary>
    public override void CreateFromBox(dvec3 p0, dvec3 p1)
    {
        var size = (p1 - p0).xy;

        Radius = Math.Abs(size.x / 2);
        var c = p0 + new dvec3(size, 0) / 2;
        MarkableConfiguration.ModelMatrix = dmat4.Translate(c) * dmat4.Scale(1, Math.Abs(size.y / size.x), 1);
    }
}
