using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media.Imaging;
using Emgu.CV;
using OBNELIN.Marker.CamerasPlugin;
using OBNELIN.Marker.GUI.Common.Interactivity.PopupWindows;

namespace OBNELIN.Marker.ClickAndTeachPlugin.ImageViewer
{
  /// <summary>
  /// Interaction logic for ImageViewer.xaml
  /// </summary>
  public partial class ImageViewer : BaseDefaultMetroWindow, INotifyPropertyChanged
  {
    /// <summary>   The saved position. </summary>
    private static Rect s_savedPosition = Rect.Empty;

    /// <summary>   The last width image area. </summary>
    private static GridLength s_lastWidthImageArea = new GridLength(420);

    public static void Show(Mat resultMat, string title, Window owner, ImageViewerControl.ContextMenuTypes context)
    {
      // A null owner falls back to the main window, so the lightbox still has a window to darken.
      if (owner == null)
      {
        owner = Application.Current.MainWindow;
      }

      ImageViewer dialog = new ImageViewer(resultMat)
      {
        Title = title,
        Owner = owner,
        ContextMenuTypes = context
      };

      // As long as the ImageViewer window is open, darken the original window with a lightbox effect.
      dialog.SetLightBox(0.3); //Opacity of 0.3 -> darken it by 70%.
      dialog.ShowDialog();
      // ShowDialog blocks until the dialog closes, so full brightness returns only after the user
      // dismisses it.
      dialog.SetLightBox(1); //Opacity of 1 -> Original brightness.

    }
    /// <summary>   Event queue for all listeners interested in PropertyChanged events. </summary>
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>   Raises the property changed event. </summary>
    /// <param name="propertyName"> (optional) the property name. </param>
    private void NotifyPropertyChanged([CallerMemberName] String propertyName = null)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>   Sets the property. </summary>
    /// <typeparam name="T">    Generic type parameter. </typeparam>
    /// <param name="storage">      [in,out] The storage. </param>
    /// <param name="value">        The value. </param>
    /// <param name="propertyName"> (optional) the property name. </param>
    /// <returns>   True if it succeeds, false if it fails. </returns>
    protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] String propertyName = null)
    {
      // Equal values raise no PropertyChanged and return false, so bindings are not refreshed
      // without a change.
      if (EqualityComparer<T>.Default.Equals(storage, value))
      {
        return false;
      }

      storage = value;
      NotifyPropertyChanged(propertyName);
      return true;
    }

    public ImageViewer(Mat resultMat)
    {
      InitializeComponent();
      // The window binds to itself, so XAML bindings resolve against ResultImage, WidthImageArea
      // and ContextMenuTypes.
      DataContext = this;
      ResultImage = BasePluginCamera.CreateBitmapSourceFromMat(resultMat);
    }

    private BitmapSource _resultImage;

    public BitmapSource ResultImage
    {
      get { return _resultImage; }
      set
      {
        SetProperty<BitmapSource>(ref _resultImage, value);
      }
    }

    public GridLength WidthImageArea
    {
      // The width lives in a static field, so a splitter change outlives this window and the next
      // dialog starts with it. It is 420 until something sets it.
      get { return s_lastWidthImageArea; }
      set
      {
        s_lastWidthImageArea = value;
        NotifyPropertyChanged();
      }
    }

    private ImageViewerControl.ContextMenuTypes _contextMenuTypes = ImageViewerControl.ContextMenuTypes.All;

    public ImageViewerControl.ContextMenuTypes ContextMenuTypes
    {
      get { return _contextMenuTypes; }
      set
      {
        // Always notifies, even for an unchanged value, unlike ResultImage.
        _contextMenuTypes = value;
        NotifyPropertyChanged();
      }
    }

    protected void BaseDefaultMetroWindow_Loaded(object sender, RoutedEventArgs e)
    {
      // Rect.Empty is the initial value, so the first dialog keeps its XAML size and position.
      // After any dialog has closed, its saved bounds are applied.
      if (!s_savedPosition.IsEmpty)
      {
        Left = s_savedPosition.Left;
        Top = s_savedPosition.Top;
        Width = s_savedPosition.Width;
        Height = s_savedPosition.Height;
      }
    }

    /// <summary>
    /// Restore window states on close
    /// Just before the window is unloaded, we persist its data.
    /// It would be a problem because the data could not be recovered anymore, since the interface of the window will be released.
    /// </summary>
    protected void BaseDefaultMetroWindow_Unloaded(object sender, RoutedEventArgs e)
    {
      // Runs on every unload, so the next dialog opens with this dialog's last bounds. Because the
      // field is static, all ImageViewer instances in the process share one remembered bounds.
      s_savedPosition = new Rect(Left, Top, Width, Height);
    }
  }
}
