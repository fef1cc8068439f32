/*
 * Edits one quadratic curve segment with a control point and an end point. Their setters go
 * through SetPropertyInvokeCommandChanged, and Length is recomputed whenever the start point or
 * the command changes. The length comes from a QuadraticCurveToMetafileCommand built from the
 * start, control and end points, each transformed with PointTransformation.
 */
using GlmSharp;
using OBNELIN.Marker.Common.GUI;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using OBNELIN.Shared.GUI;
using System.Diagnostics.CodeAnalysis;
using System.Windows;

namespace OBNELIN.Marker.VectorGraphicElement.GUI
{
    /// <summary>
    /// Interaction logic for QuadraticCurveView.xaml
    /// </summary>
    [SuppressMessage("Language", "CS8767:Nullability of reference types in type of parameter doesn\'t match implicitly implemented member (possibly because of nullability attributes).", Justification = "<Pending>")]
    public partial class QuadraticCurveView : BaseVectorGraphicElementView, IHelpView
    {
        private dvec3 _controlPoint = dvec3.Zero;

        public dvec3 ControlPoint
        {
            get { return _controlPoint; }
            set { SetPropertyInvokeCommandChanged(ref _controlPoint, value, GetType()); }
        }

        private dvec3 _endPoint = dvec3.Zero;

        public dvec3 EndPoint
        {
            get { return _endPoint; }
            set { SetPropertyInvokeCommandChanged(ref _endPoint, value, GetType()); }
        }

        public bool ShowTrailingZeros => true;

        public QuadraticCurveView()
        {
            InitializeComponent();
            // The view binds to itself, so the XAML reads ControlPoint, EndPoint and
            // ShowTrailingZeros directly.
            DataContext = this;
        }

        public string GetHelpID()
        {
            return "nameddest_Table_029";
        }

        protected override void OnStartPointChanged() => UpdateStats();
        protected override void OnCommandChanged() => UpdateStats();
        private void UpdateStats()
        {
            // A temporary command is created only to evaluate its Length. The second element of
            // SegmentEndPointPair stays at zero.
            var command = new QuadraticCurveToMetafileCommand()
            {
                SegmentEndPointPair = (
                    Utils.TransformPoint(StartPoint, PointTransformation, false),
                    dvec3.Zero
                ),
                ControlPoint = Utils.TransformPoint(ControlPoint, PointTransformation, false),
                EndPoint = Utils.TransformPoint(EndPoint, PointTransformation, false)
            };

            Length = command.Length.Value;
        }
    }
}
