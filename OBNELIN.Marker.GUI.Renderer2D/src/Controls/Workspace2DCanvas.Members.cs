using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using GlmSharp;
using OBNELIN.Marker.GUI.Renderer2D.Mementos;
using OBNELIN.Marker.GUI.Renderer2D.Views;
using OBNELIN.Marker.InternalPlugin.JobElements;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.Marker.VectorGraphicElement;
using SkiaSharp;
using Unity;

namespace OBNELIN.Marker.GUI.Renderer2D.Controls;

// Members of the Workspace2DCanvas pieces that none of them declares, written from their uses.
internal partial class Workspace2DCanvas
{
    /// <summary>One horizontal or vertical guide line, at a canvas coordinate.</summary>
    private sealed class GuideLine
    {
        public bool IsHorizontal { get; set; }

        public double Position { get; set; }

        public Line Shape { get; set; }
    }

    /// <summary>A tree view model with the workspace state and the panel of its holder.</summary>
    private sealed class VisibilityData
    {
        public JobElementHolderViewModel JobElementHolderViewModel { get; set; }

        public ROVectorGraphicKeyDataViewModel2D ViewModelElement { get; set; }

        public MappedPanel MappedElement { get; set; }
    }

    private sealed class MappedPanel
    {
        public JobElementPanel UiElement { get; set; }

        public ProcessingHolder ProcessingHolder { get; set; }
    }

    private const double _snapDistance = 5;

    private readonly List<GuideLine> _guideLines = new();
    private GuideLine _movingGuideLine;
    private Point? _measureEndPointWorld;
    private bool _showRuler;
    private double _gap;
    private SemaphoreSlim jobElementSemaphore = new(0);
    private bool useCurrentSynchronizationContext = true;
    private readonly SynchronizationContext uiSyncContext = SynchronizationContext.Current;
    private readonly List<ProcessingHolder> _jobElementHoldersRenderingOrder = new();
    private int jobElementHolderIndex;
    private readonly HashSet<string> _ommittedExecutionId = new();
    private HashSet<string> _allExecutionId;
    private readonly Dictionary<int, Dictionary<Guid, JobElementPanel>> ProcessingThreadJobElementDictionaries = new();

    /// <summary>Leaves edit mode; shown on the canvas while an element is edited.</summary>
    private readonly Button _finishEdit = new() { Content = GUIResources.Close, Visibility = Visibility.Collapsed };

    /// <summary>The scroll viewer that shows, zooms and pans the canvas.</summary>
    public ZoomViewer ZoomViewer
    {
        get => _zoomViewer;
        set
        {
            _zoomViewer = value;
            _zoomViewer.ZoomChanged += zoom =>
            {
                _zoom = zoom;
                RedrawSKElement();
            };
        }
    }

    /// <summary>
    /// Zooms the viewer onto a rectangle in world coordinates (click and teach's camera field),
    /// mapped onto the canvas as RenderSkia maps world positions.
    /// </summary>
    internal void ZoomToWorldRectangle(Rect rectangle) =>
        ZoomViewer?.ZoomToRect(new Point(_origin.x + rectangle.Left / _pixelToUm, _origin.y - rectangle.Top / _pixelToUm),
            new Point(_origin.x + rectangle.Right / _pixelToUm, _origin.y - rectangle.Bottom / _pixelToUm));

    /// <summary>A canvas point in world coordinates (z 0), the inverse of the mapping above.</summary>
    private dvec3 CanvasToWorld(Point point) => new((point.X - _origin.x) * _pixelToUm, (_origin.y - point.Y) * _pixelToUm, 0);

    /// <summary>The adorner over the whole workspace (edit frame, muted while dragging).</summary>
    public WorkspaceAdorner WorkspaceAdorner { get; private set; }

    /// <summary>The iteration level an element's execution ID has reached; null when not known.</summary>
    public Func<string, IterationLevel> MarkableExecutionIdUpdated { get; set; }

