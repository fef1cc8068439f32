using System.Windows;
using System.Windows.Controls;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.GUI.Renderer2D.Views;
using Prism.Events;

namespace OBNELIN.Marker.GUI.Renderer2D.Controls;

/// <summary>
/// The view of a job document (a MainWorkspaceViewModel): the 2D workspace canvas in its zoom
/// viewer, under the Skia surface the canvas paints its field, rulers and edit layer on. The
/// canvas takes the document as its data context and renders again on RefreshWorkspaceEvent.
/// </summary>
internal class WorkspaceView : Grid
{
    private readonly Workspace2DCanvas _canvas = new();
    private MainWorkspaceViewModel _viewModel;
    private SubscriptionToken _refreshToken;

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
            _viewModel.EventAggregator.GetEvent<RefreshWorkspaceEvent>().Unsubscribe(_refreshToken);
        _refreshToken = null;

        _viewModel = e.NewValue as MainWorkspaceViewModel;
        if (_viewModel is null) return;
        _refreshToken = _viewModel.EventAggregator.GetEvent<RefreshWorkspaceEvent>().Subscribe(
            args => _ = _canvas.RenderAsync(args.ClearCache, _canvas.EditJobElementHolder, onlyUpdateSelection: args.OnlyUpdateSelection),
            ThreadOption.UIThread);
    }
}
