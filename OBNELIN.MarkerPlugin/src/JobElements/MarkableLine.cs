/*
 * Defines a straight-line job element that builds one vector path along its local x axis and
 * trades its length and centering with a settings view. BuildContent draws the segment either
 * symmetric about the origin or starting at it. CreateFromBox derives Length and a model matrix
 * from a dragged diagonal. DoShowUI fills a MarkableLineSettingView from the current values,
 * DoShowUICallback copies them back guarded by a property mask, and DoCompareWith marks mask
 * entries DIRTY where another line's values differ.
 */
using System;
using System.Windows.Controls;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;
using OBNELIN.Marker.Profile.Model;
using GlmSharp;
using OBNELIN.Marker.Common.GUI;

namespace OBNELIN.MarkerPlugin.JobElements
{
    /// <summary>
    /// Represents a line with a define center and length.
    /// </summary>
    [PluginMetadata(label: "Line", description: "Simple line")]
    public class MarkableLine : BaseMarkableVectorGraphic
    {
        /// <summary>
        /// The length of the line in µm.
        /// </summary>
        public double Length
        {
            get => _length;
            set => UpdateField(ref _length, value);
        }
        
        /// <summary>
        /// If true, the line is centered around the origin of the job element / vector graphics element.
        /// </summary>
        public bool Centered
        {
            get => _centered;
            set => UpdateField(ref _centered, value);
        }

        private double _length = 50000;
        private bool _centered;

        public MarkableLine() {
            IsFillable = false;
            MarkerProfile.MarkingMode = MarkingMode.Vector;
            // Centered is set through the property here, so new lines start centered even though
            // the field itself defaults to false.
            Centered = true;
            EnvelopingOutline = EnvelopingOutline.LINE;
        }

        public override void Initialize()
        {
            BuildContent();
        }

        protected override void BuildContent()
        {
            lock (DirtyFlagLocker)
            {
                var logger = Logger;
                logger.Debug(string.Format("Rebuilding line '{0}' of length {1} with center at {2}", 
                    PluginMetadata.ShortLabel, Length, MarkableConfiguration.Offset
                ));
                // With the default Length of 50000, the centered path runs from (-25000,0,0) to
                // (25000,0,0); otherwise it runs from (0,0,0) to (50000,0,0).
                if(Centered)
                    VectorGraphicEngine.AddLayer().AddPath(-0.5*new dvec3(Length,0, 0)).LineTo(0.5*new dvec3(Length, 0, 0));
                else
                    VectorGraphicEngine.AddLayer().AddPath(new dvec3(0)).LineTo(new dvec3(Length, 0, 0));
            }
        }

        protected override Control DoShowUI(JobElementHolder jobElementHolder, string id)
        {
           // Forwards to the mask overload with a null mask, so the view is created with Mask set
           // to null.
           return DoShowUI(jobElementHolder, id, null);
        }

        protected override Control DoShowUI(JobElementHolder jobElementHolder, string id, Marker.Common.PropertyMask dirtyStatusMask)
        {
            return new MarkableLineSettingView{
                Mask = dirtyStatusMask,
                Length = Length,
                Centered = Centered};
        }

        protected override void DoShowUICallback(JobElementHolder jobElementHolder, PluginSettingsView settingsView)
        {
            // Any other view type makes the callback return without changing Length or Centered.
            var view = settingsView.CustomSettingsView as MarkableLineSettingView;
            if(view is null)
                return;
            var mask = view.Mask as MarkableJobElementMask;
            // Both statuses start at the flag type's default value and are only read from the mask
            // when one is present.
            var statusL = default(Marker.Common.MultipleValuesFlag);
            var statusC = default(Marker.Common.MultipleValuesFlag);
            if (mask != null)
            {
                var pName = mask.GetPropertyFullName(typeof(MarkableLineSettingView), nameof(view.Length));
                statusL = mask.PropertyMap[pName];
                
                pName = mask.GetPropertyFullName(typeof(MarkableLineSettingView), nameof(view.Centered));
                statusC = mask.PropertyMap[pName];
            }
                
            // Without a mask both values are always applied; with one, a value is applied only
            // when its status has NOT_DIRTY. A null view value keeps the current field value.
            if(mask == null || statusL.HasFlag(Marker.Common.MultipleValuesFlag.NOT_DIRTY))
                Length = view.Length ?? _length;
            if(mask == null || statusC.HasFlag(Marker.Common.MultipleValuesFlag.NOT_DIRTY))
                Centered = view.Centered ?? _centered;
        }

        protected override Marker.Common.PropertyMask DoGetUIMask()
        {
            // Supplies the mask type that DoShowUICallback and DoCompareWith test for before
            // reading per-property statuses.
            return new MarkableJobElementMask();
        }


        protected override void DoCompareWith(JobElementHolder jobElementHolder, JobElementHolder other, Marker.Common.PropertyMask dirtyStatusMask)
        {
            // Only compares when the mask is a MarkableJobElementMask and the other element is
            // also a MarkableLine.
            if (dirtyStatusMask is MarkableJobElementMask && other.JobElement is MarkableLine olderJe)
            {
                var pName = dirtyStatusMask.GetPropertyFullName(typeof(MarkableLineSettingView), nameof(MarkableLineSettingView.Length));
                var sL = dirtyStatusMask.PropertyMap[pName];
                // Entries already DIRTY are not rechecked. Lengths count as different only when
                // they differ by at least 0.5e-6, so 50000 against 50000.0000004 leaves the entry
                // unchanged.
                if (!sL.HasFlag(Marker.Common.MultipleValuesFlag.DIRTY))
                    if (Math.Abs(Length - olderJe.Length) >= 0.5 * 1e-6)
                        dirtyStatusMask.AddFlag(pName, Marker.Common.MultipleValuesFlag.DIRTY);
                
                pName = dirtyStatusMask.GetPropertyFullName(typeof(MarkableLineSettingView), nameof(MarkableLineSettingView.Centered));
                var sC = dirtyStatusMask.PropertyMap[pName];
                if (!sC.HasFlag(Marker.Common.MultipleValuesFlag.DIRTY))
                    if (Centered != olderJe.Centered)
                        dirtyStatusMask.AddFlag(pName, Marker.Common.MultipleValuesFlag.DIRTY);
            }
        }
        public override void CreateFromBox(dvec3 p0, dvec3 p1)
        {
            var diag = (p1 - p0);
            // For p0 = (0,0,0) and p1 = (30000,40000,0), Length is 50000, the center is
            // (15000,20000,0) and the angle is atan2(40000,30000). The matrix rotates the segment
            // first and then translates it to the midpoint, which matches the diagonal when
            // Centered is true.
            Length = diag.xy.Length;
            var center = p0 + diag / 2.0;
            var angle = diag.xy.Angle;
            MarkableConfiguration.ModelMatrix = dmat4.Translate(center) * dmat4.RotateZ(angle);
        }
    }
}