    /// <summary>The area of the field, in which text elements are laid out.</summary>
    public Cuboid Boundaries => new Cuboid(-_unifiedFieldSize / 2, _unifiedFieldSize);

    /// <summary>Snapping to guide lines is on when guide lines are shown and there are any.</summary>
    public bool IsToSnap => MainWorkspaceViewModel?.GuiConfigurationUser.ShowGuideLines == true && _guideLines.Count > 0;

    public event EventHandler<WorkspaceMessagesChangedEventArgs> WorkspaceMessagesChanged;

    private void InitializeMembers()
    {
        _finishEdit.Click += (_, _) => SelectJobElementHolder(null, true);
        Children.Add(_finishEdit);
        // A transparent background lets a click on the empty canvas reach the canvas, which then
        // clears the selection; a click on a panel selects it.
        Background = Brushes.Transparent;
        MouseLeftButtonDown += (_, e) => AddRemoveSelectedJobElement(e.OriginalSource);
        // Every left click, on an element or not, reports its world point (click and teach picks there).
        MouseLeftButtonDown += (_, e) => MainWorkspaceViewModel?.EventAggregator.GetEvent<OBNELIN.Marker.GUI.Events.WorkspaceMouseClickedEvent>().Publish(CanvasToWorld(e.GetPosition(this)));
        InitializeClickAndTeach();
        WorkspaceAdorner = new WorkspaceAdorner(this);
        Loaded += (_, _) => AdornerLayer.GetAdornerLayer(this)?.Add(WorkspaceAdorner);
    }

    /// <summary>
    /// Sizes the canvas for the job's field: 800 pixels high and as wide as the field's aspect
    /// ratio asks, the field's center at the canvas center, and the ordinates through it.
    /// </summary>
    private void UpdateFieldLayout()
    {
        var workspace = MainWorkspaceViewModel?.JobDefinition?.Workspace ?? dvec3.Zero;
        if (workspace.x > 0 && workspace.y > 0) _unifiedFieldSize = workspace;

        _height = 800;
        _width = _height * _unifiedFieldSize.x / _unifiedFieldSize.y;
        Width = _width;
        Height = _height;
        _origin = new dvec2(_width / 2, _height / 2);
        _pixelToUm = _unifiedFieldSize.x / _width;

        _ordinateXLeft = new SKPoint(0, (float)_origin.y);
        _ordinateXRight = new SKPoint((float)_width, (float)_origin.y);
        _ordinateYTop = new SKPoint((float)_origin.x, 0);
        _ordinateYBottom = new SKPoint((float)_origin.x, (float)_height);
    }

    private void OnWorkspaceMessagesChanged(WorkspaceMessagesChangedEventArgs e) => WorkspaceMessagesChanged?.Invoke(this, e);

    #region Mouse on the adorned element

    // The resize frame is hidden while the left button is down on the selection and shown again
    // once it is released.
    private void MousePressEventListener(object sender, MouseButtonEventArgs e)
    {
        if (_adorner is not null && e.ChangedButton == MouseButton.Left) _adorner.Mute = true;
    }

    private void MouseMoveEventListener(object sender, MouseEventArgs e)
    {
        if (_adorner is { Mute: true } && e.LeftButton == MouseButtonState.Released) _adorner.Mute = false;
    }

    private void MouseReleaseEventListener(object sender, MouseButtonEventArgs e)
    {
        if (_adorner is not null) _adorner.Mute = false;
    }

    #endregion

    #region Selection and groups

    /// <summary>Puts the panels of a multi-selection into one group panel, which then takes the adorner.</summary>
    private void GroupJobElements()
    {
        if (_jobElementGroup is not null || MainWorkspaceViewModel is null || MainWorkspaceViewModel.SelectedItems.Count < 2) return;

        var panels = MainWorkspaceViewModel.SelectedItems
            .Select(GetSelectedJobElementHolder)
            .Select(holder => _jobElementMap.FirstOrDefault(x => x.Value.JobElementHolder == holder && x.Value.IsEditable).Key)
            .Where(panel => panel is not null && Children.Contains(panel))
            .Distinct()
            .ToList();
        if (panels.Count < 2) return;

        foreach (var panel in panels)
        {
            panel.IsSelected = false;
            Children.Remove(panel);
        }

        _jobElementGroup = new JobElementGroupPanel(panels, _multiSelection.rotation);
        Children.Add(_jobElementGroup);
    }

