using System;
using System.Windows.Controls;
using System.Windows.Media;
using GlmSharp;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.GUI;

namespace OBNELIN.MarkerPlugin.JobElements
{
    /// <summary>
    /// Represents helix in z-direction. Define is by a radius, ratio and height and the number of turns.
    /// </summary>
    [PluginMetadata(label: "Helix", description: "Helix in Z-direction.")]
    public class MarkableHelix : BaseMarkableVectorGraphic
    {
        /// <summary>
        /// The radius of the helix at the startpoint.
        /// </summary>
        public double Radius
        {
            get => _radius;
            set => UpdateField(ref _radius, value);
        }
        /// <summary>
        /// The ratio between x and y size of the helix, i.e. how much the cut appears as an ellipse.
        /// </summary>
        public double Ratio
        {
            get => _ratio;
            set => UpdateField(ref _ratio, value);
        }
        
        /// <summary>
        /// The height of the helix.
        /// </summary>
        public double ZDimension
        {
            get => _zDimension;
            set => UpdateField(ref _zDimension, value);
        }
        
        /// <summary>
        /// The number of turns of the helix.
        /// </summary>
        public double Turns
        {
            get => _turns;
            set => UpdateField(ref _turns, value);
        }
        
        /// <summary>
        /// If true, the helix is flattened at the ends, i.e. the end spiral and the start point spiral are on top of each other with planes parralell to the x,y-plane.
        /// </summary>
        public bool FlatEnds
        {
            get => _flatEnds;
            set => UpdateField(ref _flatEnds, value);
        }
        
        /// <summary>
        /// The orientation of the helix.
        /// </summary>
        public SweepDirection Orientation
        {
            get => _orientation;
            set => UpdateField(ref _orientation, value);
        }

        
        private double _radius = 25000;
        private double _zDimension = -1000;
        private double _ratio = 1;
        private double _turns = 1;
        private SweepDirection _orientation;
        private bool _flatEnds = false;

        public MarkableHelix() : base()
        {
            EnvelopingOutline = EnvelopingOutline.BOUNDING_BOX;
            IsFillable = false;
        }

        public override void Initialize()
        {
            BuildContent();
        }

        protected override void BuildContent()
        {
            lock (DirtyFlagLocker)
            {
                Logger.Debug(
                    $"Rebuilding helix '{PluginMetadata.ShortLabel}' of radius {Radius} with center at {MarkableConfiguration.Offset}");
                // The path starts on the negative x axis at distance Radius from the origin, so
                // the helix is centred on the origin of the element.
                var path = VectorGraphicEngine.AddLayer().AddPath(new dvec3(-Radius, 0, 0));
                // Counterclockwise gives positive angles and clockwise negative ones, so one flag
                // flips the direction of every ellipse segment below.
                var clockWiseAngleModifier = Orientation == SweepDirection.Counterclockwise ? 1 : -1;
                // With flat ends, a full turn at z = 0 comes before the rising part, so the helix
                // starts on a closed ring in the x,y-plane.
                if (FlatEnds)
                    path.EllipseTo(0, clockWiseAngleModifier * 2 * Math.PI, Ratio, dvec3.Zero, false);
                // The rising part sweeps 2π·Turns and ends at depth ZDimension. For example, Turns
                // = 1.5 with the default -1000 ends 1000 below the start after three half turns.
                path.EllipseTo(0, clockWiseAngleModifier * 2 * Math.PI * Turns, Ratio, new dvec3(0, 0, ZDimension),true);
                // The closing flat turn stays at depth ZDimension, so it lies parallel to the
                // starting ring.
                if (FlatEnds)
                    path.EllipseTo(0, clockWiseAngleModifier * 2 * Math.PI, Ratio, new dvec3(0, 0, ZDimension), false);       
            }
        }


        protected override Control DoShowUI(JobElementHolder jobElementHolder, string id)
        {
            return DoShowUI(jobElementHolder, id, null);
        }

        protected override Control DoShowUI(JobElementHolder jobElementHolder, string id, Marker.Common.PropertyMask dirtyStatusMask)
        {
            return new MarkableHelixSettingView() {Mask = dirtyStatusMask, 
                Radius = Radius, Ratio = Ratio, ZDimension = ZDimension, Turns = Turns, FlatEnds = FlatEnds, Orientation = Orientation};
        }

        protected override void DoShowUICallback(JobElementHolder jobElementHolder, PluginSettingsView settingsView)
        {
            if (!(settingsView.CustomSettingsView is MarkableHelixSettingView view))
                return;
            Radius = view.Radius;
            Ratio = view.Ratio;
            ZDimension = view.ZDimension;
            Turns = view.Turns;
            FlatEnds = view.FlatEnds;
            Orientation = view.Orientation;;
        }
        
        public override void CreateFromBox(dvec3 p0, dvec3 p1)
        {
            // Only the x,y extent of the box is used, so the depth of the dragged points never
            // changes the helix.
            var diag = (p1 - p0).xy;
            Radius = Math.Abs(diag.x / 2.0);
            // If the box has zero width, diag.x is zero and this ratio is not a finite number.
            Ratio = Math.Abs(diag.y / diag.x);
            // The centre is the middle of the box, and the model matrix moves the origin-centred
            // path there. For example, p0 = (0,0), p1 = (100,40) gives Radius 50, Ratio 0.4 and
            // centre (50,20).
            var center = p0 + new dvec3(diag, 0) / 2.0;
            MarkableConfiguration.ModelMatrix = dmat4.Translate(center);
        }
    }
}
