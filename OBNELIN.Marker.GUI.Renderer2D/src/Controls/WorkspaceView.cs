using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OBNELIN.Marker.GUI.Events;
using GlmSharp;
using OBNELIN.Marker.GUI.Renderer2D.Events;
using OBNELIN.Marker.GUI.Renderer2D.Views;
using OBNELIN.Marker.JobElement;
using Prism.Events;
using SkiaSharp;

namespace OBNELIN.Marker.GUI.Renderer2D.Controls;

/// <summary>
/// The view of a job document (a MainWorkspaceViewModel): the 2D workspace canvas in its zoom
/// viewer, under the Skia surface the canvas paints its field, rulers and edit layer on. The
/// canvas takes the document as its data context and renders again on RefreshWorkspaceEvent,
/// answering with WorkspaceRefreshedEvent; the shown one zooms on ZoomToRectangleEvent and is
/// rendered as a bitmap on RenderAsBitmapEvent.
/// </summary>
internal class WorkspaceView : Grid
{
    private readonly Workspace2DCanvas _canvas = new();
    private MainWorkspaceViewModel _viewModel;
    private SubscriptionToken _refreshToken;
    private SubscriptionToken _zoomToken;
    private SubscriptionToken _renderAsBitmapToken;
    /// <summary>Ends the subscriptions to the click and teach plug-in's events.</summary>
    private readonly List<Action> _clickAndTeachUnsubscribers = new();

    public WorkspaceView()
    {
        _canvas.ZoomViewer = new ZoomViewer(_canvas);
        Children.Add(_canvas.ZoomViewer);
        _canvas.SKElement.IsHitTestVisible = false;
        Children.Add(_canvas.SKElement);
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (_refreshToken is not null)
        {
            _viewModel.EventAggregator.GetEvent<RefreshWorkspaceEvent>().Unsubscribe(_refreshToken);
            _viewModel.EventAggregator.GetEvent<ZoomToRectangleEvent>().Unsubscribe(_zoomToken);
            _viewModel.EventAggregator.GetEvent<RenderAsBitmapEvent>().Unsubscribe(_renderAsBitmapToken);
        }
        _refreshToken = null;
        _clickAndTeachUnsubscribers.ForEach(unsubscribe => unsubscribe());
        _clickAndTeachUnsubscribers.Clear();

        _viewModel = e.NewValue as MainWorkspaceViewModel;
        if (_viewModel is null) return;
        SubscribeClickAndTeach();
        _refreshToken = _viewModel.EventAggregator.GetEvent<RefreshWorkspaceEvent>().Subscribe(
            args => _ = RefreshAsync(args.ClearCache, args.OnlyUpdateSelection),
            ThreadOption.UIThread);
        // Only the shown document (the active job pane) zooms and is rendered as a bitmap.
        _zoomToken = _viewModel.EventAggregator.GetEvent<ZoomToRectangleEvent>().Subscribe(
            rectangle => { if (IsVisible) _canvas.ZoomToWorldRectangle(rectangle); },
            ThreadOption.UIThread);
        _renderAsBitmapToken = _viewModel.EventAggregator.GetEvent<RenderAsBitmapEvent>().Subscribe(
            x => { if (IsVisible) RenderAsBitmap(x.File, x.OutputSize); },
            ThreadOption.UIThread);
    }