    /// <summary>Groups a multi-selection again after its panels were taken out for a render.</summary>
    private void RestoreGroups() => Dispatcher?.Invoke(GroupJobElements);

    /// <summary>Adds the holder, or for a group the markable holders below it, to the list.</summary>
    private void CrawlSelectedHolders(List<JobElementHolder> jobElementHolders, JobElementHolder holder, out bool containsGroup)
    {
        containsGroup = false;
        if (holder is null) return;
        if (holder.JobElement is MarkableGroup || holder.Children.Count > 0)
        {
            containsGroup = true;
            foreach (var child in holder.Children) CrawlSelectedHolders(jobElementHolders, child, out _);
            return;
        }

        jobElementHolders.Add(holder);
    }

    /// <summary>The holder of the job that a (processed) holder stands for.</summary>
    private static JobElementHolder GetJobElementHolder(JobElementHolder holder) => holder?.SourceJobElementHolder ?? holder;

    /// <summary>
    /// Calls data for the view model and each view model below it, with the workspace state of its
    /// element and its editable panel, when there are.
    /// </summary>
    private void UpdateVisibilityForViewModel(JobElementHolderViewModel jobElementHolderViewModel, Action<VisibilityData> data,
        ROVectorGraphicKeyDataViewModel2D parent = null)
    {
        if (jobElementHolderViewModel is null || MainWorkspaceViewModel is null) return;
        var holder = jobElementHolderViewModel.JobElementHolder;

        ROVectorGraphicKeyDataViewModel2D viewModelElement = null;
        if (holder?.JobElement is BaseMarkableJobElement markableJobElement)
        {
            viewModelElement = MainWorkspaceViewModel.VisibilityStatusPer2DCanvas.GetOrAdd(markableJobElement, ROVectorGraphicKeyDataViewModel2D.Initial);
            viewModelElement.Parent = parent;
        }

        var mapped = _jobElementMap.FirstOrDefault(x => x.Value.JobElementHolder == holder && x.Value.IsEditable);
        data(new VisibilityData
        {
            JobElementHolderViewModel = jobElementHolderViewModel,
            ViewModelElement = viewModelElement,
            MappedElement = mapped.Key is null ? null : new MappedPanel { UiElement = mapped.Key, ProcessingHolder = mapped.Value }
        });

        foreach (var child in jobElementHolderViewModel.ChildJobElementHolderViewModels.ToList())
            UpdateVisibilityForViewModel(child, data, viewModelElement ?? parent);
    }

    private ContextMenu BuildContextMenu(JobElementHolder jobElementHolder, JobElementPanel panel)
    {
        var contextMenu = new ContextMenu();

        if (jobElementHolder?.JobElement is BaseMarkableVectorGraphic)
        {
            var edit = new MenuItem { Header = GUIResources.Edit };
            edit.Click += (_, _) => SelectJobElementHolder(jobElementHolder, true);
            contextMenu.Items.Add(edit);
        }

        var properties = new MenuItem { Header = GUIResources.Properties };
        properties.Click += (_, _) =>
        {
            UpdateSelectedItems(panel);
            MainWorkspaceViewModel?.ShowItemProperties(true);
        };
        contextMenu.Items.Add(properties);
        return contextMenu;
    }

