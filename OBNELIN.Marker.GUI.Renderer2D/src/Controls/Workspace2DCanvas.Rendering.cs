using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Shapes;
using GlmSharp;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.Marker.VectorGraphicElement;

namespace OBNELIN.Marker.GUI.Renderer2D.Controls;

// How the Workspace2DCanvas draws the geometry of a processed markable job element into its panel
// (see OnProcessingStageFinished), written from its uses there.
internal partial class Workspace2DCanvas
{
    private readonly ConcurrentBag<ManualDrawInformationHolder> _manualDrawInformation = new();

    /// <summary>The mark-on-the-fly mode the job is shown in.</summary>
    public MarkOnTheFlyMode? MarkOnTheFlyModeView => MainWorkspaceViewModel?.JobDefinition?.MarkOnTheFlyMode;

    /// <summary>An element's panel may replay its drawing unless it is replaying already.</summary>
    private static bool GetCanBeginReplay(ProcessingHolder processingHolder) =>
        processingHolder.JobElement?.JobElementArtifact is { IsReplaying: false };

    /// <summary>Zooms to the located (magenta) element by centering the view on it.</summary>
    private async Task FocusZoomAsync()
    {
        if (Dispatcher is null) return;
        await Dispatcher.InvokeAsync(() =>
        {
            var panel = _renderedUiElements.FirstOrDefault(x => x.Color == Colors.Magenta);
            if (panel is null || _zoomViewer is null || MainWorkspaceViewModel is null) return;
            var ratio = MainWorkspaceViewModel.UnitToUm;
            _zoomViewer.CenterToPoint(new System.Windows.Point(panel.CenterX / ratio * Zoom, panel.CenterY / ratio * Zoom), true);
        });
    }

    /// <summary>
    /// Starts the statistics of each of the status's scan controllers anew from this status, for
    /// an element whose scan controllers run at different signal clocks.
    /// </summary>
    private void RemoveAndAddExecutionStatus(ProcessingHolder processingHolder, JobElementExecutionStatus executionStatus)
    {
        foreach (var scanController in executionStatus.ScanControllers)
        {
            MainWorkspaceViewModel.ExecutionTimeMap.TryRemove(scanController, out _);
            MainWorkspaceViewModel.ExecutionTimeMap.TryAdd(scanController, new JobStatistics().Update(executionStatus));
        }

        processingHolder.ExecutionStatus = executionStatus;
    }

    /// <summary>Reports a failure of the task as a critical workspace message starting with message.</summary>
    private Task ContinueWithException(Task task, string message) =>
        task.ContinueWith(t =>
        {
            if (t.Exception is null) return;
            OnWorkspaceMessagesChanged(new WorkspaceMessagesChangedEventArgs(new[]
            {
                new UIMessage(message + " " + t.Exception.GetBaseException().Message, MessageSeverityType.Critical, MessageDevice.General)
            }));
        }, TaskContinuationOptions.OnlyOnFaulted);