    /// <summary>
    /// The click and teach plug-in's camera pictures, regions of interest and calibration guide
    /// lines go onto the canvas; a calibration's moved guide lines are reported by its
    /// ...GuideLinesSetEvent, and its end removes them.
    /// </summary>
    private void SubscribeClickAndTeach()
    {
        var events = _viewModel.EventAggregator;
        void Subscribe<TEvent, TPayload>(Action<TPayload> action, ThreadOption threadOption = ThreadOption.UIThread) where TEvent : PubSubEvent<TPayload>, new()
        {
            var token = events.GetEvent<TEvent>().Subscribe(action, threadOption);
            _clickAndTeachUnsubscribers.Add(() => events.GetEvent<TEvent>().Unsubscribe(token));
        }
        void ShowGuideLines(IList<(bool, double)> lines, Action<IList<double>> moved) => _canvas.SetCalibrationGuideLines(lines, moved);

        // The pictures' pixels are only valid while the publisher waits, so they are copied at once.
        Subscribe<SetWorkspaceBackgroundMapEvent, List<((string, int, int, int, IntPtr), (dvec3?, double, double, SKColor))>>(
            x => Dispatcher.Invoke(() => _canvas.SetBackgroundMap(x)), ThreadOption.PublisherThread);
        Subscribe<ShowRegionOfInterests, (IEnumerable<CustomJobElementData>, bool)?>(_canvas.ShowRegionsOfInterest);
        Subscribe<CreateOrDeleteCenterCalibrationGuideLinesEvent, (bool IsToCreate, double FieldWidth, double FieldHeight, dvec2 Center)>(x =>
            ShowGuideLines(x.IsToCreate ? [(false, x.Center.x), (true, x.Center.y)] : [],
                p => events.GetEvent<CenterCalibrationGuideLinesSetEvent>().Publish((p[0], p[1]))));
        Subscribe<CreateOrDeleteResolutionCalibrationGuideLinesEvent, dvec2>(x =>
            ShowGuideLines([(false, x.x), (false, x.y)], p => events.GetEvent<ResolutionCalibrationGuideLinesSetEvent>().Publish((p[0], p[1]))));
        // Of the rectification's crosses (middle, top left, top right, ...) the lines go through the top two.
        Subscribe<CreateOrDeleteRectificationCalibrationGuideLinesEvent, List<dvec2>>(x =>
            ShowGuideLines([(false, x[1].x), (false, x[2].x)], p => events.GetEvent<RectificationCalibrationGuideLinesSetEvent>().Publish((p[0], p[1]))));
        Subscribe<CreateOrDeleteWaveLengthCalibrationGuideLinesEvent, dvec2>(x =>
            ShowGuideLines([(false, x.x), (true, x.y)], p => events.GetEvent<WaveLengthCalibrationGuideLinesSetEvent>().Publish(new dvec2(p[0], p[1]))));
        Subscribe<CenterCalibrationFinishedEvent, bool>(_ => ShowGuideLines([], null));
        Subscribe<ResolutionCalibrationFinishedEvent, bool>(_ => ShowGuideLines([], null));
        Subscribe<RectificationCalibrationFinishedEvent, bool>(_ => ShowGuideLines([], null));
        Subscribe<WaveLengthCalibrationFinishedEvent, bool>(_ => ShowGuideLines([], null));
    }

    /// <summary>
    /// Renders the job on its workspace canvas as a raster image whose longer side is outputSize
    /// pixels: saved to the file (remote interface), answered by AsBitmapRenderedEvent, or, with no
    /// file, handed over as PNG bytes by AsByteArrayRenderedEvent (click and teach). A file that
    /// can't be written gets no answer, so the requester reports its error.
    /// </summary>
    private void RenderAsBitmap(string file, int outputSize)
    {
        var scale = outputSize / Math.Max(_canvas.ActualWidth, _canvas.ActualHeight);
        var bitmap = new RenderTargetBitmap((int)Math.Round(_canvas.ActualWidth * scale), (int)Math.Round(_canvas.ActualHeight * scale), 96 * scale, 96 * scale, PixelFormats.Pbgra32);
        bitmap.Render(_canvas);
        BitmapEncoder encoder = Path.GetExtension(file ?? string.Empty).ToLowerInvariant() switch
        {
            ".bmp" => new BmpBitmapEncoder(),
            ".jpg" or ".jpeg" => new JpegBitmapEncoder(),
            _ => new PngBitmapEncoder()
        };
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        if (file is null)
        {
            using var stream = new MemoryStream();
            encoder.Save(stream);
            _viewModel.EventAggregator.GetEvent<AsByteArrayRenderedEvent>().Publish(stream.ToArray());
            return;
        }
        try
        {
            using (var stream = File.Create(file))
                encoder.Save(stream);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return;
        }
        _viewModel.EventAggregator.GetEvent<AsBitmapRenderedEvent>().Publish();
    }

    /// <summary>
    /// Renders the document again, then reports it refreshed under its job's label (the job tree
    /// and the remote interface wait for that).
    /// </summary>
    private async Task RefreshAsync(bool clearCache, bool onlyUpdateSelection)
    {
        var viewModel = _viewModel;
        await _canvas.RenderAsync(clearCache, _canvas.EditJobElementHolder, onlyUpdateSelection: onlyUpdateSelection);
        viewModel.EventAggregator.GetEvent<WorkspaceRefreshedEvent>().Publish((viewModel.JobDefinitionLabel, false));
    }
}