    /// <summary>
    /// Records the move of a dragged panel as a translation of its holder (with an undo step):
    /// the pointer's way since the drag began, taken from canvas pixels into field units and into
    /// the space of the holder's parent.
    /// </summary>
    private void TransformJobElementPanel(JobElementPanel panel)
    {
        if (_dragStart is null || !_jobElementMap.TryGetValue(panel, out var processingHolder)) return;
        var holder = GetJobElementHolder(processingHolder.JobElementHolder);

        var drag = Mouse.GetPosition(this) - _dragStart.Value;
        var dragVector = new dvec2(drag.X / Width * _unifiedFieldSize.x, -(drag.Y / Height) * _unifiedFieldSize.y);
        var translation = InvertParentTransformation(new dvec4(dragVector.To3D(_projection), 0), holder).xyz;

        var translateMemento = MainWorkspaceViewModel.Container.Resolve<TranslateMemento>();
        translateMemento.JobElementHolder = holder;
        translateMemento.Translation = translation;
        translateMemento.Description = $"translation ({holder.JobElement.PluginMetadata.ShortLabel})";
        MainWorkspaceViewModel.MementoService.AddMemento(MainWorkspaceViewModel.UndoRedoManager, translateMemento);
        holder.Translate(translation);
    }

    #endregion

    #region Render

    /// <summary>Every holder of the job, children included, whose element is drawn on the workspace.</summary>
    private IEnumerable<(JobElementHolder jobElementHolder, BaseJobElement jobElement)> GetOnWorkspaceJobElements()
    {
        var holders = new List<JobElementHolder>();

        void Crawl(IEnumerable<JobElementHolder> jobElementHolders)
        {
            foreach (var holder in jobElementHolders)
            {
                holders.Add(holder);
                Crawl(holder.Children);
            }
        }

        Crawl(MainWorkspaceViewModel?.JobElementHolders ?? Enumerable.Empty<JobElementHolder>());
        return holders
            .Where(x => x.JobElement is IMarkableJobElement or ICustomRenderableJobElement)
            .Select(x => (x, x.JobElement))
            .ToList();
    }

    /// <summary>The markable element drawn for a job element: itself, or the one its holder was made from.</summary>
    private static BaseMarkableJobElement GetReferenceJobElement(BaseJobElement jobElement) =>
        jobElement as BaseMarkableJobElement ?? jobElement.JobElementHolder?.SourceJobElementHolder?.JobElement as BaseMarkableJobElement;

    /// <summary>An element is drawn when it has a markable element to draw.</summary>
    private static bool PerformRenderCondition(BaseJobElement jobElement, BaseMarkableJobElement referenceMarkableJobElement) =>
        jobElement is not null && referenceMarkableJobElement is not null;

    /// <summary>Takes every job element panel off the canvas and out of the map and disposes it.</summary>
    private void RemoveJobElements()
    {
        var panels = _jobElementMap.Keys.ToList();
        _jobElementMap.Clear();
        Dispatcher?.Invoke(() =>
        {
            if (_jobElementGroup is not null) UngroupJobElements(_jobElementGroup);
            foreach (var panel in panels)
            {
                Children.Remove(panel);
                panel.Dispose();
            }
        });
    }

    /// <summary>Puts the rendered panels in execution order and adds them to the canvas.</summary>
    private async Task SortAndPerformerRender()
    {
        lock (_clearChildrenLock)
            _renderedUiElements.Sort((a, b) => a.ExecutionIndex.CompareTo(b.ExecutionIndex));
        if (Dispatcher is not null)
            await Dispatcher.InvokeAsync(PostRender);
    }

    /// <summary>
    /// The color of source pixel idx of a buffer with the given number of channels (1 gray,
    /// 3 BGR, 4 BGRA); transparent outside the buffer.
    /// </summary>
    private static SKColor MapColor(int idx, int pointerSize, int channels, IntPtr pixels)
    {
        if (idx < 0 || idx >= pointerSize) return SKColors.Transparent;
        var offset = idx * channels;
        switch (channels)
        {
            case 1:
                var gray = Marshal.ReadByte(pixels, offset);
                return new SKColor(gray, gray, gray);
            case 3:
                return new SKColor(Marshal.ReadByte(pixels, offset + 2), Marshal.ReadByte(pixels, offset + 1), Marshal.ReadByte(pixels, offset));
            default:
                return new SKColor(Marshal.ReadByte(pixels, offset + 2), Marshal.ReadByte(pixels, offset + 1), Marshal.ReadByte(pixels, offset), Marshal.ReadByte(pixels, offset + 3));
        }
    }