    /// <summary>
    /// Draws the element's vector graphic into its panel (on the UI thread) with the pass's
    /// transformation and pens, and places the panel on the canvas. renderType turns to
    /// DrawnAsPixel when nothing larger than a pixel was drawn. Returns the drawn line segments
    /// when they are known, else null.
    /// </summary>
    private List<(dvec3 From, dvec3 To)> RenderGeometry(BaseMarkableJobElement markableJobElement, JobElementPanel panel,
        MarkableConfiguration markableConfiguration, HashSet<BaseScanController> scanControllers, JobElementGeometry geometry,
        ScaleAwareTransformation trafo, ref BaseDPOptimizer<JobElementPanel>.RenderType renderType, DrawInfo drawInfo,
        ProcessModusToEnableMarkOnTheFly processModus)
    {
        if (geometry.VectorGraphicEngine is null || MainWorkspaceViewModel is null)
        {
            renderType = BaseDPOptimizer<JobElementPanel>.RenderType.DrawnAsPixel;
            return null;
        }

        var drawnAsPixel = false;
        Dispatcher?.Invoke(() =>
        {
            var vectorGraphic = markableJobElement as BaseMarkableVectorGraphic;
            var renderSettings = new RenderSettings
            {
                ModelMatrix = trafo.Trafo,
                PixelScale = trafo.Scale.x * BaseJobElementPanel.UiElementScale,
                FlippedAxes = markableConfiguration.FlippedAxes,
                Projection = _projection,
                DisplayJumps = MainWorkspaceViewModel.DisplayJumps,
                IsEditMode = false,
                PenSet = markableConfiguration.MarkerProfile.PenSet,
                Opacity = markableConfiguration.MarkerProfile.ShouldMark ? 1d : 0.5,
                SharpCornerThreshold = MainWorkspaceViewModel.GuiConfigurationSystem?.SharpCornerThreshold ?? Math.PI / 2,
                StrokeThickness = MainWorkspaceViewModel.GuiConfigurationUser.DisplayThickness,
                GetBoundingBox = x => markableJobElement.GetBoundingBox(x),
                IsExecuted = markableConfiguration.MarkerProfile.ShouldMark,
                TrackingError = GetTrackingError(scanControllers),
                LayerFilter = drawInfo.Layer is VectorGraphicLayer layer ? new List<VectorGraphicLayer> { layer } : null
            };
            if (vectorGraphic is not null)
            {
                renderSettings.MarkingMode = vectorGraphic.MarkerProfile.MarkingMode;
                renderSettings.IterationLevel = vectorGraphic.MarkerProfile.IterationLevel;
                renderSettings.IsAlternate = vectorGraphic.MarkerProfile.IsAlternate;
            }

            using var exported = geometry.VectorGraphicEngine.ExportAsUIElement(renderSettings);
            TakeOverDrawing(exported, panel);
            drawnAsPixel = panel.Paths.Count == 0 && panel.Bitmaps.Count == 0;

            // The panels are built 10000 times larger; the transform scales them back, turns them
            // by the projected rotation and moves them to the element's place on the canvas.
            var rotation = panel.Rotation.ProjectRotation(_projection);
            var sinTheta = Math.Sin(rotation);
            var cosTheta = Math.Cos(rotation);
            var offsetJobElement = trafo.Trafo.Column3.xyz.ToProjection(_projection) * trafo.Scale * new dvec2(1d, -1d);
            panel.RenderTransform = new MatrixTransform(new Matrix(cosTheta / BaseJobElementPanel.UiElementScale, -sinTheta / BaseJobElementPanel.UiElementScale,
                sinTheta / BaseJobElementPanel.UiElementScale, cosTheta / BaseJobElementPanel.UiElementScale,
                _origin.x + offsetJobElement.x, _origin.y + offsetJobElement.y));
            panel.UpdateZoom(_zoom);
        });

        if (drawnAsPixel) renderType = BaseDPOptimizer<JobElementPanel>.RenderType.DrawnAsPixel;
        return null;
    }

    /// <summary>Moves what the renderer drew into a new panel over into the element's panel.</summary>
    private static void TakeOverDrawing(JobElementPanel source, JobElementPanel target)
    {
        foreach (var entry in target.Paths) entry.Path.Dispose();
        target.Children.Clear();
        target.Paths = source.Paths;
        source.Paths = new();
        target.Bitmaps.Clear();
        target.Bitmaps.AddRange(source.Bitmaps);
        target.JumpVectors.Clear();
        target.JumpVectors.AddRange(source.JumpVectors);
        target.ArrowPoints.Clear();
        target.ArrowPoints.AddRange(source.ArrowPoints);
        target.Drills.Clear();
        target.Drills.AddRange(source.Drills);
        target.SharpEdges = source.SharpEdges;
        target.BoundingBoxInitial = source.BoundingBoxInitial;
        target.StartPoint = source.StartPoint;
        target.EndPoint = source.EndPoint;
        target.Size = source.Size;
        target.DimensionX = source.DimensionX;
        target.DimensionY = source.DimensionY;

        var boundingBox = source.Children.OfType<Rectangle>().FirstOrDefault();
        if (boundingBox is null) return;
        source.Children.Remove(boundingBox);
        target.AddBoundingBox(boundingBox);
    }
}
