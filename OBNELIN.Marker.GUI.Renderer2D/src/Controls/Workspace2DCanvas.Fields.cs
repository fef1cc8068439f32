using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using GlmSharp;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.VectorGraphicElement;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;

namespace OBNELIN.Marker.GUI.Renderer2D.Controls;

// The state the Workspace2DCanvas pieces share, declared from their uses.
internal partial class Workspace2DCanvas
{
    private const double _delta = 1e-9;
    private const int _zNormal = 0;
    private const int _zClone = -1;
    private const int _zSelected = 1;

    /// <summary>The axis the 2D view looks along; the edit layer reads it too.</summary>
    public static CartesianAxis Projection { get; set; } = CartesianAxis.Z;

    private CartesianAxis _projection => Projection;

    private readonly ConcurrentDictionary<JobElementPanel, ProcessingHolder> _jobElementMap = new();
    private List<ProcessingHolder> _renderedJobElements = new();
    private readonly object _renderedJobElementsLock = new();
    private readonly List<JobElementPanel> _renderedUiElements = new();
    private readonly List<Rectangle> _tileUiElements = new();
    private readonly List<(dmat4 transform, Cuboid bound, bool pathWithError)> _tiles = new();
    private readonly HashSet<Guid> _warnedJobElements = new();
    private readonly SemaphoreSlim _renderTasksLock = new(1, 1);
    private readonly object _paintLock = new();
    private readonly object _tilesLock = new();
    private readonly object _clearChildrenLock = new();
    private readonly HashSet<Guid> ProcessingJobElements = new();
    private List<UIElement> _customUIJobElements = new();
    private readonly SKPaint _gridPen = new SKPaint { Color = SKColors.LightGray, StrokeWidth = 1 };
    private readonly SKPaint _ordinatePaint = new SKPaint { Color = SKColors.Gray, StrokeWidth = 1 };
    private SKPoint _ordinateXLeft;
    private SKPoint _ordinateXRight;
    private SKPoint _ordinateYTop;
    private SKPoint _ordinateYBottom;

    private ResizingAdorner _adorner;
    private FrameworkElement _adornedElement;
    private AdornerLayer _aLayer;
    private JobElementHolder _editJobElementHolder;
    private JobElementHolder _jobElementGroupHolder;
    private Cursor _jobElementCursor = Cursors.Arrow;
    private HashSet<UIElement> _clonesToDrag;
    private Point? _dragStart;
    private Point? _dragStartTransformed;
    private Point? _dragMove;
    private Point? _selectStart;
    private Point? _selectEnd;
    private JobElementGroupPanel _jobElementGroup;
    private ZoomViewer _zoomViewer;
    private (double rotation, dvec3? transformCenterWorld) _multiSelection;
    private double _deltaRotation;
    private dvec2 _snapOffset;
    private bool _selectZoom;
    private HashSet<ProcessingHolder> _updatedJobElements = new();
    private int _executionIndex;
    private bool _resetCenter = true;
    // Panels of clean job elements are kept between renders and reused.
    private bool _cacheUiElements = true;
    // The execution ID of the element to highlight and zoom to after its render.
    private string _locateElementID;
    private readonly List<Task> _renderTasks = new();

    private double _zoom = 1;
    private double _pixelToUm = 1;
    private double _width;
    private double _height;
    private dvec2 _origin;
    private dvec3 _unifiedFieldSize = new dvec3(1);

    public double Zoom => _zoom;

    public dvec2 Field => _unifiedFieldSize.xy;

    public dvec2 FieldMin => -Field / 2;

    public dvec2 FieldMax => Field / 2;

    public double GuideLineThickness { get; set; } = 1;

    /// <summary>
    /// How far the rulers reach past the field, as fractions of the field size (min, max); a
    /// negative bound widens the grid on that side.
    /// </summary>
    public dvec2 HorizontalRulerRange { get; set; }

    public dvec2 VerticalRulerRange { get; set; }

    public bool EnableManipulation { get; set; } = true;

    /// <summary>The thumb editor drawn over the element in edit mode.</summary>
    public EditLayer EditLayer { get; }

    public bool IsDraggingThumb { get; set; }

    public dvec2? DraggedThumbPostion { get; set; }

    public Point? MeasureStartPointWorld { get; set; }

    /// <summary>The Skia surface the field grid, ordinates and edit layer are painted on.</summary>
    public SKElement SKElement { get; }

