/*
 * Code-behind for a view that, once loaded, dims every other open application window to 0.3
 * opacity and restores all of them to full opacity when its own window starts closing. The host
 * window is looked up on Loaded, so the view must sit inside a Window.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;

using OBNELIN.Marker.Common.GUI;

namespace OBNELIN.Marker.GUI.Plugin.Views;

/// <summary>
///     Interaction logic for FocusFinderView.xaml
/// </summary>
public partial class FocusFinderView : IHelpView
{
    #region Private Fields

    private Window _window;

    #endregion Private Fields

    #region Public Constructors

    public FocusFinderView()
    {
        InitializeComponent();
        // The host window can only be found once the control is part of a window's visual tree.
        Loaded += HandleUserControlLoaded;
    }

    #endregion Public Constructors

    #region Public Methods

    public string GetHelpID()
    {
        return "";
    }//GetHelpID

    #endregion Public Methods

    #region Private Methods

    private void HandleUserControlLoaded(object sender, RoutedEventArgs e)
    {
        _window = Window.GetWindow(this);
        _window.Closing += HandleWindowClosing;
        SetOpacityOfOtherWindows(0.3);
    } //HandleUserControlLoaded

    private void HandleWindowClosing(object sender, CancelEventArgs e)
    {
        SetOpacityOfOtherWindows(1);
    } //HandleWindowClosing

    private void SetOpacityOfOtherWindows(double opacity)
    {
        foreach (var window in Application.Current.Windows.OfType<Window>())
            window.Opacity = opacity;
        // The loop also covers the host window, so it is reset to 1 afterwards to stay fully
        // opaque.
        if (_window is not null) _window.Opacity = 1;
    } //SetOpacityOfOtherWindows

    #endregion Private Methods
} //FocusFinderView
