/*
 * Defines a markable ellipse job element and how its three parameters move between the element and
 * its settings view. BuildContent turns Radius, Ratio and OrientationAngle into one full
 * elliptical path centred on the local origin, while CreateFromBox derives those values from a
 * drawn box and places the shape through the model matrix. DoShowUI fills a view from the current
 * values, DoShowUICallback copies edited values back, and DoCompareWith marks parameters that
 * differ from another ellipse in a shared mask.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using GlmSharp;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Common.GUI;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;
using OBNELIN.Marker.VectorGraphicElement;
using SkiaSharp;

namespace OBNELIN.MarkerPlugin.JobElements
{
    /// <summary>
    /// Creates an ellipse
    /// </summary>
    [PluginMetadata("Ellipse", "Simple ellipse", @"D:\Git\Obrotor\OBNELIN.Marker\OBNELIN.MarkerPlugin\JobElements\MarkableEllipse.cs")]
    public class MarkableEllipse : BaseMarkableVectorGraphic
    {
        private double _radius = 25000;
        public double Radius
        {
            get => _radius;
            set => UpdateField(ref _radius, value);
        }

        /// <summary>
        /// Scales the second axis relative to Radius; CreateFromBox sets it to box height over
        /// width, so a 100 by 40 box gives 0.4.
        /// </summary>
        private double _ratio = 0.5;
        public double Ratio
        {
            get => _ratio;
            set => UpdateField(ref _ratio, value);
        }

        /// <summary>
        /// Passed to dmat4.RotateZ and EllipseTo, so it is used as an angle in radians about the Z
        /// axis.
        /// </summary>
        private double _orientationAngle = 0;
        public double OrientationAngle
        {
            get => _orientationAngle;
            set => UpdateField(ref _orientationAngle, value);
        }

        public MarkableEllipse()
        {
            EnvelopingOutline = EnvelopingOutline.Ellipse;
        }

        public override void Initialize()
        {
            BuildContent();
        }

        protected override void BuildContent()
        {
            // The rebuild runs under DirtyFlagLocker so other code taking the same lock does not
            // see a half-added layer.
            lock (DirtyFlagLocker)
            {
                // A full turn of 2π makes the path sweep the whole ellipse rather than an arc.
                var angleRange = Math.PI * 2;

                Logger.Debug($"Rebuilding ellipse '{PluginMetadata.ShortLabel}' of radius {Radius}, ratio {Ratio}, orientation angle {OrientationAngle} with center at {MarkableConfiguration.Offset}");

                var pCenter = dvec3.Zero;
                // The start vertex is (-Radius, 0, 0) rotated about Z; with Radius 25000 and angle
                // 0 it stays (-25000, 0, 0). The w of 1 makes the 4x4 rotation treat it as a
                // point.
                var start = (dmat4.RotateZ(OrientationAngle) * new dvec4(-Radius + pCenter.x, pCenter.y, pCenter.z, 1)).xyz;
                // Each call adds a new layer; the ellipse is centred at the local origin, and
                // where it ends up depends on the model matrix.
                VectorGraphicEngine.AddLayer().AddPath(start).EllipseTo(OrientationAngle, angleRange, Ratio, pCenter);
            }
        }

        protected override System.Windows.Controls.Control DoShowUI(JobElementHolder jobElementHolder, string id)
        {
            // A null mask means DoShowUICallback later copies every value back unconditionally.
            return DoShowUI(jobElementHolder, id, null);
        }

        protected override System.Windows.Controls.Control DoShowUI(JobElementHolder jobElementHolder, string id, PropertyMask dirtyStatusMask)
        {
            var settingView = new MarkableEllipseSettingView
            {
                Mask = dirtyStatusMask,
                Radius = Radius,
                OrientationAngle = OrientationAngle,
                Ratio = Ratio
            };
            return settingView;
        }

        protected override void DoShowUICallback(JobElementHolder jobElementHolder, PluginSettingsView settingsView)
        {
            // Settings from any other view type are ignored.
            if (!(settingsView.CustomSettingsView is MarkableEllipseSettingView view)) return;
            var mask = view.Mask as MarkableJobElementMask;
            var statusRadius = MultipleValuesFlag.None;
            var statusRatio = MultipleValuesFlag.None;
            var statusOrientation = MultipleValuesFlag.None;
            // With a mask, only properties whose flag includes Changed are copied back, so fields
            // the user did not edit keep this element's own values.
            if (mask != null)
            {
                var fullName = mask.GetPropertyFullName(typeof(MarkableEllipseSettingView), "Radius");
                statusRadius = mask.PropertyMap[fullName];
                fullName = mask.GetPropertyFullName(typeof(MarkableEllipseSettingView), "Ratio");
                statusRatio = mask.PropertyMap[fullName];
                fullName = mask.GetPropertyFullName(typeof(MarkableEllipseSettingView), "OrientationAngle");
                statusOrientation = mask.PropertyMap[fullName];
            }

            if (mask == null || statusRadius.HasFlag(MultipleValuesFlag.Changed))
                Radius = view.Radius ?? _radius;

            if (mask == null || statusRatio.HasFlag(MultipleValuesFlag.Changed))
                Ratio = view.Ratio ?? _ratio;

            if (mask == null || statusOrientation.HasFlag(MultipleValuesFlag.Changed))
                OrientationAngle = view.OrientationAngle ?? _orientationAngle;
        }

        protected override PropertyMask DoGetUIMask()
        {
            return new MarkableJobElementMask();
        }

        [SuppressMessage("ReSharper", "CompareOfFloatsByEqualityOperator")]
        protected override void DoCompareWith(JobElementHolder jobElementHolder, JobElementHolder other, PropertyMask dirtyStatusMask)
        {
            MarkableEllipse otherEllipse;
            // Nothing is recorded unless the mask is a MarkableJobElementMask and the other
            // element is also an ellipse.
            if (dirtyStatusMask is MarkableJobElementMask && (otherEllipse = other.JobElement as MarkableEllipse) != null)
            {
                var fullName = dirtyStatusMask.GetPropertyFullName(typeof(MarkableEllipseSettingView), "Radius");
                var status = dirtyStatusMask.PropertyMap[fullName];
                // Values closer than 5e-07 count as equal, so 25000 and 25000.0000001 are not
                // flagged; once Different is set it is not re-tested.
                if (!status.HasFlag(MultipleValuesFlag.Different) && Math.Abs(Radius - otherEllipse.Radius) >= 5e-07)
                    dirtyStatusMask.AddFlag(fullName, MultipleValuesFlag.Different);

                fullName = dirtyStatusMask.GetPropertyFullName(typeof(MarkableEllipseSettingView), "Ratio");
                status = dirtyStatusMask.PropertyMap[fullName];
                if (!status.HasFlag(MultipleValuesFlag.Different) && Math.Abs(Ratio - otherEllipse.Ratio) >= 5e-07)
                    dirtyStatusMask.AddFlag(fullName, MultipleValuesFlag.Different);

                fullName = dirtyStatusMask.GetPropertyFullName(typeof(MarkableEllipseSettingView), "OrientationAngle");
                status = dirtyStatusMask.PropertyMap[fullName];
                if (!status.HasFlag(MultipleValuesFlag.Different) && Math.Abs(OrientationAngle - otherEllipse.OrientationAngle) >= 5e-07)
                    dirtyStatusMask.AddFlag(fullName, MultipleValuesFlag.Different);
            }
        }

        public override void CreateFromBox(dvec3 p0, dvec3 p1)
        {
            var scale = p1 - p0;
            var scale2d = scale.xy;
            // Radius is half the box width: p0 (0,0,0) and p1 (100,40,0) give Radius 50, Ratio 0.4
            // and centre (50,20,0).
            Radius = Math.Abs(scale2d.x / 2);
            Ratio = Math.Abs(scale2d.y / scale2d.x);
            var center = p0 + new dvec3(scale2d, 0) / 2;
            // The model matrix is replaced by a pure translation, so any earlier rotation or scale
            // in it is dropped.
            MarkableConfiguration.ModelMatrix = dmat4.Translate(center);
        }
    }
}