    #endregion

    #region Guide lines and measuring

    /// <summary>Shows the line from the stored measure start position to the last measured point.</summary>
    public void ShowRuler()
    {
        _showRuler = MeasureStartPointWorld.HasValue;
        RedrawSKElement();
    }

    public void MeasureFromStartPoint(Point point)
    {
        _measureEndPointWorld = point;
        ShowRuler();
    }

    private void RenderSkiaMeasure(SKCanvas canvas)
    {
        if (!_showRuler || MeasureStartPointWorld is not { } start) return;
        var end = _measureEndPointWorld ?? start;
        using var paint = new SKPaint { Color = SKColors.OrangeRed, StrokeWidth = 1, IsAntialias = true };
        var from = ConvertToPixelCoordinates(start.X, start.Y);
        var to = ConvertToPixelCoordinates(end.X, end.Y);
        canvas.DrawLine(from, to, paint);
        var distance = (end - start).Length;
        canvas.DrawText(distance.ToString("0.###"), to.X + 4, to.Y - 4, paint);
    }

    /// <summary>
    /// Puts a line shape on the canvas for each guide line while guide lines are shown (always
    /// during a calibration); pressed, a line follows the mouse until it is released.
    /// </summary>
    private void AddSetRemoveGuideLineShapes(bool remove)
    {
        var show = !remove && (MainWorkspaceViewModel?.GuiConfigurationUser.ShowGuideLines == true || _guideLinesMoved != null);
        foreach (var guideLine in _guideLines)
        {
            if (guideLine.Shape is not null) Children.Remove(guideLine.Shape);
            guideLine.Shape = null;
            if (!show) continue;

            guideLine.Shape = guideLine.IsHorizontal
                ? new Line { X1 = 0, X2 = ActualWidth, Y1 = guideLine.Position, Y2 = guideLine.Position }
                : new Line { X1 = guideLine.Position, X2 = guideLine.Position, Y1 = 0, Y2 = ActualHeight };
            guideLine.Shape.Stroke = Brushes.DeepSkyBlue;
            guideLine.Shape.StrokeThickness = GuideLineThickness / Zoom;
            var pressed = guideLine;
            guideLine.Shape.MouseLeftButtonDown += (_, e) =>
            {
                _movingGuideLine = pressed;
                CaptureMouse();
                e.Handled = true;
            };
            Children.Add(guideLine.Shape);
        }
    }

    private void OnLeftButtonUpGuideLine(object sender, MouseButtonEventArgs args)
    {
        var position = args.GetPosition(this);
        _movingGuideLine.Position = _movingGuideLine.IsHorizontal ? position.Y : position.X;
        _movingGuideLine = null;
        ReleaseMouseCapture();
        AddSetRemoveGuideLineShapes(false);
        _guideLinesMoved?.Invoke();
    }

    /// <summary>
    /// The move (dx, dy) of a thumb at thumbLocation, shortened or lengthened so that it ends on a
    /// guide line closer than the snap distance.
    /// </summary>
    public (double, double) SnapToGuideLines(Point thumbLocation, Point mousePosition, double dx, double dy)
    {
        var target = new Point(thumbLocation.X + dx, thumbLocation.Y + dy);
        var tolerance = _snapDistance / Zoom;
        foreach (var guideLine in _guideLines)
        {
            if (guideLine.IsHorizontal && Math.Abs(target.Y - guideLine.Position) < tolerance)
                dy = guideLine.Position - thumbLocation.Y;
            else if (!guideLine.IsHorizontal && Math.Abs(target.X - guideLine.Position) < tolerance)
                dx = guideLine.Position - thumbLocation.X;
        }

        return (dx, dy);
    }

    #endregion
}
