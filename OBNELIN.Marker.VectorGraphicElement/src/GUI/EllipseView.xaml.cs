/*
 * Edits an ellipse command's center, orientation, sweep angle, axes ratio and helix flag, and
 * shows the radius and length derived from them. Most setters go through
 * SetPropertyInvokeCommandChanged. Both the start-point hook and the command-changed hook call
 * UpdateStats, which rebuilds the derived values from the current fields and StartPoint.
 */
using GlmSharp;
using OBNELIN.Marker.Common.GUI;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using System.Windows;
using static OBNELIN.Marker.VectorGraphicElement.MetafileCommand.EllipseToMetafileCommand;

namespace OBNELIN.Marker.VectorGraphicElement.GUI
{
    /// <summary>
    /// Interaction logic for EllipseView.xaml
    /// </summary>
    public partial class EllipseView : BaseVectorGraphicElementView, IHelpView
    {
        /// <summary>
        /// Defaults: the sweep starts at π (half a turn) and the minor-to-major axes ratio at 0.5.
        /// </summary>
        private double _sweepAngle = Math.PI;
        private double _orientationAngle;
        private double _axesRatio = 0.5;
        private double _radius;
        private dvec3 _center = dvec3.Zero;
        private bool _isHelix;

        public double OrientationAngle
        {
            get => _orientationAngle;
            set => SetPropertyInvokeCommandChanged(ref _orientationAngle, value);
        }

        public double SweepAngle
        {
            get => _sweepAngle;
            set => SetPropertyInvokeCommandChanged(ref _sweepAngle, value);
        }

        public double AxesRatio
        {
            get => _axesRatio;
            set => SetPropertyInvokeCommandChanged(ref _axesRatio, value);
        }

        public double Radius
        {
            get => _radius;
            // Radius is derived in UpdateStats, so it uses plain SetProperty and does not signal a
            // command change.
            set => SetProperty(ref _radius, value);
        }

        public dvec3 Center
        {
            get => _center;
            set => SetPropertyInvokeCommandChanged(ref _center, value);
        }

        public bool IsHelix
        {
            get => _isHelix;
            set => SetPropertyInvokeCommandChanged(ref _isHelix, value);
        }

        public bool ShowTrailingZeros { get => true; }

        public EllipseView()
        {
            DataContext = this;
            InitializeComponent();
        }

        public string GetHelpID() => "nameddest_Table_029";

        protected override void OnStartPointChanged() => UpdateStats();

        protected override void OnCommandChanged() => UpdateStats();

        private void UpdateStats()
        {
            // The radius is the length of the offset from Center to StartPoint after
            // PointTransformation. For example, an offset of (3, 4, 0) that the transformation
            // leaves unchanged gives 5.
            Radius = Utils.TransformPoint(StartPoint - Center, PointTransformation).Length;

            // A temporary command measures the arc from the current values. The end point is zero
            // and IsHelix is not passed. The null-forgiving Length!.Value throws if the command
            // returns no length.
            Length = new EllipseToMetafileCommand
            {
                SegmentEndPointPair = (StartPoint, dvec3.Zero),
                AxesRatio = AxesRatio,
                CenterPoint = Center,
                OrientationAngle = OrientationAngle,
                SweepAngle = SweepAngle
            }.Length!.Value;
        }
    }
}