    public Workspace2DCanvas()
    {
        EditLayer = new EditLayer { Workspace2DCanvas = this };
        SKElement = new SKElement();
        SKElement.PaintSurface += OnPaintSurface;
        InitializeMembers();
    }

    private void RedrawSKElement() => SKElement.InvalidateVisual();

    private void OnPaintSurface(object sender, SKPaintSurfaceEventArgs e)
    {
        var canvas = e.Surface.Canvas;
        canvas.Clear(SKColors.Transparent);
        RenderSkiaField(canvas);
        RenderSkiaOrdinates(canvas);
        RenderSkiaMeasure(canvas);
        var offset = TranslatePoint(new Point(0, 0), SKElement);
        EditLayer.PaintSurface(e, new dvec2(offset.X, offset.Y), _zoom);
    }

    public void SetCursor(Cursor cursor) => Cursor = cursor;

    // While a thumb is edited with Alt held, the zoom viewer must not take Alt for itself.
    public void MaskAlt(bool mask)
    {
        if (_zoomViewer is not null)
            _zoomViewer.MaskAlt = mask;
    }

    private SKPoint ConvertToPixelCoordinates(double x, double y) => new SKPoint((float)(x * _zoom), (float)(y * _zoom));

    public JobElementHolder EditJobElementHolder => _editJobElementHolder;

    // Dragging is off while an element is open in the edit layer.
    private bool EditMode => _editJobElementHolder is not null;

    /// <summary>
    /// The panel that stands for the selection: the group panel of a multi-selection, else the
    /// editable panel of the single selected job element holder.
    /// </summary>
    private Panel GetSelectedUiElement()
    {
        if (_jobElementGroup is not null)
            return _jobElementGroup;
        if (MainWorkspaceViewModel?.SelectedItems.Count != 1)
            return null;
        var holder = GetSelectedJobElementHolder(MainWorkspaceViewModel.SelectedItems[0]);
        return _jobElementMap.FirstOrDefault(x => x.Value.JobElementHolder == holder && x.Value.IsEditable).Key;
    }

    /// <summary>
    /// Moves the dragged panel and its clones with the mouse by adding each step to their render
    /// transform; mouse up turns the accumulated offset into the holder's translation.
    /// </summary>
    private void DragMouseMove(object senderMouseMove, MouseEventArgs args)
    {
        if (_dragStart == null || args.LeftButton != MouseButtonState.Pressed || !EnableManipulation) return;
        var position = args.GetPosition(this);
        var step = position - (_dragMove ?? _dragStart.Value);
        _dragMove = position;

        var moved = new List<UIElement> { (UIElement)senderMouseMove };
        if (_clonesToDrag is not null)
            moved.AddRange(_clonesToDrag);
        foreach (var element in moved)
        {
            var matrix = element.RenderTransform.Value;
            matrix.Translate(step.X, step.Y);
            element.RenderTransform = new MatrixTransform(matrix);
        }
    }

    /// <summary>
    /// Takes a canvas-world point into the space of the holder's parent (through the inverse of
    /// the parents' resulting model matrix), where the holder's translation is expressed.
    /// </summary>
    private static dvec4 InvertParentTransformation(dvec4 vector, JobElementHolder jobElementHolder)
    {
        if (jobElementHolder?.Parent is null)
            return vector;
        return jobElementHolder.Parent.CalculateResultingModelMatrix().Inverse * vector;
    }

    /// <summary>The editable panel of the holder a (cloned) panel belongs to; the panel itself if none.</summary>
    private JobElementPanel GetMainPrimitive(JobElementPanel panel)
    {
        if (panel is null || !_jobElementMap.TryGetValue(panel, out var processingHolder) || processingHolder.IsEditable)
            return panel;
        return _jobElementMap.FirstOrDefault(x => x.Value.JobElementHolder == processingHolder.JobElementHolder && x.Value.IsEditable).Key ?? panel;
    }

    /// <summary>
    /// A grid pitch of about a tenth of the given length, rounded to 1, 2 or 5 times a power of
    /// ten; 0 for a length below 10.
    /// </summary>
    private static int RoundGridPitch(double length)
    {
        var target = length / 10;
        if (target < 1)
            return 0;
        var magnitude = Math.Pow(10, Math.Floor(Math.Log10(target)));
        var step = target / magnitude;
        var factor = step < 2 ? 1 : step < 5 ? 2 : 5;
        return (int)(factor * magnitude);
    }
}
