/*
 * Shows a marking job as a 3D LightningChart scene. Job values in micrometres are scaled to
 * millimetres, and the job's workspace fixes the chart axes, a flat reference grid and three
 * coloured origin lines. The view model gets delegates for refresh, camera and zoom. Each render
 * pass starts in PreRender, which builds the chart on first use and clears earlier results.
 * OnProcessingStageFinished then filters each processed job element and adds a solid mesh, a
 * vector-graphic line series or a bitmap rectangle. Chart changes are bracketed by BeginUpdate and
 * EndUpdate, and EndUpdate runs through the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using GlmSharp;
using LightningChartLib.WPF.Charting;
using LightningChartLib.WPF.Charting.Axes;
using LightningChartLib.WPF.Charting.Series3D;
using LightningChartLib.WPF.Charting.Views.View3D;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Plugin.Views;
using OBNELIN.Marker.GUI.Renderer2D.Views;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.Job.Executor;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using OBNELIN.Marker.VectorGraphicElement.Solid;

namespace OBNELIN.Marker.GUI.Renderer2D.Controls
{
    internal class Workspace3D : BaseWorkspaceCanvas
    {
        /// <summary>
        /// When true, PreRender disposes and recreates the chart on every pass, keeping its last
        /// width and height.
        /// </summary>
        private readonly bool FORCE_CHART_DEBUG_UPDATES = false;
        /// <summary>
        /// Registered once in the static constructor, before any chart instance is created.
        /// </summary>
        private static readonly string _deploymentKey = "<LIGHTNINGCHART_DEPLOYMENT_KEY>";
        private LightningChart _chart = null;
        /// <summary>
        /// Workspace extent in millimetres, 100 on each axis until UpdateWorkspace reads the job.
        /// CreateChart uses it for the first view distance.
        /// </summary>
        private dvec3 _workspaceSize = new dvec3(100);
        /// <summary>
        /// Workspace centre in millimetres. The axis ranges are laid out symmetrically around it.
        /// </summary>
        private dvec3 _workspaceOffset;
        /// <summary>
        /// Job geometry is in micrometres and the chart works in millimetres, so every coordinate
        /// sent to the chart is multiplied by this factor.
        /// </summary>
        private readonly double _scaleµmToMm = 0.001;

        /// <summary>
        /// Hands the view model callbacks so its commands can trigger a re-render, switch camera
        /// views and zoom. Call it before those commands are used, because camera and zoom act on
        /// _chart directly.
        /// </summary>
        internal void RegisterMainWorkspaceViewModel(MainWorkspaceViewModel vm)
        {
            vm.RefreshWorkspace3DDelegate = RenderAsync;
            vm.Camera = SetCamera;
            vm.Zoom3D = OnZoom;
        }

        /// <summary>
        /// Zooming scales the camera distance by 1.2 in each step. For example, 130 mm becomes
        /// about 108.3 mm on zoom in and 156 mm on zoom out. FitInView resets the perspective
        /// camera and the default distance.
        /// </summary>
        private void OnZoom(ZoomMode mode)
        {
            switch (mode)
            {
                case ZoomMode.ZoomIn:
                    _chart.View3D.Camera.ViewDistance /= 1.2;
                    break;

                case ZoomMode.ZoomOut:
                    _chart.View3D.Camera.ViewDistance *= 1.2;
                    break;

                case ZoomMode.FitInView:
                    _chart.View3D.Camera.SetPredefinedCamera(PredefinedCamera.Perspective);
                    SetDefaultViewDistance();

                    break;
            }
        }

        /// <summary>
        /// Each view sets fixed Euler angles in degrees, so Top pitches 90 and Left yaws -90.
        /// Afterwards the distance is reset and the target moved back to the origin, so earlier
        /// zoom or panning does not carry over. An unlisted enum value throws ArgumentException.
        /// </summary>
        private void SetCamera(CameraView view)
        {
            switch (view)
            {
                case CameraView.Top:
                    _chart.View3D.Camera.SetEulerAngles(90, 0, 0);
                    break;

                case CameraView.Front:
                    _chart.View3D.Camera.SetEulerAngles(0, 0, 0);
                    break;

                case CameraView.Bottom:
                    _chart.View3D.Camera.SetEulerAngles(-90, 0, 0);
                    break;

                case CameraView.Right:
                    _chart.View3D.Camera.SetEulerAngles(0, 90, 0);
                    break;

                case CameraView.Left:
                    _chart.View3D.Camera.SetEulerAngles(0, -90, 0);
                    break;

                case CameraView.Back:
                    _chart.View3D.Camera.SetEulerAngles(0, 180, 0);
                    break;

                default:
                    throw new ArgumentException($"Unknown view: {view}.");
            }

            SetDefaultViewDistance();

            _chart.View3D.Camera.Target = new PointDoubleXYZ(0, 0, 0);
        }

        /// <summary>
        /// The distance is tied to the workspace width. A 100 mm wide workspace gives 130 mm, which
        /// keeps the whole box in view.
        /// </summary>
        private void SetDefaultViewDistance() => _chart.View3D.Camera.ViewDistance = _workspaceSize.x * 1.3;

        /// <summary>
        /// Subscribes to job-setting changes so later edits resize the axes. DoDispose removes this
        /// handler.
        /// </summary>
        protected override void UpdateDataContext()
        {
            MainWorkspaceViewModel.JobSettingsChanged += UpdateWorkspace;
            UpdateWorkspace();
        }

        /// <summary>
        /// Converts the job workspace to millimetres first, so the values are ready even before the
        /// chart exists. PreRender calls this again after CreateChart, and the axes and references
        /// are built then.
        /// </summary>
        private void UpdateWorkspace()
        {
            _workspaceSize = MainWorkspaceViewModel.JobDefinition.Workspace * _scaleµmToMm;
            _workspaceOffset = MainWorkspaceViewModel.JobDefinition.WorkspaceOffset * _scaleµmToMm;

            if (_chart is null)
            {
                return;
            }

            // For example, a 100000 µm workspace with zero offset becomes 100 mm, giving min -50
            // and max 50 on that axis.
            dvec3 min = _workspaceOffset - _workspaceSize / 2;
            dvec3 max = _workspaceOffset + _workspaceSize / 2;

            _chart.BeginUpdate();

            // Set chart axis ranges to match workspace size
            _chart.View3D.Dimensions.SetValues(_workspaceSize.x, _workspaceSize.z, _workspaceSize.y);
            // The job's Y and Z are swapped onto the chart. Job Y goes to the chart's Z axis and
            // job Z to its vertical Y axis, matching the Dimensions order above and the axis
            // titles set in CreateChart.
            _chart.View3D.XAxisPrimary3D.SetRange(min.x, max.x);
            _chart.View3D.YAxisPrimary3D.SetRange(min.z, max.z);
            _chart.View3D.ZAxisPrimary3D.SetRange(min.y, max.y);

            // Disable scrolling, in order to not break min/max range
            _chart.View3D.XAxisPrimary3D.AllowScrolling = false;
            _chart.View3D.YAxisPrimary3D.AllowScrolling = false;
            _chart.View3D.ZAxisPrimary3D.AllowScrolling = false;

            // EndUpdate runs synchronously on the control's dispatcher thread, so this method can
            // also be reached from a JobSettingsChanged handler off that thread.
            Dispatcher.Invoke(_chart.EndUpdate);

            // The grid and origin lines are derived from the axis ranges just set, so they must be
            // redrawn after every range change.
            DrawOpticalReferences();
        }

        /// <summary>
        /// Keeps the chart filling this control. Before CreateChart has run there is nothing to
        /// resize, and the initial size comes from GetParentSize.
        /// </summary>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);

            if (_chart is not null)
            {
                _chart.BeginUpdate();

                _chart.Width = sizeInfo.NewSize.Width;
                _chart.Height = sizeInfo.NewSize.Height;

                Dispatcher.Invoke(_chart.EndUpdate);
            }
        }

        /// <summary>
        /// Falls back to 800 by 800 when the parent is not a FrameworkElement.
        /// </summary>
        private dvec2 GetParentSize()
        {
            var size = new dvec2(800, 800);

            if (Parent is FrameworkElement fwParent)
            {
                size.x = fwParent.ActualWidth;
                size.y = fwParent.ActualHeight;
            }

            return size;
        }

        static Workspace3D()
        {
            LightningChart.SetDeploymentKey(_deploymentKey);
        }

        /// <summary>
        /// Builds the chart, adds it to this canvas's children and applies the fixed styling. Axis
        /// ranges and dimensions set here are placeholders until UpdateWorkspace runs.
        /// </summary>
        private void CreateChart()
        {
            if (FORCE_CHART_DEBUG_UPDATES && _chart is not null)
            {
                double width = _chart.Width;
                double height = _chart.Height;

                _chart?.Dispose();

                _chart = new LightningChart
                {
                    Width = width,
                    Height = height
                };
            }
            else
            {
                dvec2 relativeSize = GetParentSize();
                _chart = new LightningChart
                {
                    Width = relativeSize.x,
                    Height = relativeSize.y
                };
            }

            _chart.BeginUpdate();

            _chart.Title.Visible = false;

            _chart.ActiveView = ActiveView.View3D;
            _chart.ChartBackground.Color = System.Windows.Media.Color.FromRgb(230, 230, 230);

            this.Children.Add(_chart);

            View3D view3D = _chart.View3D;

            // Hiding the walls leaves only the frame box, grid and origin lines as spatial
            // reference.
            foreach (WallBase wall in view3D.GetWalls())
            {
                wall.Visible = false;
            }

            view3D.FrameBox.Style = FrameBoxStyle.BoxInsideDimensions;
            view3D.FrameBox.LineColor = System.Windows.Media.Color.FromRgb(100, 100, 100);

            view3D.Dimensions.SetValues(200, 200, 200);

            view3D.Lights.Clear();
            view3D.SetPredefinedLightingScheme(LightingScheme.NoLight);
            view3D.SetPredefinedLightingScheme(LightingScheme.StandardLighting);

            view3D.Camera.SetPredefinedCamera(PredefinedCamera.Perspective);
            view3D.Camera.MinimumViewDistance = 1;
            // Uses whatever _workspaceSize holds at this moment, which is the job value if
            // UpdateDataContext has already run.
            SetDefaultViewDistance();

            view3D.XAxisPrimary3D.Units.Text = "mm";
            view3D.YAxisPrimary3D.Units.Text = "mm";
            view3D.ZAxisPrimary3D.Units.Text = "mm";

            view3D.XAxisPrimary3D.Title.Text = "X";
            // Titles follow the job's axis names, not the chart's, matching the Y/Z swap in
            // UpdateWorkspace.
            view3D.YAxisPrimary3D.Title.Text = "Z";
            view3D.ZAxisPrimary3D.Title.Text = "Y";
            view3D.ZAxisPrimary3D.Location = AxisZLocation3D.Left;

            view3D.LegendBox.ShowCheckboxes = false;

            view3D.OrientationArrows.Visible = true;
            view3D.OrientationArrows.ArrowLength = 50;
            view3D.OrientationArrows.ArrowWidth = 1;

            Dispatcher.Invoke(_chart.EndUpdate);
        }

        private void DrawOpticalReferences()
        {
            DrawGrid();
            CreateOrdinates();
        }

        /// <summary>
        /// Builds a surface grid across the horizontal X–Z plane, with nodes roughly every 10 mm.
        /// Any previous grid is replaced, so repeated calls do not stack grids.
        /// </summary>
        private void DrawGrid()
        {
            AxisX3D xAxis = _chart.View3D.XAxisPrimary3D;
            AxisY3D yAxis = _chart.View3D.YAxisPrimary3D;
            AxisZ3D zAxis = _chart.View3D.ZAxisPrimary3D;

            // The node count is the range divided by 10, rounded up and then made odd so one node
            // falls in the middle of the range. A 100 mm range gives 10, then 11 nodes, which is
            // 10 cells of 10 mm. A 95 mm range also gives 11 nodes, with 9.5 mm cells.
            int sizeX = (int)Math.Ceiling((xAxis.Maximum - xAxis.Minimum) / 10);
            sizeX = sizeX % 2 == 0 ? sizeX + 1 : sizeX;
            int sizeY = (int)Math.Ceiling((zAxis.Maximum - zAxis.Minimum) / 10);
            sizeY = sizeY % 2 == 0 ? sizeY + 1 : sizeY;

            var grid2 = new SurfaceGridSeries3D(_chart.View3D, Axis3DBinding.Primary, Axis3DBinding.Primary, Axis3DBinding.Primary)
            {
                ShowInLegendBox = false,
                RangeMinX = xAxis.Minimum,
                RangeMaxX = xAxis.Maximum,
                SizeX = sizeX,
                RangeMinZ = zAxis.Minimum,
                RangeMaxZ = zAxis.Maximum,
                SizeZ = sizeY,

                BaseColor = System.Windows.Media.Colors.Transparent,
                ToneColor = System.Windows.Media.Colors.Transparent,
                ColorSaturation = 0 //Color saturation
            };

            grid2.WireframeLineStyle.LineOptimization = LineOptimization.Performance; //Wireframe performance optimization mode.
            grid2.DrawWireframeThrough = true; //Grid will be on top of surface.

            // i stays 0, so every node height is 0 and the grid lies flat at chart Y = 0.
            int i = 0;
            for (int x = 0; x < sizeX; x++)
            {
                for (int y = 0; y < sizeY; y++)
                {
                    grid2.Data[x, y].Y = i; //Surface height values.
                }
            }

            // The series has to be told its Data array changed before it is added.
            grid2.InvalidateData();

            _chart.BeginUpdate();
            _chart.View3D.SurfaceGridSeries3D.Clear();
            _chart.View3D.SurfaceGridSeries3D.Add(grid2);

            Dispatcher.Invoke(_chart.EndUpdate);
        }

        /// <summary>
        /// Draws red, green and blue lines through the origin along the chart's X, Y and Z axes,
        /// spanning each axis range. These three series are kept at the front of PointLineSeries3D,
        /// and PreRender relies on that.
        /// </summary>
        private void CreateOrdinates()
        {
            PointLineSeries3D xLine = CreateLine(new SeriesPoint3D(_chart.View3D.XAxisPrimary3D.Minimum, 0, 0), new SeriesPoint3D(_chart.View3D.XAxisPrimary3D.Maximum, 0, 0), System.Windows.Media.Color.FromRgb(255, 0, 0));
            PointLineSeries3D yLine = CreateLine(new SeriesPoint3D(0, _chart.View3D.YAxisPrimary3D.Minimum, 0), new SeriesPoint3D(0, _chart.View3D.YAxisPrimary3D.Maximum, 0), System.Windows.Media.Color.FromRgb(0, 255, 0));
            PointLineSeries3D zLine = CreateLine(new SeriesPoint3D(0, 0, _chart.View3D.ZAxisPrimary3D.Minimum), new SeriesPoint3D(0, 0, _chart.View3D.ZAxisPrimary3D.Maximum), System.Windows.Media.Color.FromRgb(0, 0, 255));

            _chart.BeginUpdate();

            // On redraw the previous three reference lines at indices 0 to 2 are removed first.
            // When fewer than three exist, nothing is removed.
            if (_chart.View3D.PointLineSeries3D.Count > 2)
            {
                _chart.View3D.PointLineSeries3D.RemoveRange(0, 3);
            }

            // Each insert goes at index 0, so the final order is yLine, zLine, xLine. Rendered
            // vector graphics are appended after them.
            _chart.View3D.PointLineSeries3D.Insert(0, xLine);
            _chart.View3D.PointLineSeries3D.Insert(0, zLine);
            _chart.View3D.PointLineSeries3D.Insert(0, yLine);

            Dispatcher.Invoke(_chart.EndUpdate);
        }

        /// <summary>
        /// Builds a plain two-point line series with no markers and no legend entry, for the origin
        /// references.
        /// </summary>
        private PointLineSeries3D CreateLine(SeriesPoint3D from, SeriesPoint3D to, System.Windows.Media.Color color)
        {
            var line = new PointLineSeries3D(_chart.View3D, Axis3DBinding.Primary, Axis3DBinding.Primary, Axis3DBinding.Primary);
            line.LineStyle.LineOptimization = LineOptimization.Performance;
            line.LineStyle.Width = 0.5;
            line.PointsVisible = false;
            line.ShowInLegendBox = false;
            line.LineStyle.Color = color;
            line.LineStyle.AntiAliasing = LineAntialias.Normal;
            line.MultiColorLine = false;
            line.Points = new SeriesPoint3D[] { from, to };

            return line;
        }

        /// <summary>
        /// Runs before each render pass. It creates the chart on first use and then removes results
        /// from the previous pass.
        /// </summary>
        protected override void PreRender(bool clearCache, JobElementHolder editJobElementHolder, bool keepCurrentEdit, bool onlyUpdateSelection)
        {
            if (_chart is null || FORCE_CHART_DEBUG_UPDATES)
            {
                CreateChart();
                UpdateWorkspace();
            }

            _chart.BeginUpdate();

            // Clear all rendered entities (but don't remove workspace references at 0,0,0)
            int count = _chart.View3D.PointLineSeries3D.Count();
            // The first three point-line series are the origin references, so only indices 3 and
            // up are removed. With 3 or fewer series, nothing is removed.
            if (count > 3)
            {
                _chart.View3D.PointLineSeries3D.RemoveRange(3, count - 3);
            }

            // Meshes hold only rendered solids and bitmaps, so they can all be cleared.
            _chart.View3D.MeshModels.Clear();

            Dispatcher.Invoke(_chart.EndUpdate);
        }

        protected override void PostRender()
        {
        }

        /// <summary>
        /// Called after a job element finishes a processing stage. IgnoreRendering filters it, and
        /// then at most a solid mesh plus either a vector graphic or a bitmap is drawn.
        /// </summary>
        internal protected override void OnProcessingStageFinished(object sender, ProcessingStageFinishedEventArgs e)
        {
            MarkableConfiguration markableConfiguration = e.ProcessMarkableConfiguration;
            ProcessingHolder processingHolder = e.JobElement;
            JobElementHolder jobElementHolder = processingHolder.JobElementHolder;
            BaseJobElement jobElement = jobElementHolder.JobElement;

            if (IgnoreRendering(e))
            {
                return;
            }

            // A dirty configuration marks the whole job dirty, except during the first execution.
            if (markableConfiguration.IsDirty && !FirstExecution)
            {
                Debug.WriteLineIf(false, "Render " + MainWorkspaceViewModel?.JobDefinitionLabel + " set dirty.");
                MainWorkspaceViewModel.IsJobDirty = true;
            }

            Debug.WriteLineIf(false, $"Started children handler, ID = {Environment.CurrentManagedThreadId}");

            var solidJobElement = jobElement as BaseMarkableSolid;
            var vectorGraphicJobElement = jobElement as BaseMarkableVectorGraphic;

            // Tiled components are drawn only for the first tile, or when there is no tile. Later
            // iterations add nothing, so each element is drawn once.
            bool isFirstComponentTile = (processingHolder.TileItem is null || processingHolder.TileItem.Iteration == 0);
            bool renderSolidMesh = solidJobElement is not null && isFirstComponentTile;
            bool renderVectorGraphicMesh = vectorGraphicJobElement is not null && isFirstComponentTile;
            bool renderBitmap = (jobElement is BaseMarkableBitmapGraphic bg && bg.BitmapHolder.Bitmap is not null) && isFirstComponentTile;

            if (renderSolidMesh)
            {
                RenderMesh(markableConfiguration, solidJobElement);
            }

            // A vector graphic takes precedence over the bitmap branch, while a solid mesh is
            // drawn independently of both.
            if (renderVectorGraphicMesh)
            {
                RenderVectorGraphic(markableConfiguration, vectorGraphicJobElement, markableConfiguration.MarkerProfile.PenSet);
            }
            else if (renderBitmap)
            {
                RenderBitmap(markableConfiguration, (BaseMarkableBitmapGraphic)jobElement, markableConfiguration.MarkerProfile.PenSet);
            }
        }

        protected override void DoDispose()
        {
            MainWorkspaceViewModel.JobSettingsChanged -= UpdateWorkspace;
        }

        /// <summary>
        /// Returns true when the element must not be drawn. That covers: no view model; a wait type
        /// other than Mark; a scan controller in use while the job is static or the element is not
        /// a dynamic vector graphic; execution past its maximum; single-output content or a split
        /// part that is not its split master; and elements that are not markable.
        /// </summary>
        private bool IgnoreRendering(ProcessingStageFinishedEventArgs e)
        {
            ProcessingHolder processingHolder = e.JobElement;
            JobElementHolder jobElementHolder = processingHolder.JobElementHolder;

            BaseJobElement jobElement = jobElementHolder.JobElement;

            if (MainWorkspaceViewModel is null)
            {
                return true;
            }

            if (e.WaitType != JobElementExecutor.WaitType.Mark)
            {
                return true;
            }

            // Once IgnoreScanController is set, this check always passes. Otherwise only dynamic
            // vector graphics in a non-static mark-on-the-fly mode get through.
            if (!e.IgnoreScanController && // Always accept static jobs (no scan controller available)
                (MainWorkspaceViewModel.JobDefinition.MarkOnTheFlyMode == MarkOnTheFlyMode.Static ||
                !(jobElement is BaseMarkableVectorGraphic vg && vg.IsDynamic))
            )
            {
                return true;
            }

            if (processingHolder.IsBeyondMaxExecutions)
            {
                return true;
            }

            if (processingHolder.IsSingleOutputContent || (processingHolder.SplitMaster is not null && processingHolder.SplitMaster != processingHolder.JobElementHolder))
            {
                return true;
            }

            if (!(jobElement is BaseMarkableJobElement markableJobElement))
            {
                return true;
            }

            return false;
        }

        private void RenderMesh(MarkableConfiguration markableConfiguration, BaseMarkableSolid solid) =>
            DoRenderMesh(markableConfiguration, solid.Facets);

        /// <summary>
        /// Turns each facet into two triangles, giving six vertices per facet. The top triangle is
        /// stored as p1, p3, p2. The second is p1, p2, p3, shifted back along the facet normal by
        /// 0.05 / 0.001 = 50 µm, which is 0.05 mm in the chart. The two triangles have opposite
        /// winding, so with back-face culling one of them faces the camera from either side and the
        /// surface shows as a thin slab.
        /// </summary>
        private void DoRenderMesh(MarkableConfiguration markableConfiguration, IList<Facet> facets)
        {
            var model = new MeshModel(_chart.View3D, Axis3DBinding.Primary, Axis3DBinding.Primary, Axis3DBinding.Primary);

            dmat4 modelMatrix = markableConfiguration.ModelMatrix;
            int trigonCount = facets.Count;
            // For example, 12 facets produce 72 vertices, and the colour array below has one entry
            // per vertex to match.
            PointFloat3D[] vertices = new PointFloat3D[trigonCount * 6];

            int meshColor = System.Windows.Media.Color.FromArgb(255, 250, 255, 255).ToInt(0);
            int[] colors = Enumerable.Repeat(meshColor, trigonCount * 6).ToArray();

            // Move raw facet vertices from facetLocation to worldLocation base on model matrix
            for (int i = 0; i < trigonCount; i++)
            {
                // Facet points are transformed by the configuration's model matrix in micrometres
                // first. Only afterwards are they scaled to millimetres.
                dvec3 p1 = facets[i].Point0.TransformPoint(modelMatrix, true);
                dvec3 p2 = facets[i].Point1.TransformPoint(modelMatrix, true);
                dvec3 p3 = facets[i].Point2.TransformPoint(modelMatrix, true);

                // Calculate normal
                dvec3 s1 = p2 - p1;
                dvec3 s2 = p3 - p1;
                dvec3 normal = dvec3.Cross(s1, s2).Normalized;
                dvec3 normalOffset = normal * (0.05 / _scaleµmToMm);

                PointFloat3D pFloat1 = p1.ToPointFloat3D(_scaleµmToMm);
                PointFloat3D pFloat2 = p2.ToPointFloat3D(_scaleµmToMm);
                PointFloat3D pFloat3 = p3.ToPointFloat3D(_scaleµmToMm);

                PointFloat3D underPoint1 = (p1 - normalOffset).ToPointFloat3D(_scaleµmToMm);
                PointFloat3D underPoint2 = (p2 - normalOffset).ToPointFloat3D(_scaleµmToMm);
                PointFloat3D underPoint3 = (p3 - normalOffset).ToPointFloat3D(_scaleµmToMm);

                vertices[i * 6] = pFloat1;
                vertices[i * 6 + 1] = pFloat3;
                vertices[i * 6 + 2] = pFloat2;

                vertices[i * 6 + 3] = underPoint1;
                vertices[i * 6 + 4] = underPoint2;
                vertices[i * 6 + 5] = underPoint3;
            }

            model.Create(vertices, colors);

            // Vertices are already in world millimetres, so the model uses unit size at the origin
            // and is not scaled or moved again.
            model.Size = new SizeDoubleXYZ(1, 1, 1);
            model.Position = new PointDoubleXYZ(0, 0, 0);
            model.Wireframe = false;
            model.Fill = true;
            model.ShadeMode = ShadeMode.Faceted;
            model.Cull = Cull.CullBack;
            model.AllowUserInteraction = false;

            // The mesh is built on the calling thread, and only adding it to the chart is
            // marshalled to the dispatcher thread.
            Dispatcher.Invoke(() =>
            {
                _chart.BeginUpdate();
                _chart.View3D.MeshModels.Add(model);
                _chart.EndUpdate();
            });
        }

        /// <summary>
        /// Collects every path of every layer, then the fillings, into one multi-colour line
        /// series, all on the dispatcher thread. The series is appended after the three origin
        /// lines.
        /// </summary>
        private void RenderVectorGraphic(MarkableConfiguration markableConfiguration, BaseMarkableVectorGraphic vectorGraphic, PenSet penSet)
        {
            Dispatcher.Invoke(() =>
            {
                _chart.BeginUpdate();

                bool isDirty = vectorGraphic.IsDirty || markableConfiguration.IsDirty;

                MarkingMode mode = vectorGraphic.MarkerProfile.MarkingMode;

                int id = System.Environment.CurrentManagedThreadId;

                Debug.WriteLineIf(false, $"Waiting children process, ID = {id}");
                Debug.WriteLineIf(false, $"Started children process, ID = {id}");

                var lineSeries = new PointLineSeries3D(_chart.View3D, Axis3DBinding.Primary, Axis3DBinding.Primary, Axis3DBinding.Primary);

                lineSeries.LineStyle.LineOptimization = LineOptimization.Performance;
                lineSeries.LineStyle.Pattern = LinePattern.Solid;
                lineSeries.PointsVisible = false;
                lineSeries.ShowInLegendBox = false;
                lineSeries.LineStyle.AntiAliasing = LineAntialias.None;
                lineSeries.MultiColorLine = true;

                // Pens come from the first execution sequence, or pen 1 when there is none. A pen
                // without a colour is drawn black.
                int outlinePenNumber = (vectorGraphic.ExecutionSequences.FirstOrDefault()?.OutlinePenNumber ?? 1);
                int fillingPenNumber = (vectorGraphic.ExecutionSequences.FirstOrDefault()?.FillingPenNumber ?? 1);
                System.Windows.Media.Color outlineColor = penSet.PenMap[outlinePenNumber].Color ?? System.Windows.Media.Colors.Black;
                System.Windows.Media.Color fillingColor = penSet.PenMap[fillingPenNumber].Color ?? System.Windows.Media.Colors.Black;

                // A fully transparent point colour, used for the connecting moves between separate
                // pieces so they do not show as drawn strokes.
                var colorJump = System.Windows.Media.Color.FromArgb(0, 0, 0, 0);

                var points = new List<SeriesPoint3D>();

                IList<VectorGraphicLayer> preoptimisedFillings = vectorGraphic.VectorGraphicEngine.GetAllFillings(0, 1);

                foreach (VectorGraphicLayer layer in vectorGraphic.VectorGraphicEngine.Layers)
                {
                    // Outlines are added before fillings, each in its own pen colour, all into the
                    // same points list.
                    ColorJump(markableConfiguration, layer, outlineColor, points, colorJump);
                }

                foreach (VectorGraphicLayer layer in preoptimisedFillings)
                {
                    ColorJump(markableConfiguration, layer, fillingColor, points, colorJump);
                }

                lineSeries.Points = points.ToArray();

                _chart.View3D.PointLineSeries3D.Add(lineSeries);
                _chart.EndUpdate();
            });
        }

        /// <summary>
        /// Appends one path at a time in order. For each path it adds a transparent point, then a
        /// coloured point, both at the transformed start. Each geometric command then adds its
        /// polyline points in the path colour, followed by a transparent copy of the last point.
        /// Because every piece both starts and ends with a transparent point, the jump to the next
        /// piece is hidden.
        /// </summary>
        private void ColorJump(MarkableConfiguration markableConfiguration, VectorGraphicLayer layer, System.Windows.Media.Color color, List<SeriesPoint3D> points, System.Windows.Media.Color colorJump)
        {
            foreach (VectorGraphicPath path in layer.Paths)
            {
                dvec3 pStart = path.Location.TransformPoint(markableConfiguration.ModelMatrix, true);

                points.Add(pStart.ToSeriesPoint3D(_scaleµmToMm, colorJump)); // Color Jump
                points.Add(pStart.ToSeriesPoint3D(_scaleµmToMm, color));

                foreach (BaseMetafileCommand cmd in path.Commands.Where(x => x.IsGeometric))
                {
                    // Each polyline point goes through the same model-matrix transform and
                    // micrometre-to-millimetre scaling as the meshes, so lines and solids line up.
                    points.AddRange(cmd.CreatePolyline(500, 100).Points.Select(x => (x.TransformPoint(markableConfiguration.ModelMatrix, true)).ToSeriesPoint3D(_scaleµmToMm, color)));

                    SeriesPoint3D p = points.Last();
                    points.Add(new SeriesPoint3D(p.X, p.Y, p.Z, colorJump)); // Color Jump
                }
            }
        }

        /// <summary>
        /// Draws the bitmap's area as a flat rectangle centred on its local origin, through the
        /// solid-mesh path. The pixel content is not drawn. penSet is not read here.
        /// </summary>
        private void RenderBitmap(MarkableConfiguration markableConfiguration, BaseMarkableBitmapGraphic bitmap, PenSet penSet)
        {
            // Half the size gives the corners. For example, a size of 20000 by 10000 yields
            // corners at (±10000, ±5000, 0) before the model matrix and scaling.
            dvec3 middlePos = new dvec3(bitmap.Size / 2, 0);

            // Create line mesh based on bitmaps size
            var facets = new List<Facet>(2)
            {
                new Facet(middlePos, middlePos * new ivec3(1, -1, 1), middlePos * new ivec3(-1, -1, 1)),	// Lower face
				new Facet(middlePos * new ivec3(-1, -1, 1), middlePos * new ivec3(-1, 1, 1), middlePos)		// Upper face
			};

            DoRenderMesh(markableConfiguration, facets);
        }
    }
}
