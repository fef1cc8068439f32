/*
 * Shows a marking job in a 3D chart, with the workpiece solid as a mesh and the vector graphic as
 * lines, all in millimetres. The chart is built once in the constructor. When the data context
 * becomes a ProjectVectorGraphicViewModel, the view gives that model its render and camera
 * callbacks and sizes the axes from the job workspace. Each render clears the chart and rebuilds
 * it. Every point goes from µm to mm, and its y and z are swapped, because the chart's vertical Y
 * axis carries the model's z and the chart's depth Z axis carries the model's y.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LightningChartLib.WPF.Charting;
using LightningChartLib.WPF.Charting.Axes;
using LightningChartLib.WPF.Charting.Series3D;
using LightningChartLib.WPF.Charting.Views.View3D;
using OBNELIN.Marker.Common.GUI;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using Utils = OBNELIN.Marker.VectorGraphicElement.Utils;

namespace OBNELIN.Marker.GUI.Plugin.Views
{
    public partial class ProjectVectorGraphicView : BaseSettingsView
    {
        private LightningChart _chart;
        /// <summary>
        /// Stays null until a matching data context arrives; UpdateWorkspace and OnRender read it,
        /// and they only run once it is set.
        /// </summary>
        private ProjectVectorGraphicViewModel _viewModel = null;

        /// <summary>
        /// Workspace extent in mm; the default of 100 applies only until UpdateWorkspace runs, and
        /// it sets the camera distance.
        /// </summary>
        private GlmSharp.dvec3 _workspaceSize = new GlmSharp.dvec3(100);
        /// <summary>
        /// Multiplying µm by this gives mm, e.g. 150000 µm × 0.001 = 150 mm.
        /// </summary>
        private readonly double _scaleµmToMm = 0.001;

        public ProjectVectorGraphicView()
        {
            InitializeComponent();
            // Must follow InitializeComponent, because CreateChart adds the chart to
            // grdProjection.
            CreateChart();
            DataContextChanged += OnDataContextChanged;
        }


        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Any other data context is ignored, and the previously bound view model stays in use.
            if (DataContext is not ProjectVectorGraphicViewModel vieModel)
                return;

            _viewModel = vieModel;
            // Plain assignment replaces callbacks set earlier instead of adding to them.
            vieModel.Render = OnRender;
            vieModel.SetCamera = OnSetCamera;
            UpdateWorkspace();
        }

        /// <summary>
        /// Picks fixed Euler angles for each face view, then resets distance and target so every
        /// preset frames the workspace the same way; an enum value not listed throws.
        /// </summary>
        private void OnSetCamera(CameraView view)
        {
            switch (view)
            {
                case CameraView.Top:
                    _chart.View3D.Camera.SetEulerAngles(-90, 0, 0);
                    break;
                case CameraView.Bottom:
                    _chart.View3D.Camera.SetEulerAngles(90, 0, 0);
                    break;
                case CameraView.Left:
                    _chart.View3D.Camera.SetEulerAngles(0, 90, 0);
                    break;
                case CameraView.Right:
                    _chart.View3D.Camera.SetEulerAngles(0, -90, 0);
                    break;
                case CameraView.Back:
                    _chart.View3D.Camera.SetEulerAngles(0, 180, 0);
                    break;
                case CameraView.Front:
                    _chart.View3D.Camera.SetEulerAngles(0, 0, 0);
                    break;
                default:
                    throw new ArgumentException($"Unknown view: {view}.");
            }

            // Distance is 1.3 times the workspace width, e.g. 200 mm wide gives 260.
            _chart.View3D.Camera.ViewDistance = _workspaceSize.x * 1.3;
            _chart.View3D.Camera.Target = new PointDoubleXYZ(0, 0, 0);
        }

        private void CreateChart()
        {
            // The deployment key has to be set before the first LightningChart instance is
            // created.
            LightningChart.SetDeploymentKey(_deploymentKey);
            _chart = new LightningChart();
            // BeginUpdate batches all the setup below until the matching EndUpdate at the end.
            _chart.BeginUpdate();
            _chart.Title.Visible = false;
            _chart.ActiveView = ActiveView.View3D;
            _chart.ChartBackground.Color = Color.FromRgb(230, 230, 230);
            Grid.SetColumnSpan(_chart, 2);
            // Puts the chart in the grid's last row, spanning both columns.
            Grid.SetRow(_chart, grdProjection.RowDefinitions.Count - 1);
            grdProjection.Children.Add(_chart);
            View3D view3D = _chart.View3D;

            // Hide chart walls
            foreach (WallBase wall in view3D.GetWalls())
                wall.Visible = false;

            // Change FrameBox style
            view3D.FrameBox.Style = FrameBox.FrameBoxStyle.LinesAndInfill;
            view3D.FrameBox.LineColor = Color.FromRgb(100, 100, 100);

            // Set lights
            view3D.Lights.Clear();
            // Switching to Off first and then to Day leaves only the Day scheme active.
            view3D.SetPredefinedLightingScheme(LightingScheme.Off);
            view3D.SetPredefinedLightingScheme(LightingScheme.Day);

            // Set camera
            view3D.Camera.SetPredefinedCamera(PredefinedCamera.DefaultView);
            view3D.Camera.MinimumViewDistance = 1;
            view3D.Camera.ViewDistance = _workspaceSize.x * 1.3;

            // Set axes units
            view3D.XAxisPrimary3D.Units.Text = "mm";
            view3D.YAxisPrimary3D.Units.Text = "mm";
            view3D.ZAxisPrimary3D.Units.Text = "mm";

            // Set axis titles
            view3D.XAxisPrimary3D.Title.Text = "X";
            // The chart's Y axis shows the model's z values, so it is titled "Z"; the depth axis
            // gets "Y".
            view3D.YAxisPrimary3D.Title.Text = "Z";
            view3D.ZAxisPrimary3D.Title.Text = "Y"; // depth axis

            // Place Z-axis label at the back to improve visibility
            view3D.ZAxisPrimary3D.Location = AxisZLocation3D.AxisOffsetMax;

            view3D.LegendBox.ShowCheckboxes = false;
            view3D.OrientationArrows.Visible = true;
            view3D.OrientationArrows.ArrowLength = 50;
            view3D.OrientationArrows.ArrowWidth = 1.0;

            // Dispatcher.Invoke runs EndUpdate on the chart's UI thread.
            Dispatcher.Invoke(_chart.EndUpdate);
        }


        /// <summary>
        /// Converts workspace size and offset to mm and centres each axis range on the offset. For
        /// example, a workspace of (200000, 100000, 50000) µm with zero offset gives X −100..100,
        /// chart Y (model z) −25..25 and chart Z (model y) −50..50.
        /// </summary>
        private void UpdateWorkspace()
        {
            // Extract µm → mm
            _workspaceSize = _viewModel.JobDefinition.Workspace * _scaleµmToMm;
            GlmSharp.dvec3 center = _viewModel.JobDefinition.WorkspaceOffset * _scaleµmToMm;

            // Update view
            _chart.View3D.Dimensions.SetValues(_workspaceSize.x, _workspaceSize.z, _workspaceSize.y);

            // Compute ranges for workspace size
            GlmSharp.dvec3 lowerRange = center - _workspaceSize / 2;
            GlmSharp.dvec3 upperRange = center + _workspaceSize / 2;

            // Update display ranges
            // Note X => X, Z => Y, Y => Z
            _chart.View3D.XAxisPrimary3D.SetRange(lowerRange.x, upperRange.x);
            _chart.View3D.YAxisPrimary3D.SetRange(lowerRange.z, upperRange.z);
            _chart.View3D.ZAxisPrimary3D.SetRange(lowerRange.y, upperRange.y);

            // Disable scrolling on each axis
            _chart.View3D.XAxisPrimary3D.AllowScrolling = false;
            _chart.View3D.YAxisPrimary3D.AllowScrolling = false;
            _chart.View3D.ZAxisPrimary3D.AllowScrolling = false;
        }


        private void OnRender()
        {
            _chart.BeginUpdate();

            // Clearing both collections makes each render replace the previous one instead of
            // stacking on it.
            _chart.View3D.MeshModels.Clear();
            _chart.View3D.PointLineSeries3D.Clear();

            // Render solid
            RenderMesh(_viewModel.Transformation, _viewModel.Solid);

            //  Render markable vector graphic
            RenderVectorGraphic(_viewModel.JobElementHolder.JobElement as BaseMarkableVectorGraphic, _viewModel.JobElementHolder.MarkableConfiguration.ModelMatrix, Colors.Black);

            // Render vector graphic preview, when selected
            RenderVectorGraphic(_viewModel.VectorPreview, _viewModel.JobElementHolder.MarkableConfiguration.ModelMatrix, Colors.Red);

            // Closes the BeginUpdate above on the UI thread so the whole scene is redrawn once.
            Dispatcher.Invoke(_chart.EndUpdate);
        }


        /// <summary>
        /// Each facet becomes six vertices. The first triangle is wound 0,2,1 and the second 0,1,2,
        /// so with back-face culling one copy shows from each side. For example, 10 facets give 60
        /// vertices and 60 entries in aN, and an empty solid gives empty arrays.
        /// </summary>
        private void RenderMesh(GlmSharp.dmat4 trafo, BaseMarkableSolid solid)
        {
            MeshModel model = new MeshModel(_chart.View3D, Axis3DBinding.Primary, Axis3DBinding.Primary, Axis3DBinding.Primary);

            int numFacets = solid.Facets.Count;
            PointFloat3D[] aV = new PointFloat3D[numFacets * 6];
            const int NormalReversalValue = int.MaxValue;
            // aN has one entry per vertex, all set to the same constant.
            int[] aN = Enumerable.Repeat(NormalReversalValue, numFacets * 6).ToArray();

            for (int i = 0; i < numFacets; i++)
            {
                // Transform to world space and scale from µm to mm
                PointFloat3D vertex0 = Utils.TransformPoint(solid.Facets[i].Point0, trafo, true).ToPointFloat3D(_scaleµmToMm);
                PointFloat3D vertex1 = Utils.TransformPoint(solid.Facets[i].Point1, trafo, true).ToPointFloat3D(_scaleµmToMm);
                PointFloat3D vertex2 = Utils.TransformPoint(solid.Facets[i].Point2, trafo, true).ToPointFloat3D(_scaleµmToMm);

                // Set vertices
                aV[i * 6] = vertex0;
                aV[i * 6 + 1] = vertex2;
                aV[i * 6 + 2] = vertex1;

                aV[i * 6 + 3] = vertex0;
                aV[i * 6 + 4] = vertex1;
                aV[i * 6 + 5] = vertex2;
            }

            model.Create(aV, aN);
            // The vertices are already in world mm, so the model keeps unit size at the origin.
            model.Size = new SizeDoubleXYZ(1, 1, 1);
            model.Position = new PointDoubleXYZ(0, 0, 0);
            model.Wireframe = false;
            model.Fill = true;
            model.ShadeMode = ShadeMode.Smooth;
            model.Cull = Cull.CullBack;
            model.AllowUserInteraction = false;
            _chart.View3D.MeshModels.Add(model);
        }

        /// <summary>
        /// All paths go into one multi-colour line series. A fully transparent point closes one
        /// path and opens the next, so the connecting segment between paths is invisible.
        /// </summary>
        private void RenderVectorGraphic(BaseMarkableVectorGraphic vectorGraphic, GlmSharp.dmat4 trafo, Color color)
        {
            // Create point line series
            PointLineSeries3D pointLineSeries = new PointLineSeries3D(_chart.View3D, Axis3DBinding.Primary, Axis3DBinding.Primary, Axis3DBinding.Primary);
            pointLineSeries.LineStyle.LineOptimization = LineOptimization.None;
            pointLineSeries.LineStyle.Pattern = LinePattern.Solid;
            pointLineSeries.PointsVisible = false;
            pointLineSeries.ShowInLegendBox = false;
            pointLineSeries.LineStyle.AntiAliasing = LineAntialias.None;
            pointLineSeries.MultiColorLine = true;

            // Create color jump between layers and paths
            Color colorJump = Color.FromArgb(0, 0, 0, 0);

            // Render vector graphic
            List<SeriesPoint3D> points = [];

            // Transform a vector graphic command to a 3D chart point 
            void RenderPoint(GlmSharp.dvec3 point, Color color) => points.Add(Utils.TransformPoint(point, trafo, true).ToSeriesPoint3D(_scaleµmToMm, color));

            // Render a layer, where each path will have a color jump in-between
            void RenderLayer(VectorGraphicLayer layer, Color color)
            {
                foreach (var path in layer.Paths)
                {
                    // Push initial path location with transparent color (color jump)
                    RenderPoint(path.Location, colorJump); // Color jump
                    // The same location is pushed again in the real colour so the path's first
                    // segment is drawn visibly.
                    RenderPoint(path.Location, color); // Initial path location


                    // Push every geometric command as point
                    foreach (var command in path.Commands.Where(x => x.IsGeometric))
                        points.AddRange(command.CreatePolyline(500, 100).Points.Select(x => Utils.TransformPoint(x, trafo, true).ToSeriesPoint3D(_scaleµmToMm, color)));

                    // We need a color jump for the next path, get the last point
                    var lastPoint = points.Last();

                    // Push last point again with transparent color (color jump)
                    points.Add(new(lastPoint.X, lastPoint.Y, lastPoint.Z, colorJump));
                }
            }

            // Fillings are generated separately from the outline layers and drawn after them in
            // the same colour and series.
            IList<VectorGraphicLayer> fillingLayers = vectorGraphic.VectorGraphicEngine.GetAllFillings(0, 1);

            foreach (var layer in vectorGraphic.VectorGraphicEngine.Layers)
                RenderLayer(layer, color);
            foreach (var layer in fillingLayers)
                RenderLayer(layer, color);
            // The series receives the finished point array only after every layer has been added.
            pointLineSeries.Points = points.ToArray();
            _chart.View3D.PointLineSeries3D.Add(pointLineSeries);
        }


        /// <summary>
        /// CreateChart reads this key before it builds the chart.
        /// </summary>
        private static readonly string _deploymentKey = "<LIGHTNINGCHART-DEPLOYMENT-KEY>";
    }

    // Extension/utility methods for vector graphics
    static class VectorGraphicExtensions
    {
        /// <summary>
        /// Scales and swaps y with z into chart order, e.g. (1000, 2000, 3000) µm at 0.001 gives
        /// (1, 3, 2).
        /// </summary>
        public static PointFloat3D ToPointFloat3D(this GlmSharp.dvec3 value, double scale)
        {
            return new((float)(value.x * scale), (float)(value.z * scale), (float)(value.y * scale));
        }

        public static SeriesPoint3D ToSeriesPoint3D(this GlmSharp.dvec3 value, double scale, Color color)
        {
            // Same y/z swap as ToPointFloat3D, but each component is cast to float before it is
            // scaled, and the point carries a colour.
            return new((float)value.x * scale, (float)value.z * scale, (float)value.y * scale, color);
        }
    }
}
