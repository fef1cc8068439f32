/*
 * Provides the interactive editing overlay of a 2D workspace canvas for one vector-graphic job
 * element. BuildThumbs turns every path, command point and text layer into a Thumb handle;
 * PaintSurface draws them with SkiaSharp and caches the screen transform and hit rectangles; the
 * mouse and keyboard handlers then select and drag them. Drags do not change the model at once:
 * MoveThumbs gathers pending offsets in _offsetMap, BuildManipulatedPanel renders them as a
 * preview, and ApplyManipulation commits them as one compound undo step. Selection is mirrored
 * both ways with MainWorkspaceViewModel.SelectedItems. A right-click menu adds segments through
 * preview delegates that ApplyPreview commits. Hit tests need a prior PaintSurface call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using GlmSharp;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Common.Mementos;
using OBNELIN.Marker.GUI.Common.Properties;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.GUI.Plugin.Mementos;
using OBNELIN.Marker.GUI.Plugin.Views;
using OBNELIN.Marker.GUI.Renderer2D.Views;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.UndoRedo;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using OBNELIN.Shared;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;
using Unity;


namespace OBNELIN.Marker.GUI.Renderer2D.Controls
{
    /// <summary>
    /// Owns the thumb list, the lookup maps and the pending offsets for whichever job element is
    /// assigned. Dispose detaches the menu click handlers and drops every reference and callback,
    /// so the instance no longer holds the job element afterwards.
    /// </summary>
    internal class EditLayer : IDisposable
    {
        /// <summary>
        /// Tolerance shared by two checks. A keyboard nudge counts as positive when a delta
        /// component exceeds it, and MoveSelectedItem ignores any projection-axis component whose
        /// magnitude is at or below it.
        /// </summary>
        private const double _delta = 1e-6;

        /// <summary>
        /// Gates every Debug.WriteLineIf timing trace in this class; while it is false those calls
        /// write nothing.
        /// </summary>
        private const bool _isDebug = false;

        /// <summary>
        /// PointIndex value that UpdateSelectedThumbs reads as every thumb of a command. Because it
        /// is negative it cannot clash with a real point index, and ApplyManipulation skips
        /// negative keys.
        /// </summary>
        private const int _allItems = -1;
        /// <summary>
        /// Extra keys in an arc or ellipse command's offset dictionary, beyond the real point
        /// indices 0 and 1. The end key carries a sweep-angle change in its x component, the mid
        /// key holds an absolute mid-point position, and the start key holds the offset of the arc
        /// start. Of these, ApplyManipulation commits only the end key as a model change.
        /// </summary>
        private const int _arcEndPoint = 2;
        private const int _arcMidPoint = 3;
        private const int _arcStartPoint = 4;

        /// <summary>
        /// Backing field for JobElementHolder; Dispose sets it to null directly and so bypasses the
        /// setter.
        /// </summary>
        private JobElementHolder _jobElementHolder;

        /// <summary>
        /// Flat list of every thumb. Painting, hit testing, snapping, rubber-band selection and
        /// MoveThumbs all walk it, and several of them find neighbours by position in it, so its
        /// order is part of the contract.
        /// </summary>
        private List<Thumb> _thumbs = new();
        /// <summary>
        /// Pending, uncommitted moves. Keys are a metafile command, a path or a text layer; the
        /// inner map goes from point index (key 0 for paths and layers) to a model-space offset.
        /// BuildManipulatedPanel hands this same instance to the preview as
        /// RenderSettings.OffsetMap, and ApplyManipulation empties it after committing.
        /// </summary>
        private Dictionary<object, IDictionary<int, dvec3>> _offsetMap = new();
        /// <summary>
        /// Screen point of the last processed drag step. It is set on every mouse press and is null
        /// between presses. MoveThumbs also uses it to tell a mouse drag from a keyboard nudge when
        /// moving an ellipse end.
        /// </summary>
        private SKPoint? _lastDrag;
        /// <summary>
        /// Screen point where a press hit no thumb; on mouse up it becomes one corner of the
        /// rubber-band rectangle, but only if the mouse moved in between.
        /// </summary>
        private SKPoint? _selectionStart;
        /// <summary>
        /// Model-to-screen matrix cached by PaintSurface. MetricToScreen, the preview start points
        /// and the selection centroid all read it, so they show the state of the last paint.
        /// </summary>
        private dmat4 _metricToScreenTrafo = dmat4.Identity;
        /// <summary>
        /// Set by the first drag step and cleared on mouse up. A rubber-band selection is applied
        /// only when it is true, so a plain click in empty space does not run one.
        /// </summary>
        private bool _mouseMoved;
        /// <summary>
        /// Zoom and canvas offset from the last PaintSurface call. GetMetricPosition, SnapToThumbs
        /// and the drag conversion in OnMouseMove reuse them outside painting.
        /// </summary>
        private double _zoom;
        private dvec2 _workspace2dCanvasOffset;
        /// <summary>
        /// Thumbs whose deselection was deferred by a plain click inside a multi-selection.
        /// UnselectThumbs applies and empties the set, while a mouse move only empties it.
        /// </summary>
        private HashSet<Thumb> _thumbsToClear = new();
        /// <summary>
        /// Maps a command to its thumbs in point order, a path to its path thumb followed by all
        /// its command thumbs, and a text layer to its single thumb. Index 0 of a path entry is
        /// always the path thumb, which several methods rely on to activate it.
        /// </summary>
        private Dictionary<object, List<Thumb>> _selectedItemThumbMap = new();
        /// <summary>
        /// Reverse lookups from commands and paths to their layer, used only to fill SelectedLayers
        /// when non-edit layers are hidden.
        /// </summary>
        private Dictionary<VectorGraphicElement.MetafileCommand.BaseMetafileCommand, VectorGraphicLayer> _commandLayerMap = new();
        private Dictionary<VectorGraphicPath, VectorGraphicLayer> _pathLayerMap = new();
        /// <summary>
        /// Last thumb clicked without Shift. It anchors Shift range selection, names the path for
        /// double-click selection, and is the thumb whose position is reported while dragging or
        /// nudging.
        /// </summary>
        private Thumb _lastSelectedThumbWoShift;
        /// <summary>
        /// Last thumb hit by a left click, or the preview start thumb. Snapping measures from it
        /// and skips it as a candidate, and LastSelectedThumbPosition reports it.
        /// </summary>
        private Thumb _lastSelectedThumb;

        /// <summary>
        /// Ten paints: indices below _colorCount are outlines, and the same colours at index plus
        /// _colorCount are filled and used for selected thumbs.
        /// </summary>
        private readonly SKPaint[] _paints;
        /// <summary>
        /// Number of outline colours and the offset to the filled ones. BuildThumbs also gives text
        /// thumbs this value, and the last thumb of a closed path this value minus one.
        /// </summary>
        private const int _colorCount = 5;

        /// <summary>
        /// Outline of a text layer frame that is not active; an active frame uses the thicker red
        /// paint below.
        /// </summary>
        private readonly SKPaint _textLayerPaint = new()
                                                   {
                                                           Style = SKPaintStyle.Stroke,
                                                           Color = SKColors.Black,
                                                           StrokeWidth = 1
                                                   };

        private readonly SKPaint _textLayerActivePaint = new()
                                                         {
                                                                 Style = SKPaintStyle.Stroke,
                                                                 Color = new SKColor(255, 5, 20),
                                                                 StrokeWidth = 2
                                                         };

        /// <summary>
        /// Selects the arc thumb layout. When true an arc shows a mid-point handle on the curve and
        /// a read-only centre marker; when false its centre is an editable handle. It is
        /// initialised true and never reassigned, so the mid-point branches are the ones that run.
        /// </summary>
        private readonly bool _newArcThumb = true;

        /// <summary>
        /// Pen set forwarded to the render settings of the manipulated preview panel.
        /// </summary>
        public PenSet PenSet { get; set; } = new PenSet();

        /// <summary>
        /// size of the thumbs in pixel
        /// </summary>
        /// <remarks>must be an odd number for correct display</remarks>
        private readonly float _thumbSize = 7;

        /// <summary>
        /// Layers whose thumbs stay visible. UpdateSelectedThumbs rebuilds it from the selection
        /// only while HideNonEditLayers is on, and BuildManipulatedPanel then passes it as the
        /// layer filter. It is a public mutable field, so callers share the same set.
        /// </summary>
        public HashSet<VectorGraphicLayer> SelectedLayers = new();

        /// <summary>
        /// Assigning null also empties the thumb list, but the lookup maps are emptied only by the
        /// next BuildThumbs call.
        /// </summary>
        public JobElementHolder JobElementHolder
        {
            get => _jobElementHolder;
            set
            {
                if (value == null)
                    _thumbs.Clear();

                _jobElementHolder = value;
            }
        }

        /// <summary>
        /// Position of _lastSelectedThumb after the job element's own
        /// MarkableConfiguration.ModelMatrix, as opposed to the canvas ModelMatrix property. It is
        /// the zero vector when no thumb has been clicked.
        /// </summary>
        public dvec3 LastSelectedThumbPosition =>
                _lastSelectedThumb == null
                    ? dvec3.Zero
                    : (_jobElementHolder.MarkableConfiguration.ModelMatrix * new dvec4(_lastSelectedThumb.Position, 1))
                        .xyz;

        /// <summary>
        /// Pixels per micrometre at zoom 1. Every screen conversion multiplies it by the current
        /// zoom; for example 0.5 at zoom 2 gives one pixel per micrometre.
        /// </summary>
        public double UmToPixel { get; set; }
        /// <summary>
        /// Canvas origin in unzoomed pixels. On screen it lies at Origin times zoom plus the canvas
        /// offset, as computed in PaintSurface, GetMetricPosition and SnapToThumbs.
        /// </summary>
        public dvec2 Origin { get; set; }
        /// <summary>
        /// Callbacks set by the owner. RedrawRequested asks for a repaint of the overlay, and
        /// RerenderRequested is raised once after a preview segment is committed. Both are invoked
        /// null-conditionally and cleared by Dispose.
        /// </summary>
        public Action RedrawRequested { get; set; }
        public Action RerenderRequested { get; set; }

        /// <summary>
        /// Preview element rendered from _offsetMap. This class disposes the previous one before
        /// each rebuild, when no job element is assigned, and in Dispose.
        /// </summary>
        public JobElementPanel ManipulatedPanel { get; set; }

        /// <summary>
        /// Context menus cached per (path thumb, path end, closed path) combination, so at most
        /// eight are ever built; each keeps its click handlers until Dispose.
        /// </summary>
        private Dictionary<(bool pathStart, bool pathEnd, bool closed), ContextMenu> _contextMenuMap = new();

        /// <summary>
        /// Maps model coordinates into canvas metric space. PaintSurface scales its columns into
        /// the screen transform, GetMetricPosition inverts its xy part, and an all-NaN value stops
        /// OnMouseMove from moving thumbs.
        /// </summary>
        public dmat4 ModelMatrix { get; set; }
        /// <summary>
        /// Canvas rotation in radians. OnMouseMove rotates screen deltas by it and MoveSelectedItem
        /// by its negative; text frames are drawn at its negative and hit-tested by rotating the
        /// mouse point back.
        /// </summary>
        public double Rotation { get; set; }

        /// <summary>
        /// Divisor applied to drag and nudge deltas after rotation, and multiplier for drawn text
        /// frame sizes.
        /// </summary>
        public dvec2 Scale
        {
            get => _scale;
            set => _scale = value;
        }

        /// <summary>
        /// Host canvas supplying the projection axis, cursor, snapping, measuring and dialog
        /// services. Nearly every handler dereferences it, so it must be set before input or
        /// painting reaches this layer.
        /// </summary>
        public Workspace2DCanvas Workspace2DCanvas { get; set; }

        /// <summary>
        /// Null when the canvas DataContext is not a MainWorkspaceViewModel. UpdateSelectedThumbs
        /// checks for that; most other callers do not.
        /// </summary>
        private MainWorkspaceViewModel MainWorkspaceViewModel => Workspace2DCanvas.DataContext as MainWorkspaceViewModel;

        /// <summary>
        /// Screen-space outline of the segment being previewed; each preview delegate resets and
        /// redraws it on every mouse move.
        /// </summary>
        public SKPath PreviewPath { get; set; } = new();

        /// <summary>
        /// Builds the paint table in the order PaintSurface indexes it: five outline colours, then
        /// the same five colours filled.
        /// </summary>
        public EditLayer()
        {
            _paints = new[]
                      {
                              new SKPaint { Style = SKPaintStyle.Stroke, Color = SKColors.Gray, StrokeWidth = 2 },
                              new SKPaint { Style = SKPaintStyle.Stroke, Color = SKColors.Blue, StrokeWidth = 2 },
                              new SKPaint { Style = SKPaintStyle.Stroke, Color = SKColors.Red, StrokeWidth = 2 },
                              new SKPaint { Style = SKPaintStyle.Stroke, Color = SKColors.DarkOrange, StrokeWidth = 2 },
                              new SKPaint { Style = SKPaintStyle.Stroke, Color = SKColors.Purple, StrokeWidth = 2 },
                              new SKPaint { Style = SKPaintStyle.StrokeAndFill, Color = SKColors.Gray, StrokeWidth = 2 },
                              new SKPaint { Style = SKPaintStyle.StrokeAndFill, Color = SKColors.Blue, StrokeWidth = 2 },
                              new SKPaint { Style = SKPaintStyle.StrokeAndFill, Color = SKColors.Red, StrokeWidth = 2 },
                              new SKPaint { Style = SKPaintStyle.StrokeAndFill, Color = SKColors.DarkOrange, StrokeWidth = 2 },
                              new SKPaint { Style = SKPaintStyle.StrokeAndFill, Color = SKColors.Purple, StrokeWidth = 2 }
                      };
        }

        /// <summary>
        /// Unhooks the click handlers of every cached menu, then releases the panel and all
        /// references and callbacks. SelectedLayers, PreviewPath and the paints are left as they
        /// are.
        /// </summary>
        public void Dispose()
        {
            foreach (ContextMenu contextMenu in _contextMenuMap.Values)
                DisposeContextMenu(contextMenu);

            _contextMenuMap = null;

            ManipulatedPanel?.Dispose();
            ManipulatedPanel = null;
            _selectedItemThumbMap.Clear();
            _jobElementHolder = null;
            _thumbs.Clear();
            _offsetMap.Clear();
            _lastSelectedThumbWoShift     = null;
            _thumbsToClear.Clear();
            _commandLayerMap.Clear();
            _pathLayerMap.Clear();
            _snappedThumb                 = null;
            RedrawRequested               = null;
            RerenderRequested             = null;
        }

        /// <summary>
        /// Turning the preview off drops the start thumb and the draw delegate, so OnMouseMove
        /// stops drawing it. Turning it on alone starts nothing; StartPreview sets both before
        /// switching it on.
        /// </summary>
        public bool ShowPreview
        {
            get => _showPreview;
            set
            {
                _showPreview = value;

                if (!_showPreview)
                {
                    _previewStartThumb = null;
                    _drawPreviewDelegate = null;
                }
            }
        }

        /// <summary>
        /// Returns the cached menu for the thumb's role, building it on first use. Segment-adding
        /// entries appear only at a path end; the path-start entry appears only for interior points
        /// and is enabled only on closed paths; measuring and move entries always appear. Each
        /// item's Tag lets DisposeContextMenu find the handler to remove.
        /// </summary>
        private ContextMenu CreateContextMenu(bool pathStart, bool pathEnd, bool closed)
        {
            if (!_contextMenuMap.ContainsKey((pathStart, pathEnd, closed)))
            {
                ContextMenu contextMenu = new();

                if (pathEnd)
                {
                    MenuItem addLine = new MenuItem { Header = GUIResources.AddLine, Tag = "line" };
                    addLine.Click       += OnAddLine;
                    contextMenu.Items.Add(addLine);

                    MenuItem addArc = new MenuItem { Header = GUIResources.AddArc, Tag = "arc" };
                    addArc.Click       += OnAddArc;
                    contextMenu.Items.Add(addArc);

                    MenuItem addEllipse = new MenuItem { Header = GUIResources.AddEllipse, Tag = "ellipse" };
                    addEllipse.Click       += OnAddEllipse;
                    contextMenu.Items.Add(addEllipse);

                    MenuItem addQuadraticCurve = new MenuItem { Header = GUIResources.AddQuadraticCurve, Tag = "quadraticCurve" };
                    addQuadraticCurve.Click       += OnAddQuadraticCurve;
                    contextMenu.Items.Add(addQuadraticCurve);

                    MenuItem addCubicCurve = new MenuItem { Header = GUIResources.AddCubicCurve, Tag = "cubicCurve" };
                    addCubicCurve.Click       += OnAddCubicCurve;
                    contextMenu.Items.Add(addCubicCurve);

                    contextMenu.Items.Add(new Separator());
                }

                if (!pathStart && !pathEnd)
                {
                    MenuItem setAsPathStart = new()
                                              {
                                                      Header = GUIResources.SetAsPathStart,
                                                      ToolTip = GUIResources.SetAsPathStartTooltip,
                                                      IsEnabled = closed,
                                                      Tag = "setStart"
                                              };
                    setAsPathStart.Click       += OnSetPathStart;
                    contextMenu.Items.Add(setAsPathStart);

                    contextMenu.Items.Add(new Separator());
                }

                MenuItem measureStartPosition = new()
                                                {
                                                        Header = GUIResources.DefineMeasureStartPosition,
                                                        Tag = "measureStart"
                                                };
                measureStartPosition.Click       += OnStorePosition;
                contextMenu.Items.Add(measureStartPosition);

                MenuItem measurePosition = new()
                                           {
                                                   Header = GUIResources.MeasureDistanceTo,
                                                   Tag = "measureTo"
                                           };

                measurePosition.Click       += OnMeasurePosition;
                contextMenu.Items.Add(measurePosition);

                MenuItem showStartPosition = new()
                                             {
                                                     Header = GUIResources.ShowRuler,
                                                     Tag = "showRuler"
                                             };
                showStartPosition.Click       += OnShowMeasureStartPosition;
                contextMenu.Items.Add(showStartPosition);

                contextMenu.Items.Add(new Separator());

                MenuItem moveThumbs = new()
                                      {
                                              Header = GUIResources.MoveDots,
                                              Tag = "moveTo"
                                      };
                moveThumbs.Click       += OnMoveTo;
                contextMenu.Items.Add(moveThumbs);

                _contextMenuMap[(pathStart, pathEnd, closed)] = contextMenu;
            }

            return _contextMenuMap[(pathStart, pathEnd, closed)];
        }

        /// <summary>
        /// Opens the move dialog for the right-clicked thumb. On OK it applies the entered
        /// translation to the chosen scope: the selected thumbs, the whole job element, the layers
        /// of selected thumbs, or their paths.
        /// </summary>
        private void OnMoveTo(object sender, RoutedEventArgs e)
        {
            ObrotorDialogService d = Workspace2DCanvas.MainWorkspaceViewModel.DialogService;
            string viewName = "MoveThumb";
            var parameters = new Prism.Services.Dialogs.DialogParameters { { "InternalTitle", GUIResources.Move }};

            d.ShowDialog(viewName, parameters, dialogResult =>
                                               {
                                                   if (!dialogResult.IsOk())
                                                       return;

                                                   // Selects the right-clicked thumb and adds it to the
                                                   // view model selection first, so the thumb scope
                                                   // moves it and the layer and path scopes include its
                                                   // layer and path.
                                                   this.AddThumbToSelectedItems(_contextMenuThumb);

                                                   var scope = dialogResult.Get<MoveThumbScope>("SelectedScope");
                                                   var isRelative = dialogResult.Get<bool>("IsRelative");

                                                   // get current thumb position in global cartesian space [µm]
                                                   var currentPosition = Utils.TransformPoint(_contextMenuThumb.Position, this._jobElementHolder.MarkableConfiguration.ModelMatrix, true);

                                                   // retrieve translation from dialog and transform into global space [µm]
                                                   var globalPostion = dialogResult.Get<dvec3>("Position");
                                                   // In absolute mode the dialog position is a target,
                                                   // so the current position is subtracted to get a
                                                   // translation.
                                                   var position = isRelative ? globalPostion : globalPostion - currentPosition;
                                                   // Example in absolute mode: a thumb at (100, 50, 0)
                                                   // with a dialog target of (130, 50, 0) gives the
                                                   // global translation (30, 0, 0), which the inverse
                                                   // model matrix then maps into the job element's
                                                   // local axes.
                                                   var localPosition = Utils.TransformPoint(position, this._jobElementHolder.MarkableConfiguration.ModelMatrix.Inverse, false);

                                                   // translation for local transformations
                                                   dmat4 translation = dmat4.Translate(localPosition);

                                                   IList<IMemento<OBNELIN.Marker.Job.JobDefinition>> mementos = new List<IMemento<OBNELIN.Marker.Job.JobDefinition>>();

                                                   switch (scope)
                                                   {
                                                       case MoveThumbScope.ThumbsOnly:
                                                       {
                                                           // ThumbsOnly reuses the drag machinery: MoveThumbs
                                                           // records offsets for the selected thumbs and
                                                           // ApplyManipulation commits them with its own
                                                           // compound memento, so the local mementos list stays
                                                           // empty in this case.
                                                           MoveThumbs(localPosition.xy);
                                                           ApplyManipulation();
                                                           break;
                                                       }
                                                       case MoveThumbScope.JobElement:
                                                       {
                                                           // The job element scope records a model matrix
                                                           // memento before translating, and translates by the
                                                           // global vector rather than the local one.
                                                           var memento = MainWorkspaceViewModel.Container.Resolve<ModelMatrixMemento>();
                                                           memento.JobElementHolder = this._jobElementHolder;
                                                           memento.Description = "transform (" + this._jobElementHolder.JobElement.PluginMetadata.ShortLabel + ")";
                                                           mementos.Add(memento);

                                                           this._jobElementHolder.Translate(position);
                                                           break;
                                                       }
                                                       case MoveThumbScope.Layer:
                                                       {
                                                           // Each distinct layer of a selected thumb is moved
                                                           // once. A memento including the metafile commands is
                                                           // taken for every path of the layer before the layer
                                                           // is transformed, so undo restores the geometry.
                                                           var layers = _thumbs.Where(t => t.IsSelected).Select(t => t.Layer).Distinct().ToList();

                                                           foreach (var layer in layers)
                                                           {
                                                               foreach (var path in layer.Paths)
                                                               {
                                                                   var pathMemento = CreatePathPropertyMemento(path, true);
                                                                   mementos.Add(pathMemento);
                                                               }

                                                               layer.Transform(translation);
                                                           }

                                                           break;
                                                       }
                                                       case MoveThumbScope.Path:
                                                       {
                                                           // Each distinct path of a selected thumb gets one
                                                           // memento, taken before its transform.
                                                           var pathes = _thumbs.Where(t => t.IsSelected).Select(t => t.Path).Distinct().ToList();

                                                           foreach (var path in pathes)
                                                           {
                                                               var memento = CreatePathPropertyMemento(path, true);
                                                               mementos.Add(memento);

                                                               path.Transform(translation);
                                                           }

                                                           break;
                                                       }
                                                       default:
                                                           throw new ArgumentOutOfRangeException();
                                                   }

                                                   // Every scope except ThumbsOnly arrives here with
                                                   // mementos, which become one undo step named as a
                                                   // move.
                                                   if (mementos.Any())
                                                   {
                                                       MainWorkspaceViewModel.MementoService.AddCompoundMemento(MainWorkspaceViewModel.UndoRedoManager, mementos, "move elements");
                                                       MainWorkspaceViewModel.InvokeMetafileCommandPropertiesChanged();

                                                       JobElementHolder.JobElement.IsDirty = true;
                                                   }

                                                   // The workspace refresh is published whether or not
                                                   // anything changed.
                                                   Workspace2DCanvas.MainWorkspaceViewModel.EventAggregator.GetEvent<OBNELIN.Marker.GUI.Events.RefreshWorkspaceEvent>().Publish((true, false));
                                               });
        }

        /// <summary>
        /// Shows the canvas ruler from the stored measure start point.
        /// </summary>
        private void OnShowMeasureStartPosition(object sender, RoutedEventArgs e)
        {
            Workspace2DCanvas.ShowRuler();
        }

        private void OnMeasurePosition(object sender, RoutedEventArgs e)
        {
            // Uses the canvas ModelMatrix property, not the job element's configuration matrix,
            // and keeps only x and y of the transformed point.
            Point p3 = (ModelMatrix * new dvec4(_contextMenuThumb.Position, 1)).xy.ToPoint();
            Workspace2DCanvas.MeasureFromStartPoint(p3);
        }

        /// <summary>
        /// Stores the right-clicked thumb's canvas position as the start point for later distance
        /// measurements.
        /// </summary>
        private void OnStorePosition(object sender, RoutedEventArgs e)
        {
            Point position = (ModelMatrix * new dvec4(_contextMenuThumb.Position, 1)).xy.ToPoint();
            Workspace2DCanvas.MeasureStartPointWorld = position;
        }

        /// <summary>
        /// Only reachable for interior points of closed paths, because the menu entry is disabled
        /// otherwise and absent for path thumbs and path ends.
        /// </summary>
        private void OnSetPathStart(object sender, RoutedEventArgs e)
        {
            SelectedMetafileCommand itemToSelect = new()
                                                   {
                                                           JobElementHolder = _jobElementHolder,
                                                           VectorGraphicElement = _contextMenuThumb.Command,
                                                           PointIndex = _contextMenuThumb.PointIndex
                                                   };

            MainWorkspaceViewModel.SetPathStart(itemToSelect);
        }

        /// <summary>
        /// Each add entry starts a preview with its own drawing delegate; OnMouseMove then calls it
        /// on every move, and the next left press commits it through ApplyPreview.
        /// </summary>
        private void OnAddLine(object sender, RoutedEventArgs e)
        {
            StartPreview(PreviewLine);
        }

        private void OnAddArc(object sender, RoutedEventArgs e)
        {
            StartPreview(PreviewArc);
        }

        private void OnAddEllipse(object sender, RoutedEventArgs e)
        {
            StartPreview(PreviewEllipse);
        }

        private void OnAddQuadraticCurve(object sender, RoutedEventArgs e)
        {
            StartPreview(PreviewQuadraticCurve);
        }

        private void OnAddCubicCurve(object sender, RoutedEventArgs e)
        {
            StartPreview(PreviewCubicCurve);
        }

        /// <summary>
        /// The right-clicked thumb becomes both the preview start and _lastSelectedThumb, so
        /// snapping of the segment end measures from it and never snaps to it.
        /// </summary>
        private void StartPreview(Action<SKPoint> previewDelegate)
        {
            _lastSelectedThumb = _previewStartThumb = _contextMenuThumb;
            _drawPreviewDelegate = previewDelegate;
            ShowPreview = true;

            Workspace2DCanvas.MaskAlt(true);
            Workspace2DCanvas.SetCursor(Cursors.Cross);
        }

        /// <summary>
        /// Shift locks the new segment to its larger axis; otherwise the end point snaps to thumbs.
        /// Example: a delta of (10, 3) becomes (10, 0).
        /// </summary>
        private SKPoint ApplyConstraints(SKPoint point)
        {
            // Each preview calls this right after MoveTo(start), so LastPoint is the start thumb's
            // screen position and delta is the whole new segment.
            var delta = (point - PreviewPath.LastPoint).ToDvec2();

            if (GetShiftDown())
            {
                if (Math.Abs(delta.x) > Math.Abs(delta.y))
                    delta.y = 0;
                else
                    delta.x = 0;
            }
            else
            {
                // SnapToThumbs measures from _lastSelectedThumb, which StartPreview set to the
                // start thumb, so the returned delta is the offset from the start to the snap
                // target.
                delta = SnapToThumbs(delta);
            }

            return PreviewPath.LastPoint + delta.ToSKPoint();
        }

        /// <summary>
        /// Draws a straight segment from the start thumb to the constrained mouse point and
        /// prepares the commit delegate for it.
        /// </summary>
        private void PreviewLine(SKPoint point)
        {
            PreviewPath.Reset();

            // The start comes from the thumb's model position through the transform cached by the
            // last paint.
            var start = MetricToScreen(_previewStartThumb.Position).ToSKPoint();
            PreviewPath.MoveTo(start);

            point = ApplyConstraints(point);

            PreviewPath.LineTo(point);

            // A line extends an existing trailing polyline rather than adding a command.
            // ApplyPreview then records a property memento for it instead of an "added" event.
            _isNewPreviewCommand = _previewStartThumb.Path.Commands.LastOrDefault() is not PolyLineMetafileCommand;

            // The delegate is rebuilt on each move and captures the latest point. The depth along
            // the projection axis is taken from the path's Location, because a screen point has
            // none.
            _getPreviewCommandDelegate = () => _previewStartThumb.Path.LineTo(GetMetricPosition(point, _previewStartThumb.Path.Location[(int)Workspace2DCanvas.Projection]));

            RedrawRequested?.Invoke();
        }

        /// <summary>
        /// Previews a half circle whose chord runs from the start thumb to the mouse. Example:
        /// start (0, 0) and point (40, 0) in pixels give radius 20, and the commit becomes an arc
        /// whose centre is the chord midpoint (20, 0), converted to metric, with a sweep of π in
        /// magnitude.
        /// </summary>
        private void PreviewArc(SKPoint point)
        {
            // The start tangent is computed once per preview session from the path's last command.
            // ApplyPreview resets it, so the next segment uses the new last command.
            if (_drawStartDirection == null)
                _drawStartDirection = GetSegmentEndDirection(_previewStartThumb.Path, _previewStartThumb.Path.Commands.Count - 1);

            PreviewPath.Reset();
            var start = MetricToScreen(_previewStartThumb.Position).ToSKPoint();
            PreviewPath.MoveTo(start);

            point = ApplyConstraints(point);

            var v01 = point - start;
            var radius = v01.Length / 2;

            // The arc bends toward the side of the start tangent where the target lies, and the
            // committed sweep of ±π uses the same sign.
            var isLeft = IsLeft(start, start + _drawStartDirection.Value.ToSKPoint(), point);
            PreviewPath.ArcTo(new SKPoint(radius, radius),
                              0,
                              SKPathArcSize.Large,
                              isLeft ? SKPathDirection.Clockwise : SKPathDirection.CounterClockwise,
                              point);

            // Arcs, ellipses and curves always append a new command.
            _isNewPreviewCommand = true;

            _getPreviewCommandDelegate = () => _previewStartThumb.Path.ArcTo(Math.PI * (isLeft ? -1 : 1),
                                                                             GetMetricPosition(new SKPoint(start.X + v01.X / 2, start.Y + v01.Y / 2),
                                                                                               _previewStartThumb.Path.Location[(int)Workspace2DCanvas.Projection]),
                                                                             false);

            RedrawRequested?.Invoke();
        }

        /// <summary>
        /// Same chord construction as PreviewArc, but the previewed ellipse has a y radius of half
        /// the x radius, and the committed command uses an axes ratio of 0.5.
        /// </summary>
        private void PreviewEllipse(SKPoint point)
        {
            if (_drawStartDirection == null)
                _drawStartDirection = GetSegmentEndDirection(_previewStartThumb.Path, _previewStartThumb.Path.Commands.Count - 1);

            PreviewPath.Reset();
            var start = MetricToScreen(_previewStartThumb.Position).ToSKPoint();
            PreviewPath.MoveTo(start);

            point = ApplyConstraints(point);

            var v01 = point - start;
            var radius = v01.Length / 2;

            var isLeft = IsLeft(start, start + _drawStartDirection.Value.ToSKPoint(), point);
            PreviewPath.ArcTo(new SKPoint(radius, radius / 2),
                              0,
                              SKPathArcSize.Large,
                              isLeft ? SKPathDirection.Clockwise : SKPathDirection.CounterClockwise,
                              point);

            _isNewPreviewCommand = true;

            _getPreviewCommandDelegate = () => _previewStartThumb.Path.EllipseTo(0,
                                                                                 Math.PI * (isLeft ? -1 : 1),
                                                                                 0.5,
                                                                                 GetMetricPosition(new SKPoint(start.X + v01.X / 2, start.Y + v01.Y / 2),
                                                                                                   _previewStartThumb.Path.Location[(int)Workspace2DCanvas.Projection]),
                                                                                 false);

            RedrawRequested?.Invoke();
        }

        /// <summary>
        /// Previews a cubic Bezier whose control points follow the previous segment's end tangent,
        /// using level 3 for the tangent-free fallback.
        /// </summary>
        private void PreviewCubicCurve(SKPoint point)
        {
            PreviewPath.Reset();

            var start = MetricToScreen(_previewStartThumb.Position).ToSKPoint();
            PreviewPath.MoveTo(start);

            point = ApplyConstraints(point);

            var (first, second) = GetBezierControlPoints(_previewStartThumb, _previewStartThumb.Path.Commands.Count - 1, point, 3);

            PreviewPath.CubicTo(first, second, point);

            _isNewPreviewCommand = true;

            // The depth along the projection axis is read once here and captured for all three
            // converted points.
            var otherDimension = _previewStartThumb.Path.Location[(int)Workspace2DCanvas.Projection];
            _getPreviewCommandDelegate = () => _previewStartThumb.Path.CubicCurveTo(GetMetricPosition(first, otherDimension),
                                                                                    GetMetricPosition(second, otherDimension),
                                                                                    GetMetricPosition(point, otherDimension));

            RedrawRequested?.Invoke();
        }

        /// <summary>
        /// Previews a quadratic Bezier with its control point from GetBezierControlPoints at level
        /// 2; without a tangent that point lies halfway along the chord.
        /// </summary>
        private void PreviewQuadraticCurve(SKPoint point)
        {
            PreviewPath.Reset();

            var start = MetricToScreen(_previewStartThumb.Position).ToSKPoint();
            PreviewPath.MoveTo(start);

            point = ApplyConstraints(point);

            var (first, _) = GetBezierControlPoints(_previewStartThumb, _previewStartThumb.Path.Commands.Count - 1, point, 2);

            PreviewPath.QuadTo(first, point);

            _isNewPreviewCommand = true;

            var otherDimension = _previewStartThumb.Path.Location[(int)Workspace2DCanvas.Projection];
            _getPreviewCommandDelegate = () => _previewStartThumb.Path.QuadraticCurveTo(GetMetricPosition(first, otherDimension),
                                                                                        GetMetricPosition(point, otherDimension));

            RedrawRequested?.Invoke();
        }

        /// <summary>
        /// Commits the previewed segment. With Ctrl held the preview stays active and continues
        /// from the new end after the rebuild.
        /// </summary>
        private void ApplyPreview()
        {
            // Cursor, Alt masking and the cached tangent are restored first, whether or not the
            // preview continues afterwards.
            Workspace2DCanvas.SetCursor(Cursors.Arrow);
            Workspace2DCanvas.MaskAlt(false);
            _drawStartDirection = null;

            var path = _previewStartThumb.Path;

            // Extending a polyline changes an existing command, so its state is captured before
            // the delegate mutates it; new commands are announced as added instead.
            if (!_isNewPreviewCommand)
            {
                var memento = CreateMetafileCommandPropertyMemento(path.Commands.Last());
                MainWorkspaceViewModel.MementoService.AddMemento(MainWorkspaceViewModel.UndoRedoManager, memento);
            }

            // Runs the last delegate built by the preview, which appends to or extends the path
            // using the final constrained point and returns the affected command.
            var resultCommand = _getPreviewCommandDelegate();

            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                // The flag makes the next BuildThumbs, triggered by the refresh below, move the
                // preview start to the path's new last thumb, so drawing continues from the new
                // end.
                _updatePreviewThumb = true;
            }
            else
            {
                ShowPreview = false;
            }

            if (_isNewPreviewCommand)
                MainWorkspaceViewModel.InvokeMetafileCommandAdded((resultCommand, path, _jobElementHolder));
            else
                MainWorkspaceViewModel.InvokeMetafileCommandPropertiesChanged();

            MainWorkspaceViewModel.SelectedItems.Clear();
            // The new end is PointIndex 1 for arcs and ellipses, otherwise the command's last
            // point.
            var pointIndex = resultCommand is EllipseToMetafileCommand or ArcToMetafileCommand ? 1 : resultCommand.PointCount - 1;
            // Example: a cubic curve has three points, so index 2 selects its end point, matching
            // the PointIndex BuildThumbs gives it; an arc's end thumb is index 1.
            MainWorkspaceViewModel.SelectedItems.Add(new SelectedMetafileCommand { JobElementHolder = _jobElementHolder, VectorGraphicElement = resultCommand, PointIndex = pointIndex });

            // The refresh applies the new selection, and the rerender callback lets the owner
            // redraw the changed geometry.
            MainWorkspaceViewModel.RefreshSelectedJobElementsCommand.Execute(EventArgs.Empty);
            RerenderRequested?.Invoke();
        }

        /// <summary>
        /// Builds Bezier control points from the end tangent of the previous segment. The first
        /// lies half the chord length along the tangent. Without a tangent they lie on the chord at
        /// 1/level and 2/3.
        /// </summary>
        private (SKPoint first, SKPoint second) GetBezierControlPoints(Thumb thumb, int index, SKPoint end, int level)
        {
            // The start is the centre of the thumb's RenderedRect from the last paint, in screen
            // pixels, the same space as end.
            var start = thumb.RenderedRect.ToCenter().ToDvec2();

            if (_drawStartDirection == null)
                _drawStartDirection = GetSegmentEndDirection(thumb.Path, index);

            // Example with tangent (0, 1): start (0, 0) and end (100, 0) give distance 100, first
            // at (0, 50), and second halfway from first to end at (50, 25). Without a tangent and
            // with level 3 the points lie about 33.3 and 66.7 along the chord.
            var endPoint = end.ToDvec2() - start;
            var distance = endPoint.Length;

            SKPoint first;
            SKPoint second;

            if (_drawStartDirection.Value.LengthSqr != 0)
            {
                first = (start + (distance / 2.0) * _drawStartDirection.Value).ToSKPoint();
                second = new SKPoint((end.X + first.X) / 2, (end.Y + first.Y) / 2);
            }
            else
            {
                first = (start + (distance / level) * endPoint.Normalized).ToSKPoint();
                second = (start + (distance * 2 / 3.0) * endPoint.Normalized).ToSKPoint();
            }

            return (first, second);
        }

        /// <summary>
        /// Returns the unit screen direction at the end of the command at index, or zero when the
        /// index is out of range, such as -1 on a path with no commands.
        /// </summary>
        private dvec2 GetSegmentEndDirection(VectorGraphicPath path, int index)
        {
            if (path.Commands.Count <= index || index < 0)
                return dvec2.Zero;

            // Curves use the vector from their last control point to their end; any other command
            // is flattened to a polyline and its final segment used.
            dvec3 diff = path.Commands[index] switch
                         {
                                 PolyLineMetafileCommand polyLine         => LastSegmentDirection(polyLine),
                                 QuadraticCurveToMetafileCommand curve    => curve.EndPoint - curve.ControlPoint,
                                 CubicCurveToMetafileCommand curve        => curve.EndPoint - curve.SecondControlPoint,
                                 _                                        => LastSegmentDirection(path.Commands[index].CreatePolyline(500, 100))
                         };

            // y is negated to turn the model direction into screen direction. A zero-length
            // segment gives zero, which GetBezierControlPoints treats as having no tangent.
            return diff.xy.LengthSqr == 0 ? dvec2.Zero : diff.xy.Normalized * new dvec2(1, -1);
        }

        /// <summary>
        /// Returns the unnormalised vector of the polyline's final segment; GetSegmentEndDirection
        /// normalises it.
        /// </summary>
        internal static dvec3 LastSegmentDirection(PolyLineMetafileCommand polyLine)
        {
            // A single-point polyline takes its start from the segment end point pair.
            var start = polyLine.Points.Count > 1 ? polyLine.Points[^2] : polyLine.SegmentEndPointPair.Item1;
            var end = polyLine.Points[^1];
            return end - start;
        }

        /// <summary>
        /// Sign of the 2D cross product of a→b and a→c. Example: a (0, 0), b (1, 0), c (0, 1) gives
        /// 1·1 − 0·0 = 1, so the result is true; collinear points give false.
        /// </summary>
        public bool IsLeft(SKPoint a, SKPoint b, SKPoint c) => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X) > 0;

        /// <summary>
        /// Removes the handler that CreateContextMenu attached to each item, found through the
        /// item's Tag; separators are filtered out by OfType.
        /// </summary>
        private void DisposeContextMenu(ContextMenu contextMenu)
        {
            List<MenuItem> menuItems = contextMenu.Items.OfType<MenuItem>().ToList();

            foreach (MenuItem menuItem in menuItems)
            {
                switch ((string)menuItem.Tag)
                {
                    case "line":
                    {
                        menuItem.Click -= OnAddLine;
                        break;
                    }
                    case "arc":
                    {
                        menuItem.Click -= OnAddArc;
                        break;
                    }
                    case "ellipse":
                    {
                        menuItem.Click -= OnAddEllipse;
                        break;
                    }
                    case "quadraticCurve":
                    {
                        menuItem.Click -= OnAddQuadraticCurve;
                        break;
                    }
                    case "cubicCurve":
                    {
                        menuItem.Click -= OnAddCubicCurve;
                        break;
                    }
                    case "setStart":
                    {
                        menuItem.Click -= OnSetPathStart;
                        break;
                    }
                    case "measureStart":
                    {
                        menuItem.Click -= OnStorePosition;
                        break;
                    }
                    case "measureTo":
                    {
                        menuItem.Click -= OnMeasurePosition;
                        break;
                    }
                    case "showRuler":
                    {
                        menuItem.Click -= OnShowMeasureStartPosition;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Releases the preview panel; BuildThumbs calls it when no job element is assigned.
        /// </summary>
        internal void DisposeManipulatedPanel()
        {
            ManipulatedPanel?.Dispose();
            ManipulatedPanel = null;
        }

        /// <summary>
        /// Rebuilds all thumbs and lookup maps from the job element. List order matters: per path,
        /// first the path thumb, then each command's thumbs in point order. MoveThumbs and
        /// PaintSurface index neighbours on that basis.
        /// </summary>
        internal void BuildThumbs()
        {
            var sw = Stopwatch.StartNew();

            // Thumbs and lookup maps are rebuilt from scratch, but pending offsets in _offsetMap
            // survive the rebuild.
            _thumbs.Clear();
            _selectedItemThumbMap.Clear();
            _commandLayerMap.Clear();
            _pathLayerMap.Clear();

            // With no job element there is nothing to edit, so the preview panel is released as
            // well.
            if (_jobElementHolder == null)
            {
                DisposeManipulatedPanel();
                return;
            }

            // Assumes the job element is a BaseMarkableVectorGraphic; any other type throws here.
            var vectorGraphicEngine = ((OBNELIN.Marker.JobElement.BaseMarkableVectorGraphic)_jobElementHolder.JobElement).VectorGraphicEngine;

            foreach (var layer in vectorGraphicEngine.Layers)
            {
                // A text layer gets a single frame thumb at its bounding-box centre, sized from
                // the box; its paths get no thumbs.
                if (layer is VectorGraphicTextLayer textLayer)
                {
                    var rotation = textLayer.Rotation;
                    var cuboid = layer.GetBoundingBox();
                    Thumb textThumb = new()
                                      {
                                              Layer = layer,
                                              IsTextLayer = true,
                                              Position = cuboid.Center,
                                              LayerSize = cuboid.Size,
                                              ColorIndex = _colorCount
                                      };
                    _thumbs.Add(textThumb);
                    _selectedItemThumbMap[layer] = new List<Thumb>(1) { textThumb };
                    continue;
                }

                foreach (var path in layer.Paths)
                {
                    // Dictionary.Add throws on a duplicate key, so each path, and below each
                    // command, may occur only once across the engine's layers.
                    _pathLayerMap.Add(path, layer);

                    // The path thumb sits at the path's Location and is added first, so it is
                    // index 0 of the path's list.
                    Thumb pathThumb = new Thumb { Path = path, Layer = layer, Position = path.Location, ColorIndex = 1 };

                    // Adds a thumb to the command's list, the flat list and the path's list at
                    // once, keeping all three in the same order.
                    void AddThumb(Thumb thumbToAdd, ref (List<Thumb> pathThumbList, List<Thumb> thumbs) current, ref List<Thumb> thumbs)
                    {
                        thumbs.Add(thumbToAdd);
                        _thumbs.Add(thumbToAdd);
                        current.pathThumbList.Add(thumbToAdd);
                    }

                    _thumbs.Add(pathThumb);
                    (List<Thumb> pathThumbList, List<Thumb> thumbs) current = (new List<Thumb> { pathThumb }, null);

                    foreach (var command in path.Commands)
                    {
                        _commandLayerMap.Add(command, layer);
                        List<Thumb> thumbs = new();
                        switch (command)
                        {
                            // One thumb per polyline point, with PointIndex equal to the point's
                            // index.
                            case PolyLineMetafileCommand polyLine:
                            {
                                for (var i = 0; i < polyLine.Points.Count; i++)
                                {
                                    AddThumb(new Thumb
                                             {
                                                     Path = path,
                                                     Layer = layer,
                                                     Command = command,
                                                     Position = polyLine.Points[i],
                                                     PointIndex = i,
                                                     ColorIndex = 2
                                             },
                                             ref current, ref thumbs);
                                }

                                break;
                            }
                            // The control point is linked both ways, so dashed lines join it to
                            // the previous segment's end and to this end point, and it follows
                            // either when that one moves.
                            case QuadraticCurveToMetafileCommand curve:
                                AddThumb(new Thumb
                                         {
                                                 Path = path,
                                                 Layer = layer,
                                                 Command = command,
                                                 Position = curve.ControlPoint,
                                                 PointIndex = 0,
                                                 ColorIndex = 3,
                                                 ConnectNext = true,
                                                 ConnectPrevious = true
                                         },
                                         ref current, ref thumbs);
                                AddThumb(new Thumb
                                         {
                                                 Path = path,
                                                 Layer = layer,
                                                 Command = command,
                                                 Position = curve.EndPoint,
                                                 PointIndex = 1,
                                                 ColorIndex = 2
                                         },
                                         ref current, ref thumbs);

                                break;
                            // Each control point links to one neighbour only: the first to the
                            // start before it, the second to the end after it.
                            case CubicCurveToMetafileCommand curve:
                                AddThumb(new Thumb
                                         {
                                                 Path = path,
                                                 Layer = layer,
                                                 Command = command,
                                                 Position = curve.FirstControlPoint,
                                                 PointIndex = 0,
                                                 ColorIndex = 3,
                                                 ConnectPrevious = true
                                         },
                                         ref current, ref thumbs);
                                AddThumb(new Thumb
                                         {
                                                 Path = path,
                                                 Layer = layer,
                                                 Command = command,
                                                 Position = curve.SecondControlPoint,
                                                 PointIndex = 1,
                                                 ColorIndex = 3,
                                                 ConnectNext = true
                                         },
                                         ref current, ref thumbs);
                                AddThumb(new Thumb
                                         {
                                                 Path = path,
                                                 Layer = layer,
                                                 Command = command,
                                                 Position = curve.EndPoint,
                                                 PointIndex = 2,
                                                 ColorIndex = 2
                                         },
                                         ref current, ref thumbs);
                                break;
                            case ArcToMetafileCommand arcToCommand:
                                if (_newArcThumb)
                                {
                                    // The mid-point thumb is the arc start rotated about the
                                    // center by half the sweep angle, so it sits on the arc
                                    // halfway along.
                                    var newArcThumbPosition = arcToCommand.CenterPoint.xy + (arcToCommand.SegmentEndPointPair.Item1 - arcToCommand.CenterPoint).xy.Rotated(arcToCommand.Angle / 2);

                                    AddThumb(new Thumb
                                             {
                                                     Path = path,
                                                     Layer = layer,
                                                     Command = command,
                                                     Position = new dvec3(newArcThumbPosition, arcToCommand.CenterPoint.z),
                                                     PointIndex = _arcMidPoint,
                                                     ColorIndex = 3,
                                                     ConnectNext = false,
                                                     ConnectPrevious = false
                                             },
                                             ref current, ref thumbs);
                                    // The centre lies between the mid point and the end, so its
                                    // links reach the mid thumb, the previous segment's end two
                                    // places back, and the end point.
                                    AddThumb(new Thumb
                                             {
                                                     Path = path,
                                                     Layer = layer,
                                                     Command = command,
                                                     Position = arcToCommand.CenterPoint,
                                                     PointIndex = 0,
                                                     ColorIndex = 3,
                                                     ConnectNext = true,
                                                     ConnectPrevious = true,
                                                     ConnectPrePrevious = true,
                                                     IsReadOnly = true
                                             },
                                             ref current, ref thumbs);
                                }
                                else
                                    AddThumb(new Thumb
                                             {
                                                     Path = path,
                                                     Layer = layer,
                                                     Command = command,
                                                     Position = arcToCommand.CenterPoint,
                                                     PointIndex = 0,
                                                     ColorIndex = 3,
                                                     ConnectNext = true,
                                                     ConnectPrevious = true
                                             },
                                             ref current, ref thumbs);

                                // The arc end is index 1 in both layouts, matching the index
                                // ApplyPreview selects after adding an arc.
                                AddThumb(new Thumb
                                         {
                                                 Path = path,
                                                 Layer = layer,
                                                 Command = command,
                                                 Position = arcToCommand.SegmentEndPointPair.Item2,
                                                 PointIndex = 1,
                                                 ColorIndex = 2
                                         },
                                         ref current, ref thumbs);
                                break;
                            // Ellipses keep an editable centre at index 0 and the end at index 1;
                            // MoveThumbs handles both specially.
                            case EllipseToMetafileCommand ellipseCommand:
                                AddThumb(new Thumb
                                         {
                                                 Path = path,
                                                 Layer = layer,
                                                 Command = command,
                                                 Position = ellipseCommand.CenterPoint,
                                                 PointIndex = 0,
                                                 ColorIndex = 3,
                                                 ConnectNext = true,
                                                 ConnectPrevious = true
                                         },
                                         ref current, ref thumbs);
                                AddThumb(new Thumb
                                         {
                                                 Path = path,
                                                 Layer = layer,
                                                 Command = command,
                                                 Position = ellipseCommand.SegmentEndPointPair.Item2,
                                                 PointIndex = 1,
                                                 ColorIndex = 2
                                         },
                                         ref current, ref thumbs);
                                break;
                        }

                        // Stored after the switch, so a command type with no case still gets an
                        // entry, an empty list.
                        _selectedItemThumbMap[command] = thumbs;
                    }

                    // On closed paths the last thumb gets the last colour to mark where the path
                    // closes. A path with only its path thumb keeps its colour.
                    if (path.IsClosed && current.pathThumbList.Count > 1)
                        current.pathThumbList.Last().ColorIndex = _colorCount - 1;

                    _selectedItemThumbMap[path] = current.pathThumbList;

                    // this is rather dirty, but needed for undo / redo when the user press strg-z and strg-y while 
                    // creating new path elements in the work space
                    if (_updatePreviewThumb && _previewStartThumb.Path == path)
                    {
                        // At this point _thumbs.Last() is the final thumb of the path just built,
                        // which is the end of the newly committed segment.
                        _previewStartThumb = _lastSelectedThumb = _thumbs.Last();
                        _updatePreviewThumb = false;
                    }
                }
            }

            Debug.WriteLineIf(_isDebug, $"built thumbs in {sw.ElapsedMilliseconds} ms");

            // New thumbs start unselected, so the view model's selection is applied again; with no
            // thumbs the visible-layer set is emptied instead.
            if (_thumbs.Any())
                UpdateSelectedThumbs(false);
            else
                SelectedLayers.Clear();
        }

        /// <summary>
        /// Paints all visible thumbs and caches the metric-to-screen matrix and RenderedRect used
        /// for hit testing. Hit tests therefore see the state of the last paint.
        /// </summary>
        public void PaintSurface(SKPaintSurfaceEventArgs e, dvec2 canvasOffset, double zoom)
        {
            // Nothing is painted, and the cached transform keeps its old value, while no job
            // element is assigned.
            if (_jobElementHolder == null)
                return;


            if (_newArcThumb)
            {
                // fix coordinates for the center point of the (new) arc thumb
                foreach (Thumb thumb in _thumbs.Where(x => x.PointIndex == 0 && x.Command is ArcToMetafileCommand))
                {
                    if (!_offsetMap.ContainsKey(thumb.Command))
                        continue;

                    IDictionary<int, dvec3> offsetMap = _offsetMap[thumb.Command];

                    if (!offsetMap.ContainsKey(0))
                        continue;

                    dvec3 offset = offsetMap[0];

                    // The read-only centre is reset to the command's stored centre plus its
                    // pending key-0 offset, so the drawn marker matches what ApplyManipulation
                    // would commit.
                    thumb.Position = thumb.Command[0] + offset;
                }
            }


            Stopwatch sw = Stopwatch.StartNew();

            // Cached for screen-to-metric conversions that happen outside painting.
            _zoom = zoom;
            _workspace2dCanvasOffset = canvasOffset;

            var canvas = e.Surface.Canvas;

            // With an odd size such as 7, thumbEdge is 3, so the square is centred on the pixel: 3
            // + 1 + 3.
            var thumbEdge = (_thumbSize - 1) / 2;

            // Example: a thumb centred at screen (100, 100) gets a 7-pixel rect starting at (97,
            // 97).
            var thumbEdgeOffset = new dvec2(-thumbEdge);

            var origin = new dvec2(Origin.x * zoom + canvasOffset.x,
                                   Origin.y * zoom + canvasOffset.y);

            // The projection decides the axis sign flips: for a Z projection y is negated,
            // otherwise the depth axis is negated. w is 0 so translation is added separately
            // below.
            var renderScale = zoom * UmToPixel * new dvec4(1, Workspace2DCanvas.Projection == CartesianAxis.Z ? -1 : 1, Workspace2DCanvas.Projection == CartesianAxis.Z ? 1 : -1, 0);

            // Each model axis column is scaled by the per-axis render scale, and the translation
            // column gets the screen origin placed in the projection plane; MetricToScreen then
            // keeps only the two in-plane axes.
            _metricToScreenTrafo = new dmat4(ModelMatrix.Column0 * renderScale, ModelMatrix.Column1 * renderScale, ModelMatrix.Column2 * renderScale,
                                             new dvec4(ModelMatrix.Column3.xyz * renderScale.xyz + origin.To3D(Workspace2DCanvas.Projection), 1));

            // The dashed paint for control-point links is created on each call.
            var controlConnectionPaint = new SKPaint
                                         {
                                                 Style = SKPaintStyle.Stroke,
                                                 Color = SKColors.OrangeRed,
                                                 StrokeWidth = 1,
                                                 PathEffect = SKPathEffect.CreateDash(new[] { 6f, 3f }, 0),
                                                 IsAntialias = false
                                         };

            for (var i = 0; i < _thumbs.Count; i++)
            {
                var thumb = _thumbs[i];

                if (!thumb.IsVisible)
                    continue;

                // Text thumbs are drawn as a rotated frame and skip the colour table and link
                // lines.
                if (thumb.IsTextLayer)
                {
                    var thumbSize = (zoom * UmToPixel * thumb.LayerSize).ToProjection(Workspace2DCanvas.Projection) * Scale;
                    var textBoxSize = new vec2((float)thumbSize.x,
                                               (float)thumbSize.y);

                    var thumbCenter = MetricToScreen(thumb.Position);

                    // Half the box extent, reduced by half a pixel per side; each corner is the
                    // centre plus this offset with signs flipped, rotated by the negative canvas
                    // rotation.
                    var offsVec = (textBoxSize - 1) / 2;

                    var angle = -Rotation;

                    // The first corner is repeated so Polygon mode closes the frame.
                    var textPoints = new List<dvec2>(5)
                                     {
                                             thumbCenter + (new dvec2(1, 1) * (dvec2)offsVec).Rotated(angle),
                                             thumbCenter + (new dvec2(1, -1) * (dvec2)offsVec).Rotated(angle),
                                             thumbCenter + (new dvec2(-1, -1) * (dvec2)offsVec).Rotated(angle),
                                             thumbCenter + (new dvec2(-1, 1) * (dvec2)offsVec).Rotated(angle),
                                             thumbCenter + (new dvec2(1, 1) * (dvec2)offsVec).Rotated(angle)
                                     };

                    canvas.DrawPoints(SKPointMode.Polygon, textPoints.Select(x => x.ToSKPoint()).ToArray(), thumb.IsActive ? _textLayerActivePaint : _textLayerPaint);

                    // RenderedRect is the unrotated box; ContainedByThumb rotates the mouse point
                    // back into it.
                    var start = MetricToScreen(thumb.Position) - (dvec2)((textBoxSize - 1) / 2);
                    thumb.RenderedRect = SKRect.Create((float)start.x, (float)start.y,
                                                       textBoxSize.x, textBoxSize.y);
                    continue;
                }

                // Inactive thumbs are drawn grey (index 0). Selected thumbs use the filled paint,
                // _colorCount further on, so ColorIndex must stay below _colorCount.
                var colorID = thumb.IsActive ? thumb.ColorIndex : 0;

                if (thumb.IsSelected)
                    colorID += _colorCount;

                // Example: an active, selected polyline point has ColorIndex 2, so it uses index
                // 7, filled red.
                var paint = _paints[colorID];

                var start2 = MetricToScreen(thumb.Position) + thumbEdgeOffset;

                // Read-only thumbs are drawn as an X with no RenderedRect set, so they cannot be
                // hit or hovered.
                if (thumb.IsReadOnly)
                {
                    // Two point pairs drawn in Lines mode form the two diagonals of the square.
                    var points = new[]
                                 {
                                         new SKPoint((float)start2.x + _thumbSize, (float)start2.y),
                                         new SKPoint((float)start2.x, (float)start2.y + _thumbSize),
                                         new SKPoint((float)start2.x + _thumbSize, (float)start2.y + _thumbSize),
                                         new SKPoint((float)start2.x, (float)start2.y)
                                 };

                    canvas.DrawPoints(SKPointMode.Lines, points, paint);
                }
                else
                {
                    var rectF = SKRect.Create((float)start2.x, (float)start2.y, _thumbSize, _thumbSize);
                    thumb.RenderedRect = rectF;
                    canvas.DrawRect(rectF, paint);
                }


                // Adding thumbEdge to both ends turns the rect corners back into the thumb
                // centres.
                void DrawConnectLine(int connectedOffset)
                {
                    // Connecting lines wrap around the list ends. They rely on neighbouring thumbs
                    // being the related points in BuildThumbs order.
                    var connectedIndex = i + connectedOffset;
                    if (connectedIndex >= _thumbs.Count)
                        connectedIndex = 0;
                    if (connectedIndex < 0)
                        connectedIndex = _thumbs.Count - 1;

                    var end = MetricToScreen(_thumbs[connectedIndex].Position) + thumbEdgeOffset;
                    canvas.DrawLine((float)start2.x + thumbEdge, (float)start2.y + thumbEdge, (float)end.x + thumbEdge, (float)end.y + thumbEdge, controlConnectionPaint);
                }

                if (thumb.ConnectPrevious)
                    DrawConnectLine(-1);

                if (thumb.ConnectPrePrevious)
                    DrawConnectLine(-2);

                if (thumb.ConnectNext)
                    DrawConnectLine(1);
            }

            Debug.WriteLineIf(_isDebug, $"Painting thumbs: {sw.ElapsedMilliseconds} ms");
        }

        /// <summary>
        /// Maps a model point to screen pixels with the matrix from the last paint and keeps the
        /// two in-plane axes.
        /// </summary>
        private dvec2 MetricToScreen(dvec3 point)
        {
            return (_metricToScreenTrafo * new dvec4(point, 1)).xyz.ToProjection(Workspace2DCanvas.Projection);
        }




        /// <summary>
        /// Handles hit testing for a press. A left click while a preview is active commits it and
        /// does nothing else. A right press cancels the preview and marks a thumb for the context
        /// menu opened on mouse up. Returns whether any thumb was hit.
        /// </summary>
        public bool OnMouseDown(SKPoint point, MouseButtonEventArgs e)
        {
            // A press with neither left nor right button down changes nothing and reports no hit.
            if (Mouse.LeftButton != MouseButtonState.Pressed
                && !(Mouse.RightButton == MouseButtonState.Pressed))
                return false;

            bool leftButtonPressed = false;

            if (Mouse.LeftButton == MouseButtonState.Pressed)
            {
                if (ShowPreview)
                {
                    ApplyPreview();
                    return false;
                }

                leftButtonPressed = true;
            }

            bool showContextMenu = false;
            // Whether a context menu will open is decided afresh on every press.
            _showContextMenu = false;

            var isPostInvalid = false;
            var hitInMultiSelect = false;

            if (Mouse.RightButton == MouseButtonState.Pressed)
            {
                showContextMenu = true;
                // A right press cancels any running preview, and the canvas is redrawn to remove
                // it.
                isPostInvalid = ShowPreview;
                if ( ShowPreview)
                    Workspace2DCanvas.SetCursor(Cursors.Arrow);
                ShowPreview = false;
            }

            bool isHit = false;
            // Recorded for right presses too; OnMouseMove drags only while the left button is
            // down.
            _lastDrag = point;

            var isCtrl = GetCtrlDown();
            var isShift = GetShiftDown();
            Thumb lastSelectedThumbSingletonSent = null;

            var multiSelectCase = false;
            var foundFirstSelected = false;

            // Counts selected thumbs and stops at two. With more than one selected, a plain click
            // on one of them keeps the others until mouse up so the whole group can be dragged.
            foreach (var thumb in _thumbs)
            {
                if (!thumb.IsSelected)
                    continue;

                if (foundFirstSelected)
                {
                    multiSelectCase = true;
                    break;
                }

                foundFirstSelected = true;
            }

            var sw = Stopwatch.StartNew();
            // Each entry holds whether the point hits the thumb and whether that thumb was active
            // before the reset below.
            var selectionArray = new (bool, bool)[_thumbs.Count];
            var invalidateActives = false;
            // Hits are gathered before IsActive is reset, because overlapping thumbs are resolved
            // in favour of ones that were already active.
            for (int i = _thumbs.Count - 1; i >= 0; i--)
            {
                var thumb = _thumbs[i];
                var cb = ContainedByThumb(point, thumb);
                selectionArray[i] = (cb, thumb.IsActive);

                if (cb)
                    invalidateActives |= thumb.IsActive;
            }

            // Every thumb loses IsActive here; the loop below reactivates the paths of hit thumbs.
            foreach (var thumb in _thumbs)
            {
                thumb.IsActive = false;
            }

            Debug.WriteLineIf(_isDebug, $"Deactivating thumbs: {sw.ElapsedMilliseconds} ms");
            sw.Restart();
            for (int i = _thumbs.Count - 1; i >= 0; i--)
            {
                var thumb = _thumbs[i];
                var info = selectionArray[i];
                var containedByThumb = info.Item1;
                var cbAndIsActive = info.Item2;

                // If any hit thumb was active, hits on inactive thumbs are dropped, so the click
                // picks a point of the path being edited rather than one under it.
                if (invalidateActives && !cbAndIsActive)
                    containedByThumb = false;

                if (leftButtonPressed)
                {
                    if (isCtrl)
                    {
                        // Ctrl toggles only the hit thumbs and leaves every other selection as it
                        // is.
                        if (containedByThumb)
                        {
                            thumb.IsSelected = !thumb.IsSelected;
                            isPostInvalid = true;
                        }
                    }
                    else
                    {
                        // Without Ctrl the selection should end as just the hit thumbs: a hit
                        // unselected thumb becomes selected, and an unhit selected one is
                        // deselected at once or, in a multi-selection, deferred.
                        if (thumb.IsSelected != containedByThumb)
                        {
                            // In a multi-selection, deselection is deferred through
                            // _thumbsToClear. The next mouse move cancels it, which allows a drag;
                            // a mouse up applies it.
                            if (multiSelectCase && !containedByThumb)
                                    _thumbsToClear.Add(thumb);
                            else
                            {
                                isPostInvalid = true;
                                thumb.IsSelected = containedByThumb;
                            }

                            if (multiSelectCase && containedByThumb)
                                hitInMultiSelect = true;
                        }
                    }


                    // The loop runs from the end of the list, so when hit thumbs overlap, the one
                    // with the lowest index is assigned last and ends as _lastSelectedThumb.
                    if (containedByThumb)
                    {
                        _lastSelectedThumb = thumb;

                        if (isShift)
                            lastSelectedThumbSingletonSent = thumb;

                        if (!isShift)
                            _lastSelectedThumbWoShift = thumb;

                        // Every thumb of the hit thumb's path, plus its path thumb at index 0,
                        // becomes active, so the whole path is drawn in colour.
                        if (thumb.Path != null)
                        {
                            foreach (var metafileCommand in thumb.Path.Commands)
                            {
                                var thumbsInPath = _selectedItemThumbMap[metafileCommand];
                                foreach (var thumbInPath in thumbsInPath)
                                {
                                    thumbInPath.IsActive = true;
                                }
                            }

                            _selectedItemThumbMap[thumb.Path][0].IsActive = true;
                        }
                    }
                }
                else if (!_showContextMenu & showContextMenu && containedByThumb)
                {
                    _contextMenuThumb = thumb;
                    _showContextMenu = true;
                }

                isHit |= containedByThumb;
            }

            // Shift-click selects the run of thumbs between the last click without Shift and this
            // one; with Ctrl the range is inverted.
            if (lastSelectedThumbSingletonSent != null && _lastSelectedThumbWoShift != null)
                SetThumbsRangeActive(lastSelectedThumbSingletonSent, isCtrl);

            // Deferred deselections are applied at once when the click selected a new thumb inside
            // a multi-selection or hit nothing. A click on an already selected member of a group
            // leaves them pending for the move or release.
            if (hitInMultiSelect || !isHit)
            {
                isPostInvalid |= UnselectThumbs();
            }

            Debug.WriteLineIf(_isDebug, $"Hitdetection: {sw.ElapsedMilliseconds} ms");
            sw.Restart();

            if (isHit)
            {
                // A double click without Shift selects every thumb of the clicked path.
                if (e.ClickCount == 2)
                    if (!isShift && _lastSelectedThumbWoShift is {Path: not null})
                    {
                        foreach (var thumb in _thumbs)
                        {
                            if (thumb.Path == _lastSelectedThumbWoShift.Path)
                                thumb.IsSelected = true;
                        }

                        isPostInvalid = true;
                    }

                // Only a left press pushes the thumb selection into the view model.
                if (leftButtonPressed)
                    UpdateSelectedItems(false, true);

                // Tells the canvas a thumb drag may start; OnMouseUp clears it again.
                Workspace2DCanvas.IsDraggingThumb = true;
            }
            else
            {
                // A press on empty space starts a rubber band instead.
                _selectionStart = point;
            }

            // Selected text frames were deactivated by the reset above and are reactivated here.
            UpdateTextThumbSelection();

            if (isPostInvalid)
                RedrawRequested?.Invoke();

            Debug.WriteLineIf(_isDebug, $"Selection Update: {sw.ElapsedMilliseconds} ms");

            return isHit;
        }

        /// <summary>
        /// Makes every selected text thumb active, so its frame is drawn in the active red paint.
        /// </summary>
        private void UpdateTextThumbSelection()
        {
            var toSelect = _thumbs.Where(x => x.IsSelected && x.IsTextLayer);

            foreach (var thumb in toSelect)
                thumb.IsActive = true;
        }

        /// <summary>
        /// Updates the hover cursor, drives the preview and moves selected thumbs while the left
        /// button is held. A NaN model matrix stops the move.
        /// </summary>
        public void OnMouseMove(SKPoint point)
        {
            if (Mouse.LeftButton != MouseButtonState.Pressed
                && !(Mouse.RightButton == MouseButtonState.Pressed))
            {
                // Hovering with no button down sets the hand cursor over a thumb and null
                // otherwise, which clears the override.
                Mouse.OverrideCursor = GetCursor(point);
            }

            // While a preview runs, each move redraws it and reports the mouse's metric position
            // through ModelMatrix to the canvas.
            if (_drawPreviewDelegate is { } d)
            {
                d(point);
                var pos = GetMetricPosition(point, 0);
                Workspace2DCanvas.DraggedThumbPostion = Utils.TransformPoint(pos, ModelMatrix, true).xy;
                Workspace2DCanvas.IsDraggingThumb = true;
            }

            // Dragging needs a press recorded by OnMouseDown, the left button still down and a
            // usable model matrix.
            if (_lastDrag == null
                || Mouse.LeftButton != MouseButtonState.Pressed
                || ModelMatrix == dmat4.AllNaN)
                return;

            _mouseMoved = true;
            // Any movement turns a pending multi-select click into a drag, so the deferred
            // deselection is dropped.
            _thumbsToClear.Clear();

            var delta = (point - _lastDrag.Value).ToDvec2();

            // With Ctrl held no thumb moves, so Ctrl can extend a rubber-band selection without
            // dragging the already selected thumbs.
            if (!GetCtrlDown())
            {
                // Snapping applies only while the last selected thumb is still selected and is not
                // an ellipse end point, whose position is constrained by the ellipse.
                if (_lastSelectedThumb is {IsSelected: true} && (_lastSelectedThumb.Command is not EllipseToMetafileCommand || _lastSelectedThumb.PointIndex != 1))
                {
                    var snapToGuideLines = false;

                    if (Workspace2DCanvas.IsToSnap)
                    {
                        var d1 = delta;
                        delta = SnapToGuideLines(_lastSelectedThumb.Position.ToProjection(Workspace2DCanvas.Projection), delta);
                        snapToGuideLines = delta != d1;
                    }

                    // Thumb snapping is tried only when no guide line already changed the delta.
                    if (!snapToGuideLines)
                        delta = SnapToThumbs(delta);
                }

                // The screen delta is rotated into model axes and scaled to micrometres. y is
                // negated because screen y grows downward.
                var transformed = delta.Rotated(Rotation); // unit conversion :  px -> world
                // Example: a screen delta of (10, 4) with no rotation, Scale (1, 1), zoom 2 and
                // UmToPixel 0.5 becomes (10, -4) µm.
                transformed = transformed / (_scale * _zoom * UmToPixel * new dvec2(1, -1));

                MoveThumbs(transformed);
            }

            // The snapped delta is added to _lastDrag rather than taking the raw point, so later
            // deltas are measured from where the thumb actually went.
            _lastDrag = _lastDrag.Value + delta.ToSKPoint();

            // Reports the anchor thumb's canvas position to the canvas while dragging.
            if (_lastSelectedThumbWoShift != null)
            {
                var movingThumbMetricPos = Utils
                                           .TransformPoint(_lastSelectedThumbWoShift.Position, ModelMatrix, true)
                                           .ToProjection(Workspace2DCanvas.Projection);
                Workspace2DCanvas.DraggedThumbPostion = movingThumbMetricPos;
            }
        }

        /// <summary>
        /// Ends a press: applies deferred deselections, commits pending offsets, finishes a
        /// rubber-band selection, syncs the view model and opens any pending context menu.
        /// </summary>
        public void OnMouseUp(SKPoint point, MouseButtonEventArgs e)
        {
            var redraw = false;
            // Drag indicators and the snap target are reset for the next press.
            Workspace2DCanvas.IsDraggingThumb = false;
            Workspace2DCanvas.DraggedThumbPostion = null;
            _snappedThumb = null;

            if (e.ChangedButton == MouseButton.Left)
            {
                // A left release applies any deselection still pending, that is, a click inside a
                // multi-selection that never turned into a drag.
                UnselectThumbs();
                redraw = true;
            }

            _lastDrag = null;
            // Commits the drag's offsets as one undo step; with an empty map it does nothing.
            ApplyManipulation();

            if (_selectionStart != null && _mouseMoved)
            {
                // The release point is the second corner of the band.
                UpdateSelectedThumbs(point);
                redraw = true;
            }

            if (redraw)
                RedrawRequested?.Invoke();

            // The view model is synced after every release, right-clicks included.
            UpdateSelectedItems(false, true);
            _selectionStart = null;
            _mouseMoved = false;

            if (_showContextMenu && _contextMenuThumb.Path != null)
            {
                var lastCommand = _contextMenuThumb.Path.Commands.LastOrDefault();
                // The thumb counts as a path end when it belongs to the last command. For a
                // polyline it must also be its final point. A path thumb on a path with no
                // commands counts as an end too.
                var pathEnd = lastCommand == null || _contextMenuThumb.Command == lastCommand;

                // Example: with a four-point polyline as the last command, point 3 is a path end
                // and point 1 is not.
                if (pathEnd && lastCommand is PolyLineMetafileCommand polyLine && _contextMenuThumb.PointIndex != polyLine.PointCount - 1)
                    pathEnd = false;

                // The first flag is true only for a path thumb, which has no command.
                CreateContextMenu(_contextMenuThumb.Command == null, pathEnd, _contextMenuThumb.Path.IsClosed).IsOpen = true;
            }

            _showContextMenu = false;
        }

        /// <summary>
        /// Returns whether anything was pending, so callers know a redraw is needed.
        /// </summary>
        private bool UnselectThumbs()
        {
            var hadThumbsToClear = _thumbsToClear.Any();

            foreach (var thumb in _thumbsToClear)
                thumb.IsSelected = false;

            _thumbsToClear.Clear();
            return hadThumbsToClear;
        }

        /// <summary>
        /// Inverts the 2D model-to-screen mapping used for painting, with y negated, and puts the
        /// result back into 3D with otherAxis as the coordinate along the projection axis.
        /// </summary>
        private dvec3 GetMetricPosition(SKPoint point, double otherAxis)
        {
            var modelMatrix = ModelMatrix;
            // Only the x and y rows and columns of ModelMatrix take part, together with the zoom
            // and canvas offset cached by the last paint.
            var screenTrafo = new dmat3(modelMatrix.Column0.x * _zoom * UmToPixel, -modelMatrix.Column0.y * _zoom * UmToPixel, 0,
                                        modelMatrix.Column1.x * _zoom * UmToPixel, -modelMatrix.Column1.y * _zoom * UmToPixel, 0,
                                        modelMatrix.Column3.x * _zoom * UmToPixel + Origin.x * _zoom + _workspace2dCanvasOffset.x,
                                        -modelMatrix.Column3.y * _zoom * UmToPixel + Origin.y * _zoom + _workspace2dCanvasOffset.y,
                                        1);

            var position = (screenTrafo.Inverse * new dvec3(point.ToDvec2(), 1)).xy;
            // The otherAxis value fills the coordinate along the projection axis.
            return Utils.To3D(position, Workspace2DCanvas.Projection, otherAxis);
        }

        /// <summary>
        /// Walks thumbs in list order and toggles inRange at each boundary thumb, so the range
        /// between them, boundaries included, is selected. If both boundaries are the same thumb
        /// the toggle happens once and only it and the tail (or head when inverted) change.
        /// </summary>
        private void SetThumbsRangeActive(Thumb currentSelectedThumb, bool changeDirection)
        {
            // Example with thumbs A B C D E, anchor B and clicked D: without Ctrl B, C and D end
            // selected and A and E not; with Ctrl A, B, D and E are selected and C is not.
            var inRange = changeDirection;

            foreach (var thumb in _thumbs)
            {
                var isBoundary = thumb == _lastSelectedThumbWoShift || thumb == currentSelectedThumb;

                if (isBoundary)
                    inRange = !inRange;

                thumb.IsSelected = inRange | isBoundary;
            }
        }

        /// <summary>
        /// With add true the offset accumulates across drag steps. With add false it replaces the
        /// stored value, which the mid-point and sweep entries rely on.
        /// </summary>
        private void SetOffsetMapValueWithAddFlag(BaseMetafileCommand command, int pointIndex, dvec2 offset, bool add = true)
        {
            IDictionary<int, dvec3> offsets;

            if (_offsetMap.ContainsKey(command))
            {
                offsets = _offsetMap[command];
            }
            else
            {
                // A command's offset map is created on first use.
                offsets = new Dictionary<int, dvec3>();
                _offsetMap[command] = offsets;
            }

            var currentOffset = dvec3.Zero;

            if (add && offsets.ContainsKey(pointIndex))
                currentOffset = offsets[pointIndex];

            // Offsets are stored in 3D with 0 on the projection axis. Example: two add steps of
            // (3, 1) and (2, 0) for one point leave (5, 1) in the plane.
            offsets[pointIndex] = currentOffset + Utils.To3D(offset, Workspace2DCanvas.Projection, 0);
        }

        /// <summary>
        /// Applies a screen- or nudge-derived delta to every selected thumb and records the motion
        /// in _offsetMap instead of editing the model; ApplyManipulation later turns those offsets
        /// into mementos and model changes. The loop relies on BuildThumbs order: each path thumb
        /// comes first, then each command's thumbs in point order, so i - 1 and i + 1 name
        /// neighbouring points of the same path.
        /// </summary>
        private void MoveThumbs(dvec2 delta)
        {
            // included records whether anything moved, which triggers the preview rebuild and
            // redraw at the end.
            var included = false;
            // previousInclude says whether the thumb just before in the list moved, for the follow
            // rules below.
            var previousInclude = false;

            for (var i = 0; i < _thumbs.Count; i++)
            {
                var thumb = _thumbs[i];
                // thumbDelta differs from delta only for an ellipse end point, where it becomes
                // the step along the ellipse.
                var thumbDelta = delta;

                // A thumb with ConnectPrevious follows its predecessor when that one moved, so a
                // curve control point travels with the end point just before it.
                var followFromNext = thumb.ConnectPrevious && previousInclude;

                var isEllipseOrArc = thumb.Command is EllipseToMetafileCommand or ArcToMetafileCommand;

                var singleDeselect = true;

                // Arc mid-point thumbs only record an absolute position (add = false) for
                // rendering. They also carry the start offset when the thumb before them, the end
                // of the previous segment, is selected. singleDeselect stops the generic per-point
                // offset from being written for them as well.
                if (thumb.Command is ArcToMetafileCommand && _newArcThumb && thumb.PointIndex == _arcMidPoint)
                {
                    SetOffsetMapValueWithAddFlag(thumb.Command, thumb.PointIndex, thumb.IsSelected
                                                                                      ? thumb.Position.ToProjection(Workspace2DCanvas.Projection) + delta
                                                                                      : thumb.Position.ToProjection(Workspace2DCanvas.Projection),
                                                 false);

                    // Assumes the mid-point thumb is never the first entry in _thumbs; BuildThumbs
                    // always puts a path thumb before it.
                    var thumbOrigin = _thumbs[i - 1];

                    if (thumbOrigin.IsSelected)
                        SetOffsetMapValueWithAddFlag(thumb.Command, _arcStartPoint, delta);

                    singleDeselect = false;
                }

                // ConnectNext pulls a control point along when the following thumb is selected.
                // Ellipse and arc thumbs are left out so their center is not dragged by their own
                // end point. The index wraps to 0 at the end of the list.
                if (thumb.IsSelected
                    || followFromNext
                    || (thumb.ConnectNext && _thumbs[i < _thumbs.Count - 1 ? i + 1 : 0].IsSelected && !isEllipseOrArc))
                {
                    // When arc mid-point thumbs are enabled, arc end points move like plain
                    // points; only ellipses go through the constrained path below.
                    if (thumb.Command is EllipseToMetafileCommand || (thumb.Command is ArcToMetafileCommand && !_newArcThumb))
                    {
                        // centerThumb holds the axes ratio here, 1 for an arc; the orientation is
                        // 0 for an arc.
                        var centerThumb = (thumb.Command as EllipseToMetafileCommand)?.AxesRatio ?? 1;
                        var orientationAngle = (thumb.Command as EllipseToMetafileCommand)?.OrientationAngle ?? 0.0;


                        // The center thumb sits PointIndex + 1 places before the current thumb
                        // (index 0 is the center, 1 the end), so this finds the center from either
                        // thumb.
                        var center = _thumbs[i - 1 - thumb.PointIndex].Position.ToProjection(Workspace2DCanvas.Projection);

                        var sweepAngle = (thumb.Command as ArcToMetafileCommand)?.Angle ?? ((EllipseToMetafileCommand)thumb.Command).SweepAngle;

                        // first or second point in ellipse was dragged
                        if (thumb.PointIndex == 0)
                        {
                            thumb.Position += Utils.To3D(delta, Workspace2DCanvas.Projection, 0);

                            var start = thumb.Position.ToProjection(Workspace2DCanvas.Projection);

                            var ellipseEnd = GetEllipseEnd(center, start, orientationAngle, sweepAngle,
                                                           centerThumb, dvec2.Ones, out _, out _);

                            var pointThumb = _thumbs[i + 1];

                            var newEllipseDelta = ellipseEnd - pointThumb.Position.ToProjection(Workspace2DCanvas.Projection);

                            pointThumb.Position = ellipseEnd.To3D(Workspace2DCanvas.Projection, pointThumb.Position[(int)Workspace2DCanvas.Projection]);

                            SetOffsetMapValueWithAddFlag(pointThumb.Command, pointThumb.PointIndex, newEllipseDelta);

                            // use zero point for arc or ellipse as well
                            if (previousInclude)
                                SetOffsetMapValueWithAddFlag(pointThumb.Command, _arcStartPoint, newEllipseDelta);

                            // Skips the end thumb, whose position was just set, so the delta is
                            // not applied to it a second time.
                            ++i;
                        }
                        else
                        {
                            // Dragging the end moves it along the ellipse; the thumb before it,
                            // the centre, supplies the reference point and its last painted rect.
                            var initialPathPosOriginPlane = _thumbs[i - 1].Position;
                            var originRect = _thumbs[i - 1].RenderedRect;

                            var initialPathPos = thumb.Position.ToProjection(Workspace2DCanvas.Projection);
                            var initialPathPosOrigin = initialPathPosOriginPlane.ToProjection(Workspace2DCanvas.Projection);

                            var deltaOld = (center - initialPathPosOrigin);
                            var phase = deltaOld.Angle;


                            // get relative mouse position 
                            double mouseAngle;
                            // While dragging, the real mouse position sets the angle. For keyboard
                            // nudges (_lastDrag null) the angle steps by one degree in the
                            // direction of the delta.
                            if (_lastDrag is { } lastDrag)
                            {
                                var p = lastDrag.ToDvec2() - new dvec2(originRect.MidX, originRect.MidY);
                                mouseAngle = -p.Angle;
                            }
                            else
                            {
                                var otherP = (initialPathPos - initialPathPosOrigin).Angle;
                                var adder = 0.017453292519943295; // 2 * Math.PI / 360;
                                // Example with no rotation: a nudge right or up steps the angle
                                // forward by one degree, and a nudge left or down steps it back by
                                // one degree.
                                mouseAngle = delta.x > _delta || delta.y > _delta ? otherP + adder : otherP - adder;
                            }

                            var p3d = new dvec3(center, 0);
                            var startPoint = new dvec3(initialPathPosOrigin, 0);
                            var axesRatio = EllipseArithmetic.CalcScaledAxesRatio(p3d, startPoint,
                                                                                  orientationAngle,
                                                                                  centerThumb, dvec2.Ones,
                                                                                  out var ratio, out _, out var orientationAngleTemp);

                            Ellipse3D.ConvertParameters2D(p3d, startPoint, ratio, axesRatio,
                                                          out var xRadius, out var yRadius, out orientationAngleTemp);

                            var currentPhaseAngle = Utils.ConvertEllipseElevationAngleToPhaseAngle(xRadius, yRadius, ratio, phase, true);
                            var factor = Utils.ConvertEllipseElevationAngleToPhaseAngle(xRadius, yRadius, ratio, mouseAngle, true);
                            // origincoordinate system
                            var evaluateEllipse2D = Utils.EvaluateEllipse2D(startPoint, xRadius, yRadius, ratio, factor);
                            var pos = evaluateEllipse2D.xy;

                            thumbDelta = pos - initialPathPos;

                            thumb.Position = Utils.To3D(pos, Workspace2DCanvas.Projection, thumb.Position[(int)Workspace2DCanvas.Projection]);

                            var angle = (initialPathPos- center).Angle;
                            var angle2 = (pos - center).Angle;
                            var angle3 = Math.Abs(angle2 - angle);

                            // The sweep-angle change is wrapped so it keeps the sign of the
                            // existing sweep, which already includes any pending offset. A
                            // crossing of more than a quarter turn flips the expected sign.
                            // Example: a sweep of +90° with a raw delta of -30° becomes +330°.
                            var angleDelta = factor - currentPhaseAngle;
                            var ang = 0.0;

                            if (_offsetMap.ContainsKey(thumb.Command))
                            {
                                IDictionary<int, dvec3> offsetDir = _offsetMap[thumb.Command];
                                if (offsetDir.ContainsKey(_arcEndPoint))
                                    ang = offsetDir[_arcEndPoint].x;
                            }

                            var sweepAngleOld = sweepAngle + ang;

                            var sweepAngleInversed = sweepAngleOld >= 0;

                            if (angle3 > Math.PI / 2 && angle3 < 3 * Math.PI / 2)
                                sweepAngleInversed = !sweepAngleInversed;

                            if (sweepAngleInversed && angleDelta < 0)
                                angleDelta += 2f * Math.PI;

                            if (!sweepAngleInversed && angleDelta > 0)
                                angleDelta -= 2f * Math.PI;

                            // Stored as an absolute replacement (add = false) in the x component.
                            // ApplyManipulation adds it to Angle or SweepAngle, so the value holds
                            // the new sweep minus the old.
                            SetOffsetMapValueWithAddFlag(thumb.Command, _arcEndPoint, new dvec2(angleDelta - sweepAngle, 0.0d), false);
                        }
                    }
                    else
                        thumb.Position += Utils.To3D(delta, Workspace2DCanvas.Projection, 0);

                    included = true;

                    // Text layers and paths hold one accumulated offset under key 0. They are
                    // keyed by the layer or path object rather than by a command.
                    if (thumb.IsTextLayer)
                    {
                        var oldOffset = dvec3.Zero;
                        if (_offsetMap.ContainsKey(thumb.Layer))
                            oldOffset = _offsetMap[thumb.Layer][0];

                        _offsetMap[thumb.Layer] =
                                new Dictionary<int, dvec3>
                                {
                                        { 0, oldOffset + Utils.To3D(thumbDelta, Workspace2DCanvas.Projection, 0) }
                                };
                    }
                    else if (thumb.Command == null)
                    {
                        var oldOffset = dvec3.Zero;
                        if (_offsetMap.ContainsKey(thumb.Path))
                            oldOffset = _offsetMap[thumb.Path][0];

                        _offsetMap[thumb.Path] =
                                new Dictionary<int, dvec3>
                                {
                                        { 0, oldOffset + Utils.To3D(thumbDelta, Workspace2DCanvas.Projection, 0) }
                                };
                    }
                    else if (singleDeselect)
                        SetOffsetMapValueWithAddFlag(thumb.Command, thumb.PointIndex, thumbDelta);

                    previousInclude = true;
                }
                else
                    previousInclude = false;
            }

            if (included)
            {
                // The panel is rebuilt from _offsetMap so the preview shows pending moves before
                // they are committed.
                BuildManipulatedPanel();
                RedrawRequested?.Invoke();
            }
        }

        /// <summary>
        /// Builds scaled ellipse parameters from the two given points, orientation and ratio, then
        /// evaluates the ellipse at the corrected orientation plus sweepAngle; it returns that
        /// point and passes out the scaled radii.
        /// </summary>
        private dvec2 GetEllipseEnd(dvec2 start, dvec2 center, double orientationAngle, double sweepAngle, double ratio, dvec2 scale,
                                    out double aScld, out double bScld)
        {
            var p3 = new dvec3(start.x, start.y, 0);
            var origin = new dvec3(center.x, center.y, 0);

            var scaledStart = new dvec3(start.x * scale.x, start.y * scale.y, 0);
            var scaledEndPoint = new dvec3(center.x * scale.x, center.y * scale.y, 0);
            var axesRatio = EllipseArithmetic.CalcScaledAxesRatio(p3, origin, orientationAngle, ratio, scale, out var r, out _, out _);

            Ellipse3D.ConvertParameters2DWithCorr(scaledStart, scaledEndPoint, r, axesRatio,
                                                  out var aScld_, out var bScld_, out var orientationAngleCorr);

            var bla = orientationAngleCorr + sweepAngle;
            var result3 = Utils.EvaluateEllipse2D(scaledEndPoint, aScld_, bScld_, r, bla);

            var myResultPoint = new dvec2(result3.x, result3.y);
            aScld = aScld_;
            bScld = bScld_;

            return myResultPoint;
        }

        /// <summary>
        /// Replaces the preview panel with a fresh edit-mode render of the vector graphic that has
        /// _offsetMap applied, so pending moves show before they are committed.
        /// </summary>
        private void BuildManipulatedPanel()
        {
            var vectorGraphicEngine = ((OBNELIN.Marker.JobElement.BaseMarkableVectorGraphic)_jobElementHolder.JobElement).VectorGraphicEngine;
            ManipulatedPanel?.Dispose();

            var arg = new RenderSettings
                      {
                              ModelMatrix = ModelMatrix,
                              PixelScale = UmToPixel * 10000.0,
                              FlippedAxes = _jobElementHolder.MarkableConfiguration.FlippedAxes,
                              Projection = Workspace2DCanvas.Projection,
                              DisplayJumps = false,
                              IsEditMode = true,
                              PenSet = PenSet,
                              Opacity = 1,
                              MarkingMode = Profile.Model.MarkingMode.Standard,
                              IterationLevel = Profile.Model.IterationLevel.Layer,
                              IsAlternate = false,
                              SharpCornerThreshold = 0,
                              StrokeThickness = 1,
                              OffsetMap = _offsetMap
                      };

            // In hide mode only the layers in SelectedLayers are rendered.
            if (MainWorkspaceViewModel.GuiConfigurationUser.HideNonEditLayers)
                arg.LayerFilter = SelectedLayers.ToList();

            ManipulatedPanel = vectorGraphicEngine.ExportAsUIElement(arg);
        }

        /// <summary>
        /// Commits every pending offset in _offsetMap to the model. Each touched object gets one
        /// memento, and all mementos form a single compound undo step. The map is cleared at the
        /// end, so a second call with nothing new does nothing.
        /// </summary>
        private void ApplyManipulation()
        {
            IList<IMemento<OBNELIN.Marker.Job.JobDefinition>> mementos = new List<IMemento<OBNELIN.Marker.Job.JobDefinition>>();
            var rebuildText = false;
            foreach (KeyValuePair<object, IDictionary<int, dvec3>> keyValuePair in _offsetMap)
            {
                if (keyValuePair.Key is VectorGraphicTextLayer textLayer)
                {
                    mementos.Add(CreateLayerPropertyMemento(textLayer));
                    // The memento is created before the change so it captures the old state; the
                    // same order is used for paths and commands below.
                    textLayer.Offset += keyValuePair.Value[0];

                    rebuildText = true;
                }
                else
                {
                    if (keyValuePair.Key is VectorGraphicPath path)
                    {
                        mementos.Add(CreatePathPropertyMemento(path, false));
                        // Path offsets shift the path's Location, with a memento that leaves out
                        // the commands.
                        path.Location += keyValuePair.Value[0];
                    }
                    else
                    {
                        // Keys of any other type are skipped without a memento.
                        if (keyValuePair.Key is not BaseMetafileCommand command)
                            continue;

                        // One memento per command captures all its points before any key is
                        // applied.
                        mementos.Add(CreateMetafileCommandPropertyMemento(command));
                        foreach (KeyValuePair<int, dvec3> element in keyValuePair.Value)
                        {
                            switch (command)
                            {
                                case ArcToMetafileCommand or EllipseToMetafileCommand:
                                {
                                    // Only key 0, the center, is a real point offset for arcs and
                                    // ellipses. _arcEndPoint carries an angle delta in x, and the
                                    // mid/start keys exist only for drawing thumbs.
                                    if (element.Key == 0)
                                        command[element.Key] += element.Value;

                                    switch (element.Key)
                                    {
                                        case _arcEndPoint:
                                        {
                                            if (command is ArcToMetafileCommand arcCommand)
                                                arcCommand.Angle += keyValuePair.Value[_arcEndPoint].x;
                                            else
                                                ((EllipseToMetafileCommand)command).SweepAngle += keyValuePair.Value[_arcEndPoint].x;

                                            break;
                                        }

                                        case _arcMidPoint or _arcStartPoint:
                                            // for visual purposes only thumbs
                                            break;
                                    }

                                    break;
                                }
                                default:
                                {
                                    // Negative keys are skipped, since they cannot be point
                                    // indices; _allItems is -1.
                                    if (element.Key < 0)
                                        break;

                                    command[element.Key] += element.Value;

                                    break;
                                }
                            }
                        }
                    }
                }
            }

            // When nothing was pending, no undo step or notification is produced.
            if (mementos.Any())
            {
                MainWorkspaceViewModel.MementoService.AddCompoundMemento(MainWorkspaceViewModel.UndoRedoManager, mementos, "update thumbs");
                MainWorkspaceViewModel.InvokeMetafileCommandPropertiesChanged();
                JobElementHolder.JobElement.IsDirty = true;
                MainWorkspaceViewModel.RaiseOutlineChanged();
            }

            // Text layers are rebuilt after their offsets change so the glyph outlines match the
            // new position.
            if (rebuildText)
                ((OBNELIN.Marker.JobElement.BaseMarkableVectorGraphic)_jobElementHolder.JobElement).VectorGraphicEngine.BuildTextLayers();

            // The preview panel shares this map, so it holds no pending moves after every commit.
            _offsetMap.Clear();
        }

        /// <summary>
        /// Snapping to guide lines works in zoom-independent units: the delta is divided by zoom
        /// before the call and multiplied back after.
        /// </summary>
        private dvec2 SnapToGuideLines(dvec2 thumbLocation, dvec2 delta)
        {
            // The thumb location is taken as xy with z 0 and mapped through ModelMatrix before the
            // canvas snaps it.
            var tl = (ModelMatrix * new dvec4(thumbLocation, 0, 1)).xy.ToPoint();

            // Hack to allow snapping of the indicator
            var mp = Mouse.GetPosition(Workspace2DCanvas);
            var xy = Workspace2DCanvas.SnapToGuideLines(tl, mp, delta.x / _zoom, delta.y / _zoom);
            // Example: a delta of 10 pixels at zoom 2 is passed on as 5, and a returned 6 becomes
            // 12 pixels.
            return new dvec2(xy.Item1 * _zoom, xy.Item2 * _zoom);
        }

        /// <summary>
        /// Set by a right press that hit a thumb, read by OnMouseUp to open the menu, then cleared.
        /// </summary>
        private bool _showContextMenu;
        /// <summary>
        /// Thumb under the last right press; the menu handlers act on it after the menu has closed.
        /// </summary>
        private Thumb _contextMenuThumb;
        /// <summary>
        /// Start of the preview segment; BuildThumbs may swap it for the new path end when Ctrl
        /// keeps the preview running.
        /// </summary>
        private Thumb _previewStartThumb;
        private dvec2 _scale;
        /// <summary>
        /// Thumb the drag last snapped to. It stays a snap candidate even when it lies on the
        /// dragged thumb, until mouse up resets it.
        /// </summary>
        private Thumb _snappedThumb;
        private bool _showPreview;
        /// <summary>
        /// Set when a committed segment should continue; the next BuildThumbs for that path
        /// consumes it.
        /// </summary>
        private bool _updatePreviewThumb;
        /// <summary>
        /// Called with the mouse point on each move while a preview runs; null when none does.
        /// </summary>
        private Action<SKPoint> _drawPreviewDelegate;
        /// <summary>
        /// Returns the committed command; rebuilt on every preview move.
        /// </summary>
        private Func<BaseMetafileCommand> _getPreviewCommandDelegate;
        /// <summary>
        /// False only when a line extends the path's trailing polyline.
        /// </summary>
        private bool _isNewPreviewCommand;
        /// <summary>
        /// Null until first needed in a preview session; a zero vector means the path has no usable
        /// end tangent.
        /// </summary>
        private dvec2? _drawStartDirection;

        /// <summary>
        /// Returns a screen-space delta that lands the last selected thumb on the visible thumb
        /// nearest the mouse, if it lies within MagneticRange. Holding Alt turns snapping off.
        /// </summary>
        private dvec2 SnapToThumbs(dvec2 delta)
        {
            if (GetAltDown())
                return delta;

            var lastThumb = _lastSelectedThumb.Position.ToProjection(Workspace2DCanvas.Projection);

            var value = double.MaxValue;
            Thumb other = null;

            var mousePos = Mouse.GetPosition(Workspace2DCanvas.SKElement);
            var origin = new dvec2(Origin.x * _zoom + _workspace2dCanvasOffset.x,
                                   Origin.y * _zoom + _workspace2dCanvasOffset.y);
            // Mouse position converted to metric units relative to the origin, with y flipped, so
            // it can be compared with thumb positions in model-matrix space.
            var curMouse = (mousePos.ToDvec2() - origin) / (_zoom * UmToPixel) * new dvec2(1, -1);

            // Square of one screen pixel in micrometres at the current zoom. Example: zoom 2 and
            // UmToPixel 0.5 give 1.
            var scaleSquared = Math.Pow(1.0 / (_zoom * UmToPixel), 2.0);

            // Searches visible thumbs other than the dragged one for the thumb nearest the mouse.
            foreach (var thumb in _thumbs)
            {
                if (!thumb.IsVisible)
                    continue;

                if (thumb == _lastSelectedThumb)
                    continue;

                var p1 = Utils
                         .TransformPoint(thumb.Position, ModelMatrix, true)
                         .ToProjection(Workspace2DCanvas.Projection);


                var diffMouse = (p1 - curMouse).LengthSqr;

                var diffThumb = (p1 - lastThumb).LengthSqr;

                // Thumbs less than about one pixel from the dragged thumb are ignored so it does
                // not snap to itself or a point on top of it. The thumb it is already snapped to
                // stays a candidate so the snap holds.
                if (diffMouse < value && (diffThumb >= scaleSquared || _snappedThumb == thumb))
                {
                    value = diffMouse;
                    other = thumb;
                }
            }

            if (other == null)
                return delta;

            // Example: a MagneticRange of 10 at zoom 2 gives a limit of 5; a thumb 8 µm from the
            // mouse with UmToPixel 0.5 gives 4, which is within range, so the drag snaps to it.
            var limit = MainWorkspaceViewModel.GuiConfigurationUser.MagneticRange / _zoom;
            var diff = Math.Sqrt(value) * UmToPixel;
            dvec3 pos;

            // Outside the magnetic range a point thumb follows the mouse exactly instead of the
            // raw delta. A text thumb keeps the raw delta.
            if (diff > limit)
            {
                if (_lastSelectedThumb.IsTextLayer)
                {
                    return delta;
                }
                else
                {
                    pos = Utils.TransformPoint(Utils.To3D(curMouse, Workspace2DCanvas.Projection, 0), ModelMatrix.Inverse, true);
                }
            }
            else
            {
                // Remembered so it stays a candidate on the next drag step.
                _snappedThumb = other;
                pos = other.Position;
            }

            // The model-space difference is turned back into screen pixels with y flipped, to
            // match the drag delta's units.
            return (Utils.TransformPoint(pos - _lastSelectedThumb.Position, ModelMatrix, false))
                .ToProjection(Workspace2DCanvas.Projection) * new dvec2(1, -1) * UmToPixel * _zoom;
        }

        /// <summary>
        /// Creates a container-resolved memento for one command's properties; its callback marks
        /// the job element dirty and refreshes the selection. Callers create it before changing the
        /// command.
        /// </summary>
        private MetafileCommandPropertyMemento CreateMetafileCommandPropertyMemento(BaseMetafileCommand metafileCommand)
        {
            var dataContext = MainWorkspaceViewModel;

            var memento = MainWorkspaceViewModel.Container.Resolve<MetafileCommandPropertyMemento>();
            MetafileCommandPropertyMemento result = memento;
            SelectedMetafileCommand jobItem = new SelectedMetafileCommand
                                              {
                                                      JobElementHolder = _jobElementHolder,
                                                      VectorGraphicElement = metafileCommand
                                              };
            result.JobItem                = jobItem;
            var element = _jobElementHolder.JobElement;
            // The callback captures the view model and job element current at creation, not later
            // values of the properties.
            memento.Callback = () =>
                               {
                                   element.IsDirty = true;
                                   dataContext.RefreshSelectedJobElementsCommand.Execute(EventArgs.Empty);
                               };
            memento.Description = metafileCommand.Label + " property change";
            return memento;
        }

        /// <summary>
        /// Same pattern for a path. The flag says whether the memento also covers the path's
        /// commands: true for geometry transforms, false when only Location changes.
        /// </summary>
        private PathPropertyMemento CreatePathPropertyMemento(VectorGraphicPath path, bool shouldIncludeMetafileCommands)
        {
            var dataContext = MainWorkspaceViewModel;

            var memento = MainWorkspaceViewModel.Container.Resolve<PathPropertyMemento>();

            memento.IncludeMetafileCommands = shouldIncludeMetafileCommands;

            PathPropertyMemento result = memento;
            SelectedPath jobItem = new SelectedPath
                                   {
                                           JobElementHolder = _jobElementHolder,
                                           VectorGraphicElement = path
                                   };
            result.JobItem = jobItem;
            var element = _jobElementHolder.JobElement;
            memento.Callback = () =>
                               {
                                   element.IsDirty = true;
                                   dataContext.RefreshSelectedJobElementsCommand.Execute(EventArgs.Empty);
                               };
            memento.Description = "path property change";
            return memento;
        }

        /// <summary>
        /// Same pattern for a layer, used for text layer offsets.
        /// </summary>
        private LayerPropertyMemento CreateLayerPropertyMemento(VectorGraphicLayer layer)
        {
            var dataContext = MainWorkspaceViewModel;

            var memento = MainWorkspaceViewModel.Container.Resolve<LayerPropertyMemento>();
            LayerPropertyMemento result = memento;
            SelectedLayer jobItem = new SelectedLayer
                                    {
                                            JobElementHolder = _jobElementHolder,
                                            VectorGraphicElement = layer
                                    };
            result.JobItem = jobItem;
            var element = _jobElementHolder.JobElement;
            memento.Callback = () =>
                               {
                                   element.IsDirty = true;
                                   dataContext.RefreshSelectedJobElementsCommand.Execute(EventArgs.Empty);
                               };
            memento.Description = "layer property change";
            return memento;
        }

        /// <summary>
        /// Mirrors the view model's selection onto the thumbs. Everything is reset first, so
        /// selection state comes only from SelectedItems. When calculateCenter is set it returns
        /// the screen centroid of the selected thumbs, or null if none.
        /// </summary>
        internal dvec2? UpdateSelectedThumbs(bool calculateCenter)
        {
            var vm = MainWorkspaceViewModel;
            if (vm == null)
                return null;

            // With no thumbs yet they are built first; BuildThumbs itself calls back here once
            // with calculateCenter false, and the pass below then repeats with the caller's flag.
            if (!_thumbs.Any())
                BuildThumbs();

            var sw = Stopwatch.StartNew();
            foreach (var thumb in _thumbs)
            {
                thumb.IsSelected = false;
                thumb.IsActive = false;
                thumb.IsVisible = true;
            }


            var usedPaths = new HashSet<VectorGraphicPath>();
            var usedSelectedItems = new HashSet<BaseSelectedJobItem>();

            SelectedLayers.Clear();

            var centroidSum = default(dvec3);
            var activeThumbs = 0;
            // HideNonEditLayers decides whether SelectedLayers is filled and whether thumbs
            // outside it are hidden.
            bool hideMode = vm.GuiConfigurationUser.HideNonEditLayers;

            foreach (var item in vm.SelectedItems)
            {
                // A selected layer only activates its thumbs; none of them becomes selected.
                if (item is SelectedLayer selectedLayer)
                {
                    if (hideMode)
                        SelectedLayers.Add(selectedLayer.VectorGraphicElement);

                    if (selectedLayer.VectorGraphicElement is VectorGraphicTextLayer)
                    {
                        if (_selectedItemThumbMap.ContainsKey(selectedLayer.VectorGraphicElement))
                        {
                            foreach (var thumbValue in _selectedItemThumbMap[selectedLayer.VectorGraphicElement])
                            {
                                thumbValue.IsActive = true;
                            }
                        }
                    }
                    else
                    {
                        foreach (var path in selectedLayer.VectorGraphicElement.Paths)
                            if (_selectedItemThumbMap.ContainsKey(path))
                            {
                                foreach (var thumbValue in _selectedItemThumbMap[path])
                                {
                                    thumbValue.IsActive = true;
                                }
                            }
                    }
                }

                // A selected path selects just its path thumb and activates the rest of its
                // thumbs.
                if (item is SelectedPath selectedPath
                    && _selectedItemThumbMap.ContainsKey(selectedPath.VectorGraphicElement))
                {
                    foreach (var thumbValue in _selectedItemThumbMap[selectedPath.VectorGraphicElement])
                        setFields(thumbValue, thumbValue.Command == null, item);

                    // _pathLayerMap is filled together with _selectedItemThumbMap, so the
                    // ContainsKey test above also guards this lookup.
                    if (hideMode)
                        SelectedLayers.Add(_pathLayerMap[selectedPath.VectorGraphicElement]);
                }

                if (item is SelectedMetafileCommand selectedMetafileCommand
                    && _selectedItemThumbMap.ContainsKey(selectedMetafileCommand.VectorGraphicElement))
                {
                    var index = selectedMetafileCommand.PointIndex;
                    VectorGraphicPath path = null;
                    foreach (var thumbValue in _selectedItemThumbMap[selectedMetafileCommand.VectorGraphicElement])
                    {
                        path = thumbValue.Path;
                        // A PointIndex of _allItems selects every thumb of the command; otherwise
                        // only the first matching point is selected.
                        if (thumbValue.PointIndex == index || index == _allItems)
                        {
                            setFields(thumbValue, true, item);
                            if (index != _allItems)
                                break;
                        }
                    }

                    // path ends as the path of the command's thumbs, or null if the command has
                    // none, in which case nothing more is activated.
                    if (path != null)
                    {
                        foreach (var metafileCommand in path.Commands)
                        {
                            if (!_selectedItemThumbMap.TryGetValue(metafileCommand, out List<Thumb> thumbValues))
                                continue;

                            foreach (var thumbValue in thumbValues)
                            {
                                thumbValue.IsActive = true;
                            }
                        }

                        _selectedItemThumbMap[path][0].IsActive = true;
                    }

                    if (hideMode)
                        SelectedLayers.Add(_commandLayerMap[selectedMetafileCommand.VectorGraphicElement]);
                }
            }

            if (hideMode)
            {
                foreach (var thumb in _thumbs)
                {
                    thumb.IsVisible = SelectedLayers.Contains(thumb.Layer);
                }
            }

            // Example: selected thumbs at (0, 0, 0) and (10, 0, 0) average to (5, 0, 0), which is
            // then mapped to screen with the last paint's transform.
            var newPos = activeThumbs == 0 ? (dvec2?)null : MetricToScreen(centroidSum / activeThumbs);

            Debug.WriteLineIf(_isDebug, $"updated in {sw.ElapsedMilliseconds} ms");

            return newPos;

            // Marks a thumb for one selected item and, when requested, adds its model position to
            // the centroid sum.
            void setFields(Thumb thumb, bool select, BaseSelectedJobItem item)
            {
                thumb.IsSelected = select;
                thumb.IsActive = true;
                usedSelectedItems.Add(item);
                usedPaths.Add(thumb.Path);

                if (calculateCenter)
                {
                    centroidSum += thumb.Position;
                    ++activeThumbs;
                }
            }
        }

        /// <summary>
        /// Rubber-band selection by thumb centres. Ctrl adds, Ctrl+Alt removes, and no modifier
        /// replaces the selection.
        /// </summary>
        internal void UpdateSelectedThumbs(SKPoint end)
        {
            float top, bottom, left, right;

            // The corners are ordered so the rectangle has non-negative width and height whichever
            // way the mouse was dragged.
            if (_selectionStart.Value.X < end.X)
            {
                left = _selectionStart.Value.X;
                right = end.X;
            }
            else
            {
                left = end.X;
                right = _selectionStart.Value.X;
            }

            if (_selectionStart.Value.Y < end.Y)
            {
                top = _selectionStart.Value.Y;
                bottom = end.Y;
            }
            else
            {
                top = end.Y;
                bottom = _selectionStart.Value.Y;
            }

            SKRect rect = new(left, top, right, bottom);

            var ctrlDown = GetCtrlDown();

            var deselect = ctrlDown && GetAltDown();

            HashSet<object> usedPaths = new();

            foreach (var thumb in _thumbs)
                thumb.IsActive = false;

            foreach (var thumb in _thumbs)
            {
                var contained = rect.Contains(thumb.RenderedRect.MidX, thumb.RenderedRect.MidY);

                // Example: a selected thumb outside the band stays selected with Ctrl, is cleared
                // with no modifier, and stays with Ctrl+Alt, which only clears thumbs inside the
                // band.
                thumb.IsSelected = deselect
                                       ? !contained && thumb.IsSelected
                                       : ctrlDown
                                               ?  contained || thumb.IsSelected
                                               : contained;

                // Every selected thumb activates its whole path, as in OnMouseDown.
                if (thumb.IsSelected)
                {
                    if (thumb.Path != null)
                    {
                        foreach (var metafileCommand in thumb.Path.Commands)
                        {
                            var thumbsInPath = _selectedItemThumbMap[metafileCommand];
                            foreach (var thumbInPath in thumbsInPath)
                            {
                                thumbInPath.IsActive = true;
                            }
                        }
                        _selectedItemThumbMap[thumb.Path][0].IsActive = true;
                    }
                }
            }

            UpdateTextThumbSelection();

            RedrawRequested?.Invoke();
        }


        /// <summary>
        /// The modifier helpers read the live keyboard state at the moment of the call, not the
        /// state at the time of the mouse event.
        /// </summary>
        private bool GetCtrlDown()
        {
            return Keyboard.IsKeyDown(Key.LeftCtrl)
                   || Keyboard.IsKeyDown(Key.RightCtrl);
        }

        private bool GetShiftDown()
        {
            return Keyboard.IsKeyDown(Key.LeftShift)
                   || Keyboard.IsKeyDown(Key.RightShift);
        }

        private bool GetAltDown()
        {
            return Keyboard.IsKeyDown(Key.LeftAlt)
                   || Keyboard.IsKeyDown(Key.RightAlt);
        }

        /// <summary>
        /// Turns an arrow key into a metric delta in the projection plane, with up as positive y.
        /// Other keys give a zero vector, which still goes through MoveSelectedItem.
        /// </summary>
        internal void MoveSelectedItem(Key key, double nudge)
        {
            dvec2 movementVector = default;

            switch (key)
            {
                case Key.Left:
                    movementVector.x = -nudge;
                    break;
                case Key.Up:
                    movementVector.y = nudge;
                    break;
                case Key.Right:
                    movementVector.x = nudge;
                    break;
                case Key.Down:
                    movementVector.y = -nudge;
                    break;
                default:
                    break;
            }

            var vec3d = movementVector.To3D(Workspace2DCanvas.Projection);

            MoveSelectedItem(vec3d);
        }

        /// <summary>
        /// Moves selected thumbs by a metric delta and commits it right away as an undo step. A
        /// component along the projection axis, which the 2D move cannot carry, is added directly
        /// to every pending offset.
        /// </summary>
        internal void MoveSelectedItem(dvec3 delta)
        {
            // The in-plane part is rotated by the negative rotation, the opposite sign to the drag
            // path in OnMouseMove.
            var transformed = delta.ToProjection(Workspace2DCanvas.Projection).Rotated(-Rotation);
            // Keyboard deltas are already metric, so only scale and rotation are removed, unlike
            // the pixel conversion in OnMouseMove.
            transformed = transformed / _scale;
            MoveThumbs(transformed);

            if (_lastSelectedThumbWoShift != null)
            {
                var movingThumbMetricPos = Utils
                                           .TransformPoint(_lastSelectedThumbWoShift.Position, ModelMatrix, true)
                                           .ToProjection(Workspace2DCanvas.Projection);
                // Reports the anchor thumb's canvas position to the view model's preview.
                MainWorkspaceViewModel.RaiseRefreshPreviewPosition(movingThumbMetricPos);
            }

            var projectionDelta = delta[(int)Workspace2DCanvas.Projection];

            if (Math.Abs(projectionDelta) > _delta)
            {
                var projectionOffsetComponents = new double[3];
                projectionOffsetComponents[(int)Workspace2DCanvas.Projection] = projectionDelta;
                var projectionOffset = new dvec3(projectionOffsetComponents);

                // Example: a delta with 5 along the projection axis adds 5 on that axis to every
                // pending offset entry.
                foreach (var offsets in _offsetMap.Values)
                {
                    foreach (var offsetEntry in offsets.ToList())
                        offsets[offsetEntry.Key] = offsetEntry.Value + projectionOffset;
                }
            }

            // Commits at once, so each nudge is its own undo step.
            ApplyManipulation();
        }

        /// <summary>
        /// Runs at background priority so the view-model update follows the current input handling.
        /// The refresh is skipped when the new list equals the old in order and point indices.
        /// </summary>
        private void UpdateSelectedItems(bool keepList, bool suspendRender)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                                                       {
                                                           // Snapshot of the current list, compared against the
                                                           // rebuilt one below.
                                                           var mostRecentlySelectedItems = MainWorkspaceViewModel.SelectedItems.ToList();

                                                           // With keepList false the view model selection is
                                                           // replaced by the selected thumbs in list order;
                                                           // with true they are appended.
                                                           if (!keepList)
                                                               MainWorkspaceViewModel.SelectedItems.Clear();

                                                           foreach (var thumb in _thumbs)
                                                           {
                                                               if (!thumb.IsSelected)
                                                                   continue;

                                                               if (thumb.IsTextLayer)
                                                               {
                                                                   MainWorkspaceViewModel.SelectedItems.Add(new SelectedLayer { JobElementHolder = _jobElementHolder, VectorGraphicElement = thumb.Layer });
                                                               }
                                                               else
                                                               {
                                                                   if (thumb.Command == null)
                                                                       MainWorkspaceViewModel.SelectedItems.Add(new SelectedPath { JobElementHolder = _jobElementHolder, VectorGraphicElement = thumb.Path }
                                                                       );
                                                                   else
                                                                       MainWorkspaceViewModel.SelectedItems.Add(new SelectedMetafileCommand
                                                                                                                {
                                                                                                                        JobElementHolder = _jobElementHolder,
                                                                                                                        VectorGraphicElement = thumb.Command,
                                                                                                                        PointIndex = thumb.PointIndex
                                                                                                                }
                                                                       );

                                                                   // A selected arc mid point also reports its position
                                                                   // as the dragging position.
                                                                   if (_newArcThumb && thumb.Command is ArcToMetafileCommand && thumb.PointIndex == _arcMidPoint)
                                                                       MainWorkspaceViewModel.SendThumbDraggingPosition(Utils.ToProjection(thumb.Position, Workspace2DCanvas.Projection));
                                                               }
                                                           }

                                                           // With equal counts an element-wise check runs,
                                                           // using the item type's != operator plus the point
                                                           // indices of commands.
                                                           if (mostRecentlySelectedItems.Count == MainWorkspaceViewModel.SelectedItems.Count)
                                                           {
                                                               var different = false;

                                                               for (var i = 0; i < mostRecentlySelectedItems.Count; i++)
                                                               {
                                                                   if (mostRecentlySelectedItems[i] != MainWorkspaceViewModel.SelectedItems[i]
                                                                       || (mostRecentlySelectedItems[i] is SelectedMetafileCommand c0
                                                                           && MainWorkspaceViewModel.SelectedItems[i] is SelectedMetafileCommand c1
                                                                           && c0.PointIndex != c1.PointIndex))
                                                                   {
                                                                       different = true;
                                                                       break;
                                                                   }
                                                               }

                                                               if (!different)
                                                                   return;
                                                           }


                                                           // With suspendRender the refresh runs with rendering
                                                           // suspended, and the previous flag is restored
                                                           // afterwards.
                                                           var oldSuspendValue = MainWorkspaceViewModel.SuspendRender;

                                                           if (suspendRender)
                                                               MainWorkspaceViewModel.SuspendRender = true;

                                                           MainWorkspaceViewModel.RefreshSelectedJobElementsCommand.Execute(EventArgs.Empty);

                                                           if (suspendRender)
                                                               MainWorkspaceViewModel.SuspendRender = oldSuspendValue;
                                                       }));
        }

        /// <summary>
        /// Marks the thumb selected and active and appends it to the view model selection. Only
        /// path and command thumbs trigger the refresh; a text layer is added without it.
        /// </summary>
        private void AddThumbToSelectedItems(Thumb thumb)
        {
            if (thumb == null)
                return;

            thumb.IsActive = true;
            thumb.IsSelected = true;

            if (thumb.IsTextLayer)
            {
                MainWorkspaceViewModel.SelectedItems.Add(new SelectedLayer { JobElementHolder = _jobElementHolder, VectorGraphicElement = thumb.Layer });
            }
            else
            {
                if (thumb.Command == null)
                    MainWorkspaceViewModel.SelectedItems.Add(new SelectedPath { JobElementHolder = _jobElementHolder, VectorGraphicElement = thumb.Path }
                    );
                else
                    MainWorkspaceViewModel.SelectedItems.Add(new SelectedMetafileCommand
                                                             {
                                                                     JobElementHolder = _jobElementHolder,
                                                                     VectorGraphicElement = thumb.Command,
                                                                     PointIndex = thumb.PointIndex
                                                             }
                    );

                var oldSuspendValue = MainWorkspaceViewModel.SuspendRender;

                MainWorkspaceViewModel.SuspendRender = true;
                MainWorkspaceViewModel.RefreshSelectedJobElementsCommand.Execute(EventArgs.Empty);

                MainWorkspaceViewModel.SuspendRender = oldSuspendValue;
            }
        }

        /// <summary>
        /// Returns the hand cursor over any non-read-only thumb's last painted area, otherwise
        /// null.
        /// </summary>
        public Cursor GetCursor(SKPoint point)
        {
            foreach (var thumb in _thumbs)
            {
                if (thumb.IsReadOnly)
                    continue;

                if (ContainedByThumb(point, thumb))
                    return Cursors.Hand;
            }

            return null;
        }

        /// <summary>
        /// For text thumbs the point is rotated into the unrotated box so hit tests match the
        /// rotated frame drawn.
        /// </summary>
        private bool ContainedByThumb(SKPoint point, Thumb thumb)
        {
            var p = thumb.IsTextLayer ? (point - thumb.RenderedRect.ToCenter()).ToDvec2().Rotated(Rotation).ToSKPoint() + thumb.RenderedRect.ToCenter() : point;

            // A thumb never painted keeps the default empty rect, which contains no point, so it
            // cannot be hit.
            return thumb.RenderedRect.Contains(p);
        }

        /// <summary>
        /// Provides thumb states for editing capabilities.
        /// </summary>
        private class Thumb
        {
            private bool _isSelected;
            private bool _isActive;

            /// <summary>
            /// Owning path, layer and command; a path thumb has no command, and a text thumb has
            /// neither path nor command.
            /// </summary>
            public VectorGraphicPath Path { get; set; }
            public VectorGraphicLayer Layer { get; set; }
            public BaseMetafileCommand Command { get; set; }
            /// <summary>
            /// Position in the job element's model coordinates before ModelMatrix; MoveThumbs
            /// updates it during a drag ahead of the model.
            /// </summary>
            public dvec3 Position { get; set; }
            /// <summary>
            /// Index into the outline colours; it must stay below _colorCount for non-text thumbs.
            /// </summary>
            public int ColorIndex { get; set; }
            /// <summary>
            /// Cleared by UpdateSelectedThumbs in hide mode for thumbs outside SelectedLayers;
            /// hidden thumbs are neither painted nor snapped to.
            /// </summary>
            public bool IsVisible { get; set; } = true;

            /// <summary>
            /// Read-only thumbs can never become selected or active.
            /// </summary>
            public bool IsSelected
            {
                get => _isSelected;
                set => _isSelected = value && !IsReadOnly;
            }

            public bool IsActive
            {
                get => _isActive;
                set => _isActive = value && !IsReadOnly;
            }

            /// <summary>
            /// Screen rectangle from the last paint, used for hit tests, Bezier start points and
            /// rubber-band selection.
            /// </summary>
            public SKRect RenderedRect { get; set; }

            /// <summary>
            /// Point index within the command, or one of the arc keys; 0 for path and text thumbs.
            /// </summary>
            public int PointIndex { get; set; }

            /// <summary>
            /// Link flags: each draws a dashed line to the neighbour one back, two back or one
            /// ahead in _thumbs, and ConnectPrevious and ConnectNext also make MoveThumbs move the
            /// thumb together with that neighbour.
            /// </summary>
            public bool ConnectPrevious { get; set; }

            public bool ConnectPrePrevious { get; set; }

            public bool ConnectNext { get; set; }

            /// <summary>
            /// Set only on the arc centre marker.
            /// </summary>
            public bool IsReadOnly { get; set; }

            public bool IsTextLayer { get; set; }

            /// <summary>
            /// Size of the text layer's bounding box in model units, scaled into the frame size
            /// when painting.
            /// </summary>
            public dvec3 LayerSize { get; set; }
        }
    }
}
