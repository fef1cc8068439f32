/*
 * Defines a markable vector-graphic job element that draws a face from two settings, a radius and
 * an eye scale factor, and connects those settings to SmileySettingsView. Initialize calls
 * BuildContent, which holds DirtyFlagLocker while it adds one layer of paths to the vector graphic
 * engine. DoShowUI copies the current values into a new view, and DoShowUICallback reads them back
 * while honouring an optional mask. DoCompareWith flags a property as having multiple values when
 * two Smiley elements edited together differ in it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using GlmSharp;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Common.GUI;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;
using OBNELIN.Marker.VectorGraphicElement;

namespace MyPlugins2
{
    [PluginMetadata("Smiley", "This job element creates a circle with eyes, nose and mouth.", "c:\\dev\\workspace\\LaserProcessing\\SampleCode\\Tutorials\\MyPlugins2\\Smiley.cs")]
    public class Smiley : BaseMarkableVectorGraphic
    {
        /// <summary>
        /// Default head radius; every coordinate built in BuildContent is a multiple of it.
        /// </summary>
        private double _radius = 25000;
        /// <summary>
        /// Eye radius as a fraction of the head radius: with the defaults, 25000 * 0.05 gives eyes
        /// of radius 1250.
        /// </summary>
        private double _eyeScaleFactor = 0.05;

        public double Radius
        {
            get { return _radius; }
            set { UpdateField(ref _radius, value); }
        }

        public double EyeScaleFactor {
            get { return _eyeScaleFactor; }
            set { UpdateField(ref _eyeScaleFactor, value); }
        }
        public override void Initialize()
        {
            BuildContent(); // always use lock in this method: lock (DirtyFlagLocker)
        }

        protected override void BuildContent()
        {
            lock (DirtyFlagLocker)
            {
                // With the defaults, nose_size is 6250, the eyes are centred at (-12500, 12500)
                // and (12500, 12500), and each eye path starts 1250 to the left of its centre,
                // e.g. at (-13750, 12500).
                var nose_size = Radius / 4; // size value for nose size
                var eye_radius = new dvec3(Radius * EyeScaleFactor, 0, 0); // radius value for width and height of eyes
                var eye_left = new dvec3(-Radius / 2, Radius / 2, 0);  // left eye placement
                var eye_right = new dvec3(Radius / 2, Radius / 2, 0); // right eye placement
                var eye_left_target = eye_left - eye_radius; // start point of the left eye circle
                var eye_right_target = eye_right - eye_radius; // start point of the right eye circle
                var nose_top = new dvec3(0, -nose_size / 2, 0); // nose start point
                var mouth_left = new dvec3(-Radius / 2, -Radius / 2, 0); // left mouth placement
                var mouth_right = new dvec3(0, Radius / 2, 0); // center of the mouth arc
                var layer = VectorGraphicEngine.AddLayer();
                // The head starts on the circle at (-Radius, 0) and turns a full 2π around the
                // origin, so its radius is Radius.
                var head = layer.AddPath(new dvec3(-Radius, 0, 0));
                head.ArcTo(2 * Math.PI, dvec3.Zero);
                // Each eye is its own path, starting one eye radius left of its centre and turning
                // a full circle around that centre.
                var left_eye = layer.AddPath(eye_left_target);
                left_eye.ArcTo(2 * Math.PI, eye_left);
                var right_eye = layer.AddPath(eye_right_target);
                right_eye.ArcTo(2 * Math.PI, eye_right);
                // With the defaults the nose runs from (0, -3125) to (0, 6250).
                var nose = layer.AddPath(nose_top);
                nose.LineTo(new dvec3(0, nose_size, 0));
                // The mouth is left open: a single arc of angle 1 from (-Radius/2, -Radius/2)
                // around mouth_right.
                var mouth = layer.AddPath(mouth_left);
                mouth.ArcTo(1, mouth_right);
            }
        }

        protected override Control DoShowUI(JobElementHolder jobElementHolder, string id)
        {
            return DoShowUI(jobElementHolder, id, null);
        }

        protected override Control DoShowUI(JobElementHolder jobElementHolder, string id, PropertyMask mask)
        {
            return new SmileySettingsView() {Mask = mask, Radius = Radius, EyeScaleFactor = EyeScaleFactor};
        }

        protected override void DoShowUICallback(JobElementHolder jobElementHolder, PluginSettingsView settingsView)
        {
            // Any other kind of custom view is ignored, because only this one carries these
            // values.
            if (settingsView.CustomSettingsView is SmileySettingsView)
            {
                var view = settingsView.CustomSettingsView as SmileySettingsView;
                var mask = view.Mask as MarkableJobElementMask;
                var maskValueRadius = MultipleValuesFlag.None;
                var maskValueEyeScaleFactor = MultipleValuesFlag.None;
                // A mask of any other type is read as no mask. The full names are built from the
                // view type and the property name, the same pair DoCompareWith uses, so both
                // methods address the same entries.
                if (mask != null)
                {
                    var viewType = typeof(SmileySettingsView);
                    var name = mask.GetPropertyFullName(viewType, nameof(SmileySettingsView.Radius));
                    maskValueRadius = mask.PropertyMap[name];
                    name = mask.GetPropertyFullName(viewType, nameof(SmileySettingsView.EyeScaleFactor));
                    maskValueEyeScaleFactor = mask.PropertyMap[name];
                }

                // Without a mask every value is taken; with one, only fields the view flagged
                // Changed are written, so differing values left untouched stay per element.
                // A null view value keeps the current one.
                if (mask == null || maskValueRadius.HasFlag(MultipleValuesFlag.Changed))
                    Radius = view.Radius ?? _radius;
                if (mask == null || maskValueEyeScaleFactor.HasFlag(MultipleValuesFlag.Changed))
                    EyeScaleFactor = view.EyeScaleFactor ?? _eyeScaleFactor;
            }
        }

        /// <summary>
        /// DoCompareWith and DoShowUICallback act only on this mask type.
        /// </summary>
        protected override PropertyMask DoGetUIMask()
        {
            return new MarkableJobElementMask();
        }

        /// <summary>
        /// Does nothing unless the mask is a MarkableJobElementMask and the other element is a
        /// Smiley. A flag that is already set stays set. Otherwise a value is flagged when the two
        /// elements differ by at least 5e-07, so radii of 25000 and 25000.0000001 count as equal.
        /// </summary>
        protected override void DoCompareWith(JobElementHolder jobElementHolder, JobElementHolder other, PropertyMask mask)
        {
            if (mask is MarkableJobElementMask)
                if (other.JobElement is Smiley)
                {
                    var otherJob = other.JobElement as Smiley;
                    var name = mask.GetPropertyFullName(typeof(SmileySettingsView), nameof(Radius));
                    var maskValue = mask.PropertyMap[name];
                    if (!maskValue.HasFlag(MultipleValuesFlag.MultipleValues))
                        if (Math.Abs(Radius - otherJob.Radius) >= 5e-07)
                            mask.AddFlag(name, MultipleValuesFlag.MultipleValues);

                    name = mask.GetPropertyFullName(typeof(SmileySettingsView), nameof(EyeScaleFactor));
                    maskValue = mask.PropertyMap[name];
                    if (!maskValue.HasFlag(MultipleValuesFlag.MultipleValues))
                        if (Math.Abs(EyeScaleFactor - otherJob.EyeScaleFactor) >= 5e-07)
                            mask.AddFlag(name, MultipleValuesFlag.MultipleValues);
                }
        }
    }
}
