using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OBNELIN.Marker.ClickAndTeachPlugin.language;
using Prism.Commands;
using Emgu.CV;

namespace OBNELIN.Marker.ClickAndTeachPlugin.ImageViewer
{
    /// <summary>
    /// Interaction logic for ImageViewerControl.xaml
    /// </summary>
    public partial class ImageViewerControl : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private void RaisePropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                var args = new PropertyChangedEventArgs(propertyName);
                PropertyChanged.Invoke(this, args);
            }
        }

        protected bool SetProperty<T>(ref T field, T newValue, [CallerMemberName] string propertyName = null)
        {
            // Equal values raise no PropertyChanged, which keeps two-way bindings from looping.
            if (EqualityComparer<T>.Default.Equals(field, newValue))
            {
                return false;
            }
            field = newValue;
            RaisePropertyChanged(propertyName);
            return true;
        }

        private const double MinimumExtentChange = 1e-06;

        /// <summary>
        /// With GridUnitType.Auto the 40 is not used as a height. The row sizes to its content.
        /// </summary>
        private readonly GridLength _defaultHeight = new GridLength(40, GridUnitType.Auto);

        public ImageViewerControl()
        {
            InitializeComponent();
            // Snapping keeps pixel edges sharp at scale 1.
            zoomImageImg.SnapsToDevicePixels = true;
        }

        #region ZoomEnabled

        /// <summary>
        /// This property is a dependency property representing if the current component is zoomable. 
        /// In Addition to this property, the ZoomFactor will be automatically adjusted once this property was set.
        /// Once it is set to true, the ZoomFactor is automatically adjusted to SatetoFit.
        /// Once it is set to false, the ZoomFactor is set to 100%
        /// </summary>
        public static DependencyProperty IsZoomEnabledProperty = DependencyProperty.Register(
            nameof(IsZoomEnabled), typeof(Boolean), typeof(ImageViewerControl),
            new PropertyMetadata(false, IsZoomEnabledPropertyChanged));

        /// <summary>
        /// Get or set the boolean value whether the current component is zoomable. If true, the ZoomFactor will be automatically adjusted.
        /// </summary>
        public Boolean IsZoomEnabled
        {
            get { return (Boolean)GetValue(IsZoomEnabledProperty); }
            set { SetValue(IsZoomEnabledProperty, value); }
        }

        private static void IsZoomEnabledPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var zoomImage = (ImageViewerControl)d;
            if ((bool)e.NewValue)
            {
                // Turning zoom on starts at the fit-to-view factor.
                zoomImage.ZoomFactor = zoomImage.ExecuteZoomToFit();
            }
            // Also runs when zoom is turned off. That path refits, disables the scroll bars and
            // hides the info row if coordinates are also off.
            zoomImage.OnWindowResizeEvent();
        }

        #endregion


        #region Zoom Factor Interval

        /// <summary>
        /// This property is the dependency property representing the zoom factor interval to increase/decrease the zoom factor.
        /// The format is string, like '*1.2' or '+10'.
        /// If the first char is '*', the current zoom factor will be multiplied by the double after this char.
        /// If the first char is '+', the current zoom factor will be added by the integer value after this char.
        /// </summary>
        public static DependencyProperty ZoomFactorIntervalProperty = DependencyProperty.Register(
            nameof(ZoomFactorInterval), typeof(string), typeof(ImageViewerControl), new PropertyMetadata("*1.2", ZoomFactorIntervalPropertyChanged));

        /// <summary>
        /// Get or set the zoomn factor interval. 
        /// The format is string, like '*1.2' or '+10'.
        /// If the first char is '*', the current zoom factor will be multiplied by the double after this char.
        /// If the first char is '+', the current zoom factor will be added by the integer value after this char.
        /// </summary>
        public string ZoomFactorInterval
        {
            get { return (string)GetValue(ZoomFactorIntervalProperty); }
            set { SetValue(ZoomFactorIntervalProperty, value); }
        }


        private double _zoomFactorFactor = 1.2;
        private bool _zoomFactorIntervalBaseAdd = false;
        private static void ZoomFactorIntervalPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var zoomImage = (ImageViewerControl)sender;
            string zoomInv = (string)e.NewValue;
            // Everything after the first character is parsed with the invariant culture, so "*1.2"
            // gives 1.2 and "+10" gives 10 whatever the UI culture is. An empty string throws from
            // Substring, and a lone "*" or "+" throws from double.Parse.
            zoomImage._zoomFactorFactor = double.Parse(zoomInv.Substring(1),CultureInfo.InvariantCulture);
            // Any prefix other than '+' means multiply, so "x1.5" behaves like "*1.5".
            zoomImage._zoomFactorIntervalBaseAdd = zoomInv.StartsWith("+");
        }

        #endregion


        #region Zoom Factor

        /// <summary>
        /// This property is a dependency property representing the current zoom factor.
        /// </summary>
        public static DependencyProperty ZoomFactorProperty = DependencyProperty.Register(
            nameof(ZoomFactor), typeof(double), typeof(ImageViewerControl), new PropertyMetadata(100.0, ZoomFactorChanged));


        /// <summary>
        /// The smallest zoom factor allowed, i.e. the zoom factor that fits the image into the view.
        /// </summary>
        private double MinimumZoomFactor { get; set; }


        /// <summary>
        /// Get or set the current zoom factor.
        /// </summary>
        public double ZoomFactor
        {
            get { return (double)GetValue(ZoomFactorProperty); }
            set { SetValue(ZoomFactorProperty, value); }
        }

        private static void ZoomFactorChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var zoomImage = (ImageViewerControl)sender;
            // Old and new values are compared after rounding to whole percents. A change from
            // 100.3 to 100.4 is ignored entirely and leaves the transform as it was.
            double origValue = System.Math.Round((double)e.OldValue, 0);
            double newValue = System.Math.Round((double)e.NewValue, 0);
            if (newValue != origValue)
            {
                // The old cursor text refers to the previous scale, so it is cleared.
                zoomImage.ZoomInfoAndMousePosition = string.Empty;

                // With zoom disabled the image is always shown at scale 1 with Uniform stretch, so
                // it fits the view and the requested factor has no visual effect.
                if (!zoomImage.IsZoomEnabled)
                {
                    zoomImage.scrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                    zoomImage.scrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
                    zoomImage.scaleTransform.ScaleY = zoomImage.scaleTransform.ScaleX = 1;
                    zoomImage.zoomImageImg.Stretch = Stretch.Uniform;
                    return;
                }
                newValue = newValue < 1 ? newValue * 100 : newValue;
                zoomImage.scaleTransform.ScaleY = zoomImage.scaleTransform.ScaleX = newValue / 100;
                // Stretch must be None here. Otherwise Uniform stretch would resize the image
                // again on top of the scale transform.
                zoomImage.zoomImageImg.Stretch = Stretch.None;
                if (zoomImage.Image != null)
                {
                    double realWidth = zoomImage.Image.Width * newValue / 100;
                    double realHeight = zoomImage.Image.Height * newValue / 100;
                    double visibilityV = zoomImage.grid.ActualWidth - realWidth;
                    double visibilityH = zoomImage.grid.ActualHeight - realHeight;
                    // A bar is shown when the space left over is smaller than a scroll bar.
                    // Example: a 900-wide grid and a 1000-wide image at 80 % (800) leave 100, so
                    // it is hidden. At 120 % (1200) it is shown.
                    zoomImage.scrollViewer.HorizontalScrollBarVisibility = visibilityV < SystemParameters.ScrollWidth ? ScrollBarVisibility.Visible : ScrollBarVisibility.Hidden;
                    zoomImage.scrollViewer.VerticalScrollBarVisibility = visibilityH < SystemParameters.ScrollHeight ? ScrollBarVisibility.Visible : ScrollBarVisibility.Hidden;
                }
            }
        }

        #endregion


        #region Can show the color info for the pixel currently under the mouse
        public static DependencyProperty ColorInfoEnabledProperty = DependencyProperty.Register(nameof(IsColorInfoEnabled), typeof(bool), typeof(ImageViewerControl), new PropertyMetadata(false, ColorInfoEnabledPropertyChangedEvent));

        public bool IsColorInfoEnabled
        {
            get { return (bool)GetValue(ColorInfoEnabledProperty); }
            set
            {
                SetValue(ColorInfoEnabledProperty, value);
                // Raised by hand because the binding listens through INotifyPropertyChanged. A
                // change made directly through SetValue does not raise it.
                RaisePropertyChanged(nameof(IsColorInfoEnabled));
            }
        }

        private static void ColorInfoEnabledPropertyChangedEvent(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        private bool _isColorInfoGrayChecked = true;
        public bool IsCheckedColorInfoGray
        {
            get { return _isColorInfoGrayChecked; }
            set
            {
                SetProperty(ref _isColorInfoGrayChecked, value);
                // Gray and RGB exclude each other. Setting one writes the opposite into the
                // other's field and raises its change.
                _isColorInfoRGBChecked = !value;
                RaisePropertyChanged(nameof(IsCheckedColorInfoRGB));
            }
        }

        private bool _isColorInfoRGBChecked = false;
        public bool IsCheckedColorInfoRGB
        {
            get { return _isColorInfoRGBChecked; }
            set
            {
                SetProperty(ref _isColorInfoRGBChecked, value);
                _isColorInfoGrayChecked = !value;
                RaisePropertyChanged(nameof(IsCheckedColorInfoGray));
            }
        }


        #endregion

        #region show context menu

        #region Show Context Menu

        /// <summary>
        /// Bit flags that can be combined. ColorGray and ColorRGB only show up when Color is also
        /// set, as the ShowContextMenuColorGray and ShowContextMenuColorRGB getters require both
        /// bits.
        /// </summary>
        [Flags]
        public enum ContextMenuTypes
        {
            None = 0,
            Copy = 1,
            Coordinate = 2,
            Color = 4,
            ColorGray = 8,//color must be has
            ColorRGB = 16,//color must be has
            Histogram = 32,
            Save = 64,
            All = Copy | Coordinate | Color | ColorGray | ColorRGB | Histogram | Save,
            AllNoCoordinate = Copy | Color | ColorGray | ColorRGB | Histogram | Save,
        }

        /// <summary>
        /// This is a dependency property. result is of type EnumEnabledContextMenu which contains flags of Copy and Coordinates.
        /// Enabling Copy also adds the option to save. 
        /// Coordinates enables the user to see the coordinates of the pointer on the zoomed image.
        /// </summary>
        public static DependencyProperty ContextMenuEnabledProperty = DependencyProperty.Register(nameof(EnableContextMenuFor), typeof(ContextMenuTypes), typeof(ImageViewerControl), new PropertyMetadata(ContextMenuTypes.All, ContextMenuTypesPropertyChanged));

        /// <summary>
        /// Indicates if the context menu is avalible for this control. 
        /// Context Menu includes 'Save', 'Copy' and if enabled 'Coordinate'
        /// </summary>
        public ContextMenuTypes EnableContextMenuFor
        {
            get { return (ContextMenuTypes)GetValue(ContextMenuEnabledProperty); }
            set { SetValue(ContextMenuEnabledProperty, value); }
        }

        private static void ContextMenuTypesPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var zoomImage = (ImageViewerControl)sender;
            zoomImage.RaisePropertyChanged(nameof(EnableContextMenuFor));
            zoomImage.RaisePropertyChanged(nameof(ShowContextMenu));
            zoomImage.RaisePropertyChanged(nameof(ShowContextMenuSave));
            zoomImage.RaisePropertyChanged(nameof(ShowContextMenuCopy));
            zoomImage.RaisePropertyChanged(nameof(ShowContextMenuHistogram));
            zoomImage.RaisePropertyChanged(nameof(ShowContextMenuCoordinate));
            zoomImage.RaisePropertyChanged(nameof(ShowContextMenuColor));
            zoomImage.RaisePropertyChanged(nameof(ShowContextMenuColorGray));
            zoomImage.RaisePropertyChanged(nameof(ShowContextMenuColorRGB));
            // When the colour menu is visible, the mode is reset to gray on every flag change.
            if(zoomImage.ShowContextMenuColor==Visibility.Visible)
            {
                zoomImage.IsCheckedColorInfoGray = true;
            }
        }

        #region Helper Functions for show context menu

        /// <summary>
        /// Indicates Visibility of the context menu. Context menu contains 'Save', 'Copy' and if enabled 'Coordinate'.
        /// </summary>
        public Visibility ShowContextMenu
        {
            get
            {
                if (EnableContextMenuFor == ContextMenuTypes.None) return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }

        /// <summary>
        /// Indicates visibility of the 'Save' in Context menu.
        /// </summary>
        public Visibility ShowContextMenuSave
        {
            get
            {
                if ((EnableContextMenuFor & ContextMenuTypes.Save) == 0) return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }
        /// <summary>
        /// Indicates visibility of the 'Copy' in Context menu.
        /// </summary>
        public Visibility ShowContextMenuCopy
        {
            get
            {
                if ((EnableContextMenuFor & ContextMenuTypes.Copy) == 0) return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }
        public Visibility ShowContextMenuHistogram
        {
            get
            {
                if ((EnableContextMenuFor & ContextMenuTypes.Histogram) == 0) return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }

        /// <summary>
        /// Indicates visibility of the 'Coordinate' in Context menu.
        /// </summary>
        public Visibility ShowContextMenuCoordinate
        {
            get
            {
                if ((EnableContextMenuFor & ContextMenuTypes.Coordinate) == 0) return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }
        /// <summary>
        /// Indicates visibility of the 'Color' in Context menu.
        /// </summary>
        public Visibility ShowContextMenuColor
        {
            get
            {
                if ((EnableContextMenuFor & ContextMenuTypes.Color) == 0) return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }
        /// <summary>
        /// Indicates visibility of the 'Color-Gry' in Context menu.
        /// </summary>
        public Visibility ShowContextMenuColorGray
        {
            get
            {
                if ((EnableContextMenuFor & ContextMenuTypes.Color) == 0
                  || (EnableContextMenuFor & ContextMenuTypes.ColorGray) == 0) return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }
        /// <summary>
        /// Indicates visibility of the 'Color-RGB' in Context menu.
        /// </summary>
        public Visibility ShowContextMenuColorRGB
        {
            get
            {
                if ((EnableContextMenuFor & ContextMenuTypes.Color) == 0
                  || (EnableContextMenuFor & ContextMenuTypes.ColorRGB) == 0) return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }

        #endregion

        #endregion

        #endregion

        #region Show Position Column

        public static DependencyProperty ZoomCoordinateEnabledProperty = DependencyProperty.Register(
            nameof(ZoomCoordinateEnabled), typeof(Boolean), typeof(ImageViewerControl),
            new PropertyMetadata(false, ZoomCoordinateEnabledPropertyChanged));

        public Boolean ZoomCoordinateEnabled
        {
            get { return (Boolean)GetValue(ZoomCoordinateEnabledProperty); }
            set { SetValue(ZoomCoordinateEnabledProperty, value); }
        }

        public static DependencyProperty ZoomInfoProperty = DependencyProperty.Register(
            nameof(ZoomInfo), typeof(string), typeof(ImageViewerControl), new PropertyMetadata());

        public string ZoomInfo
        {
            get { return (string)GetValue(ZoomInfoProperty); }
            private set { SetValue(ZoomInfoProperty, value); }
        }

        private static void ZoomCoordinateEnabledPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var zoomImage = (ImageViewerControl)sender;
            bool newValue = (bool)e.NewValue;
            zoomImage.ZoomInfoVisibility = newValue ? Visibility.Visible : Visibility.Collapsed;
            // Turning coordinates off also turns colour info off, since both share the info row.
            if (!newValue && zoomImage.IsColorInfoEnabled)
            {
                zoomImage.IsColorInfoEnabled = newValue;
            }
            zoomImage.OnWindowResizeEvent();
        }

        /// <summary>
        /// The world option is enabled only with coordinates on and a handler attached.
        /// </summary>
        public bool IsWorldCoordinatesEnabled => ZoomCoordinateEnabled && CursorPositionInfo != null;

        private bool _isWorldCoordinates = true;
        public bool IsWorldCoordinates
        {
            get { return _isWorldCoordinates; }
            set
            {
                SetProperty(ref _isWorldCoordinates, value);
                // IsPixelCoordinates is derived from IsWorldCoordinates, so its binding needs its
                // own notification.
                RaisePropertyChanged(nameof(IsPixelCoordinates));
            }
        }

        public bool IsPixelCoordinates
        {
            get => !IsWorldCoordinates;
            set { IsWorldCoordinates = !value; }
        }

        #endregion

        #region Image Property

        /// <summary>
        /// This property can be set by passing either a BitmapImage, BitmapSourece or FilePath.
        /// </summary>
        public object Source
        {
            get { return (object)GetValue(ItemSourceProperty); }
            set { SetValue(ItemSourceProperty, value); }
        }

        /// <summary>
        /// This is a dependency property.
        /// This property allows the user to set the source of the image using instance of type BitmapImage, BitmapSource or a FilePath String.
        /// </summary>
        public static DependencyProperty ItemSourceProperty =
            DependencyProperty.Register(nameof(Source), typeof(object), typeof(ImageViewerControl),
            new PropertyMetadata(null, SourcePropertyChanged));


        public BitmapSource Image { get; private set; }

        /// <summary>
        /// Handles changes to DependencyProperty SourceProperty
        /// resets zoom to 100%, renders the image, adds context menu to image 
        /// </summary>
        private static void SourcePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var sender = (ImageViewerControl)d;
            var imageSource = e.NewValue;
            // The old size must be read before Image is cleared. It is used below to decide
            // whether the zoom is re-fitted.
            var originalSize = new Size(sender.Image?.Width ?? 0, sender.Image?.Height ?? 0);
            sender.Image = null;
            if (imageSource != null)
            {
                // first find the source type and initialize _sourcBitmapImage variable
                var type = e.NewValue.GetType();
                // if of type string
                if (type == typeof(string))
                {
                    // file path, check if exist, read.
                    var file = new FileInfo(e.NewValue.ToString());
                    // A path to a missing file leaves Image null. The view is then emptied and
                    // Save is disabled.
                    if (file.Exists)
                    {
                        // make a new bitmap image
                        sender.Image = new BitmapImage(new Uri(file.FullName));
                    }
                }
                else if (imageSource is BitmapSource)
                {
                    // bitmap source
                    sender.Image = (BitmapSource)imageSource;
                }
            }
            var newSize = new Size(sender.Image?.Width ?? 0, sender.Image?.Height ?? 0);
            sender.zoomImageImg.Source = sender.Image;
            sender.btnSave.IsEnabled = sender.Image != null;

            // Called for its side effect of updating MinimumZoomFactor for the new image. The zoom
            // factor itself is only re-fitted when the image size changed or zoom is disabled.
            sender.ExecuteZoomToFit();
            // A new image of the same size keeps the current zoom and scroll position.
            sender.OnWindowResizeEvent(newSize != originalSize);
        }
        #endregion

        #region Buttons Property

        public object ZoomInSymbol
        {
            get { return (object)GetValue(ZoomInSymbolProperty); }
            set { SetValue(ZoomInSymbolProperty, value); }
        }

        /// <summary>
        /// This is a dependency property representing the Symbol for the button 'Zoom In'.
        /// This property should be set by passing the Symbol control or as a string of the name of the symbol.
        /// .i.e. ZoomInSymbol = "Fullscreen" will make and assign Symbol control with that name.
        /// </summary>
        public static DependencyProperty ZoomInSymbolProperty = DependencyProperty.Register(
            nameof(ZoomInSymbol), typeof(object), typeof(ImageViewerControl), new PropertyMetadata("+", ZoomInSymbolChanged));

        public object ZoomOutSymbol
        {
            get { return (object)GetValue(ZoomOutSymbolProperty); }
            set { SetValue(ZoomOutSymbolProperty, value); }
        }

        /// <summary>
        /// This is a dependency property representing the Symbol for the button 'Zoom Out'.
        /// This property should be set by passing the Symbol control or as a string of the name of the symbol.
        /// .i.e. ZoomInSymbol = Symbol.Fullscreen will make and assign Symbol control with that name.
        /// </summary>
        public static DependencyProperty ZoomOutSymbolProperty = DependencyProperty.Register(
            nameof(ZoomOutSymbol), typeof(object), typeof(ImageViewerControl), new PropertyMetadata("\uE71F", ZoomOutSymbolChanged));

        public object ZoomFitSymbol
        {
            get { return (object)GetValue(ZoomFitSymbolProperty); }
            set { SetValue(ZoomFitSymbolProperty, value); }
        }

        /// <summary>
        /// This is a dependency property representing the Symbol for the button 'Zoom Fit'.
        /// This property should be set by passing the Symbol control or as a string of the name of the symbol.
        /// .i.e. ZoomInSymbol = Symbol.Fullscreen will make and assign Symbol control with that name.
        /// </summary>
        public static DependencyProperty ZoomFitSymbolProperty = DependencyProperty.Register(
            nameof(ZoomFitSymbol), typeof(object), typeof(ImageViewerControl), new PropertyMetadata("\uE740", ZoomFitSymbolChanged));

        public object ZoomRestSymbol
        {
            get { return (object)GetValue(ZoomRestSymbolProperty); }
            set { SetValue(ZoomRestSymbolProperty, value); }
        }

        /// <summary>
        /// This is a dependency property representing the Symbol for the button 'Zoom Rest'.
        /// This property should be set by passing the Symbol control or as a string of the name of the symbol.
        /// .i.e. ZoomInSymbol = Symbol.Fullscreen will make and assign Symbol control with that name.
        /// </summary>
        public static DependencyProperty ZoomRestSymbolProperty = DependencyProperty.Register(
            nameof(ZoomRestSymbol), typeof(object), typeof(ImageViewerControl), new PropertyMetadata("\uE73F", ZoomRestSymbolChanged));


        public object SaveSymbol
        {
            get { return (object)GetValue(SaveSymbolProperty); }
            set { SetValue(SaveSymbolProperty, value); }
        }

        /// <summary>
        /// This is a dependency property representing the Symbol for the button 'Save'.
        /// This property should be set by passing the Symbol control or as a string of the name of the symbol.
        /// .i.e. ZoomInSymbol = Symbol.Fullscreen will make and assign Symbol control with that name.
        /// </summary>
        public static DependencyProperty SaveSymbolProperty = DependencyProperty.Register(
            nameof(SaveSymbol), typeof(object), typeof(ImageViewerControl), new PropertyMetadata("\uE74E", SaveSymbolChanged));


        /// <summary>
        /// Handles changes to DependencyProperty ZoomInSymbolProperty
        /// </summary>
        private static void ZoomInSymbolChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var sender = (ImageViewerControl)d;
            sender.btnZoomIn.Content = e.NewValue;
            sender.btnZoomIn.Visibility = Visibility.Visible;
            sender.OnWindowResizeEvent();
        }

        /// <summary>
        /// Handles changes to DependencyProperty ZoomOutSymbolProperty
        /// </summary>
        private static void ZoomOutSymbolChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var sender = (ImageViewerControl)d;
            sender.btnZoomOut.Content = e.NewValue;
            sender.btnZoomOut.Visibility = Visibility.Visible;
            sender.OnWindowResizeEvent();
        }

        /// <summary>
        /// Handles changes to DependencyProperty ZoomFitSymbolProperty
        /// </summary>
        private static void ZoomFitSymbolChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var sender = (ImageViewerControl)d;
            sender.btnZoomFit.Content = e.NewValue;
            sender.btnZoomFit.Visibility = Visibility.Visible;
            sender.OnWindowResizeEvent();
        }

        /// <summary>
        /// Handles changes to DependencyProperty ZoomRestSymbolProperty
        /// </summary>
        private static void ZoomRestSymbolChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var sender = (ImageViewerControl)d;
            sender.btnZoomReset.Content = e.NewValue;
            sender.btnZoomReset.Visibility = Visibility.Visible;
            sender.OnWindowResizeEvent();
        }


        /// <summary>
        /// Handles changes to DependencyProperty SaveSymbolProperty
        /// </summary>
        private static void SaveSymbolChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var sender = (ImageViewerControl)d;
            sender.btnSave.Content = e.NewValue;
            sender.btnSave.Visibility = Visibility.Visible;
            sender.OnWindowResizeEvent();
        }

        #endregion

        #region Zoom Info Bar

        /// <summary>
        /// By default, the visibility is set to Visibility.Visible;
        /// Accepted Values are Visibility.Visible and Visibility.collapsed
        /// </summary>
        private Visibility _zoomInfoVisibility = Visibility.Visible;


        /// <summary>
        /// The (zoom) info bar could be hidden when this flag is set to Visibility.Collapsed.
        /// </summary>
        public Visibility ZoomInfoVisibility
        {
            get { return _zoomInfoVisibility; }
            set
            {
                SetProperty(ref _zoomInfoVisibility, value);
            }
        }
        #endregion


        #region Image Rect Property

        /// <summary>
        /// This is a dependency property.
        /// This property represents the Float values of the image. 
        /// This returns the value of X and Y co-ordinates of the image where the point of intersection is highest left corner of the control 
        /// and height and width is of the Image.
        /// </summary>
        public Rect ImageRect
        {
            get { return (Rect)GetValue(ImageRectProperty); }
            set { SetValue(ImageRectProperty, value); }
        }

        public static DependencyProperty ImageRectProperty =
            DependencyProperty.Register(nameof(ImageRect), typeof(System.Windows.Rect), typeof(ImageViewerControl),
            new PropertyMetadata(default(System.Windows.Rect), ImageRectPropertyChanged));

        /// <summary>
        /// Handles changes to DependencyProperty ImageRectProperty
        /// </summary>
        private static void ImageRectPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        #endregion


        #region Mouse Move / Info

        public delegate string CursorPositionInfoHandler(object sender, Point pointInPixel, Color? colorOfPixel);
        public event CursorPositionInfoHandler CursorPositionInfo;

        private string _zoomInfoAndMousePosition;
        public string ZoomInfoAndMousePosition
        {
            get { return _zoomInfoAndMousePosition; }
            private set
            {
                SetProperty(ref _zoomInfoAndMousePosition, value);
                // Mirrored into ZoomInfo, which the info bar binds to.
                ZoomInfo = value;
            }
        }
        #endregion


        #region Zoom Zoom Out and Zoom to Fit

        private void ZoomInClick(object sender, RoutedEventArgs e)
        {
            ExecuteIncreaseOrDescreaseCommand(1);
        }

        private void ZoomOutClick(object sender, RoutedEventArgs e)
        {
            ExecuteIncreaseOrDescreaseCommand(-1);
        }

        private void ResetClick(object sender, RoutedEventArgs e)
        {
            SetZoom(100);
        }

        private void ZoomFitClick(object sender, RoutedEventArgs e)
        {
            ZoomFactor = ExecuteZoomToFit();
        }
        #endregion



        #region Image Zoom

        /// <summary>
        /// Contains coordinates of last notified mouse position.
        /// </summary>
        private Nullable<Point> _mousePositionInImage;

        /// <summary>
        /// Contains coordinates of last notified mouse position.
        /// </summary>
        private Nullable<Point> _mousePositionInScrollBlock;


        private void ZoomImageClick(object sender, MouseWheelEventArgs e)
        {
            if (IsZoomEnabled)
            {
                // Remembered for ScrollViewer_OnScrollChanged. When the extent changes after this
                // zoom, the point under the mouse is kept in place. The value is consumed once
                // there.
                _mousePositionInImage = Mouse.GetPosition(zoomImageImg);
                Point centerPoint = ImagePosition;
                // The view centre is stored as an anchor for when no mouse anchor is available.
                _mousePositionInScrollBlock = TranslatePoint(centerPoint, zoomImageImg);
                ExecuteIncreaseOrDescreaseCommand((e.Delta > 0) ? 1 : -1);
                // Handled so the ScrollViewer does not also scroll on the same wheel turn.
                e.Handled = true;
            }
            else
            {
                // With zoom off, stale anchors are dropped so a later extent change does not
                // scroll to them.
                _mousePositionInImage = null;
                _mousePositionInScrollBlock = null;
            }
        }

        private void Image_OnMouseMove(object sender, MouseEventArgs e)
        {
            if (Image is null)
            {
                return;
            }
            Point position = e.GetPosition(zoomImageImg);
            Point pointInPixel = position;
            // One ratio serves both axes. This holds because the image keeps its aspect ratio.
            // Example: shown 500 wide for a 1000-pixel image gives a ratio of 0.5, so position
            // (100, 50) maps to pixel (200, 100).
            double ratioX = zoomImageImg.ActualWidth / Image.PixelWidth;
            pointInPixel.X = pointInPixel.X / ratioX;
            pointInPixel.Y = pointInPixel.Y / ratioX;

            var currentImageSource = (BitmapSource)zoomImageImg.Source;
            string colorInfo = string.Empty;
            Color? colorOfPixel = null;
            // World coordinates need a CursorPositionInfo handler. Without one the display falls
            // back to pixel mode, and the menu's enabled state is refreshed.
            if (CursorPositionInfo == null &&IsWorldCoordinates)
            {
                IsPixelCoordinates=true;
                RaisePropertyChanged(nameof(IsWorldCoordinatesEnabled));
            }
            // The ColorGray flag gates colour info even when RGB is chosen.
            if (IsColorInfoEnabled&&(EnableContextMenuFor & ContextMenuTypes.ColorGray) != 0)
            {
				// Outside the bitmap the lookup returns white, not an error.
				colorOfPixel = GetColorOnMousePosition(currentImageSource,(int) pointInPixel.X,(int) pointInPixel.Y);
				if (IsCheckedColorInfoGray)
                {
                    // Integer average of the three channels, so (10 + 20 + 31) / 3 = 20.
                    var gray = string.Format("{0:F0}", ((colorOfPixel.Value.R) + (colorOfPixel.Value.G) + (colorOfPixel.Value.B)) / 3);
                    colorInfo = Environment.NewLine + Resource.GreyScale + gray;
                }
                else if((EnableContextMenuFor & ContextMenuTypes.ColorRGB) != 0)
                {
                    var r = colorOfPixel.Value.R;
                    var g = colorOfPixel.Value.G;
                    var b = colorOfPixel.Value.B;

                    colorInfo = $"{Environment.NewLine}{Resource.RGB}(" + r + "," + g + "," + b + ")";
                }
            }

            if (CursorPositionInfo != null && IsWorldCoordinates)
            {
                // The handler's text comes first and the colour line is appended after it.
                ZoomInfoAndMousePosition = CursorPositionInfo.Invoke(this, pointInPixel, colorOfPixel) + colorInfo;
            }
            else if (IsPixelCoordinates)
            {
                ZoomInfoAndMousePosition = string.Format(Resource.CorPixel, pointInPixel.X, pointInPixel.Y) + colorInfo;
            }
        }


        public static string GetZoomInfoText(Point ptWorld)
        {
            // The input is divided by 1000 before formatting, so 12500 is shown as 12.5.
            return string.Format(Resource.CorMm, ptWorld.X / 1000, ptWorld.Y / 1000);
        }

        #endregion

        #region Pan
        Point _start, _end;

        private void ZoomImage_MouseDown(object sender, MouseButtonEventArgs e)
        {
            _start = e.GetPosition(this);
        }

        private void ZoomImage_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Only a release over the image pans. A press elsewhere still sets _start.
            if (IsZoomEnabled && e.Source is System.Windows.Controls.Image)
            {
                _end = e.GetPosition(this);
                Vector delta = _start - _end;

                Trace.WriteLine(string.Format(Resource.MouseDiff, delta.X, delta.Y));

                // The scroll offset is moved relatively by the drag distance scaled by zoom.
                // Example: a 50-unit drag at 200 % moves the offset by 100.
                scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset + delta.Y * ZoomFactor / 100);
                scrollViewer.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset + delta.X * ZoomFactor / 100);
            }
        }
        #endregion

        #region WindowResize Event Handler
        //Ensures that the Zoom To Fit button is always selected if the window/control is resized

        private void ZoomImage_OnLoaded(object sender, RoutedEventArgs e)
        {
            if (IsZoomEnabled)
            {
                ZoomFactor = ExecuteZoomToFit();
            }
            OnWindowResizeEvent();
        }

        private void ZoomImage_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
			// Only width changes count, compared as whole units, so height changes and sub-unit
			// jitter do not trigger a refit.
			if ((int) e.PreviousSize.Width != (int) e.NewSize.Width)
            {
				e.Handled = true;
				OnWindowResizeEvent();
            }
		}

		#endregion

		#region Compute GET Method

		/// <summary>
		/// Returns the position of the image as per the cetner point of the scroll viewer block
		/// </summary>
		private Point ImagePosition
        {
            get
            {
                return new Point(scrollViewer.ViewportWidth / 2, scrollViewer.ViewportHeight / 2);
            }
        }

        /// <summary>
        /// Returns a bounding box of the image as per the scroll view block
        /// </summary>
        private Rect ViewportRect
        {
            get
            {
                // Dividing by the extent/image ratio turns scroll offsets and the viewer size into
                // image units.
                var zoomFactor = scrollViewer.ExtentWidth / zoomImageImg.ActualWidth;
                var zoomFactorHeight = scrollViewer.ExtentHeight / zoomImageImg.ActualHeight;
                var topLeft = new Point()
                {
                    X = scrollViewer.HorizontalOffset / zoomFactor,
                    Y = scrollViewer.VerticalOffset / zoomFactorHeight,
                };
                var size = new Size(
                    scrollViewer.ActualWidth / zoomFactor,
                    scrollViewer.ActualHeight / zoomFactorHeight
                );
                var viewportRect = new Rect(topLeft, size);
                return viewportRect;
            }
        }

        /// <summary>
        /// Computes and returns the center point 
        /// </summary>
        /// <param name="targetBefore">The center point of the scroll view block</param>
        /// <returns>Returns X and Y of the Target that needs to be set as the Centre Point.</returns>
        public Point CenterPoint(Point targetBefore)
        {
            Point centerOfViewportInContentSpace = ImagePosition;
            // Translated into image coordinates so it can be compared with targetBefore.
            Point centerOfViewportInImageSpace = scrollViewer.TranslatePoint(centerOfViewportInContentSpace, zoomImageImg);

            double xMove = centerOfViewportInImageSpace.X - targetBefore.X;
            double yMove = centerOfViewportInImageSpace.Y - targetBefore.Y;

            double xChange = scrollViewer.ExtentWidth / zoomImageImg.ActualWidth;
            double yChange = scrollViewer.ExtentHeight / zoomImageImg.ActualHeight;

            // Shifts the offset by the distance from the view centre to the target, converted to
            // scroll units, so the target ends up centred.
            var x = scrollViewer.HorizontalOffset - (xMove * xChange);
            var y = scrollViewer.VerticalOffset - (yMove * yChange);
            // NaN appears while the image has no size. The image-space centre is returned instead.
            if (Double.IsNaN(x) || Double.IsNaN(y)) return centerOfViewportInImageSpace;
            return new Point(x, y);
        }

        #endregion






        #region Scroll Changed
        //Updates only when the number of pixels changes instead of each pixel on addition of scale.
        private void ScrollViewer_OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Plain scrolling does not change the extent. Only zoom-driven extent changes go on to
            // re-anchor the view.
            if (Math.Abs(e.ExtentHeightChange) <= MinimumExtentChange && Math.Abs(e.ExtentWidthChange) <= MinimumExtentChange)
            {
                return;
            }
            Nullable<Point> mousePositionInScrollBlock;
            Nullable<Point> mousePositionInImage = new Nullable<Point>();
            mousePositionInScrollBlock = new Nullable<Point>();
            // There are two anchors. The wheel anchor is the mouse point, taken once and then
            // cleared. Otherwise the stored view centre is used, if there is one.
            if (!_mousePositionInImage.HasValue)
            {
                if (!_mousePositionInScrollBlock.HasValue)
                {
                    return;
                }
                Point centerPoint = ImagePosition;
                Point targetPositionAsPerZoomFactor = scrollViewer.TranslatePoint(centerPoint, zoomImageImg);
                mousePositionInImage = new Nullable<Point>(targetPositionAsPerZoomFactor);
                mousePositionInScrollBlock = _mousePositionInScrollBlock;

            }
            else
            {
                mousePositionInScrollBlock = _mousePositionInImage;
                Point currentMousePosition = Mouse.GetPosition(zoomImageImg);
                mousePositionInImage = new Nullable<Point>(currentMousePosition);
                _mousePositionInImage = null;
            }
            if (mousePositionInScrollBlock.HasValue)
            {
                double xMove = mousePositionInImage.Value.X - mousePositionInScrollBlock.Value.X;
                double yMove = mousePositionInImage.Value.Y - mousePositionInScrollBlock.Value.Y;

                // The extent-to-image-width ratio converts a movement in image units into scroll
                // offset units.
                double xChange = e.ExtentWidth / zoomImageImg.ActualWidth;
                double yChange = e.ExtentHeight / zoomImageImg.ActualHeight;

                double horizontalOffSet = scrollViewer.HorizontalOffset - (xMove * xChange);
                double verticalOffSet = scrollViewer.VerticalOffset - (yMove * yChange);
                // The ratio is NaN when the image has no size yet. Scrolling is then skipped.
                if (double.IsNaN(horizontalOffSet) || double.IsNaN(verticalOffSet)) return;
                scrollViewer.ScrollToHorizontalOffset(horizontalOffSet);
                scrollViewer.ScrollToVerticalOffset(verticalOffSet);
            }
        }
        #endregion


        #region Helper Functions for button click

        /// <summary>
        /// Increase or decrease the zoom factor
        /// </summary>
        ///<param name="direction">Takes int. Should pass 1 to increase and -1 to decrease the zoom</param>
        /// <remarks>
        /// 放大的应该是10的倍数，以：+10方式放大
        /// 但随后需要*1.2方式处理,此时开始可能会变成放大1.2倍+1（不是整数）
        /// 避免后续放大不是整数
        /// </remarks>
        private void ExecuteIncreaseOrDescreaseCommand(int direction)
        {
            // The step starts from the applied scale transform rather than ZoomFactor, rounded to
            // a whole percent. With "*1.2" the steps run 100 -> 120 -> 144, and zooming out from
            // 144 gives 120. With "+10", 100 -> 110.
            double zoomFactor = Math.Round(scaleTransform.ScaleX * 100,0);
            var para = _zoomFactorFactor;
            if (_zoomFactorIntervalBaseAdd)
            {
                if (direction > 0)
                {
                    // In add mode the step is truncated to an integer, so "+7.9" steps by 7.
                    zoomFactor += (int)para;
                }
                else
                {
                    zoomFactor -= (int)para;
                }
            }
            else
            {
                if (direction > 0)
                {
                    zoomFactor *= para;
                }
                else
                {
                    zoomFactor /= para;
                }
            }

            // A subtraction can go below zero, so the value is clamped at 0 first. SetZoom then
            // raises it to MinimumZoomFactor.
            zoomFactor = Math.Max(0, zoomFactor);
            zoomFactor = Math.Round(zoomFactor, 0);
            SetZoom(zoomFactor);

        }

        /// <summary>
        /// Computes the zoom factor that fits the image, stores it as the minimum zoom factor and returns it.
        /// </summary>
        private double ExecuteZoomToFit()
        {
            // Reset first so that with no image the fit result, and the minimum, is 100 %.
            MinimumZoomFactor = 100;
            //fit将图像按比例放大/缩小至最大，再尝试确定此时显示区域是否有滚动条
            if (Image == null)
            {
                return MinimumZoomFactor;
            }
			//bug SB-473 says 18 instead of 10 in order to fit all components
			double widthOfScrollView = scrollViewer.ActualWidth - 18;
            double heightOfScrollView = scrollViewer.ActualHeight - 18;
            // The first attempt reserves room for scroll bars. Example: a viewer of 818x618 gives
            // 800x600. With a scroll width of 17 and a 1600x1200 image, 783/1600 = 0.489 and
            // 583/1200 = 0.486, so 0.486 is used.
            double zoom1 = (widthOfScrollView - SystemParameters.ScrollWidth) / Image.Width;
            double zoomFactorHeight = (heightOfScrollView - SystemParameters.ScrollHeight) / Image.Height;
            var zoomFactor = Math.Min(zoom1, zoomFactorHeight);
            double widthOfViewport = Image.Width * zoomFactor;
            double heightOfViewport = Image.Height * zoomFactor;
            double visibilityV = scrollViewer.ActualWidth - widthOfViewport;
            double visibilityH = scrollViewer.ActualHeight - heightOfViewport;
            // If the fitted image leaves more than a scroll bar's width free on both axes (818 -
            // 777.6 = 40.4 and 618 - 583 = 35 in the example), no bars will appear. The fit is
            // then recomputed without the reservation, giving 800/1600 = 600/1200 = 0.5, which
            // returns 50.
            if (visibilityV > SystemParameters.ScrollWidth && visibilityH > SystemParameters.ScrollHeight)
            {
                zoom1 = widthOfScrollView / Image.Width;
                zoomFactorHeight = heightOfScrollView / Image.Height;
                zoomFactor = Math.Min(zoom1, zoomFactorHeight);
            }
            // Stored and returned as a percent, the unit ZoomFactor uses.
            MinimumZoomFactor = zoomFactor * 100;
            return MinimumZoomFactor;
        }

        /// <summary>
        /// Takes double as Zoom Factor and sets the attribute.
        /// </summary>
        /// <param name="zoomFactor">Pass the dooubales zoom factor you want to set to the current zoon factor.</param>
        private void SetZoom(double zoomFactor)
        {
            // Values below 1 are read as a fraction, so 0.5 becomes 50 (%).
            if (zoomFactor < 1)
            {
                zoomFactor *= 100;
            }
            // MinimumZoomFactor is the last fit-to-view result, so zooming out never goes past
            // "fit". It stays 100 until ExecuteZoomToFit has run.
            if (zoomFactor < MinimumZoomFactor)
            {
                zoomFactor = MinimumZoomFactor;
            }
            // The info text still describes the old scale, so it is cleared before the new factor
            // is applied.
            ZoomInfoAndMousePosition = string.Empty;
            ZoomFactor = zoomFactor;
        }

        private void OnWindowResizeEvent(bool forceFitZoom = false)
        {
            SetExpanderHeightOnClick();
            //Toggle Buttons -> Enable or disable them based on whether the zoom is enabled
            if (!IsZoomEnabled)
            {
                // Without zoom, every resize refits the image and keeps the scroll bars disabled.
                ZoomFactor = ExecuteZoomToFit();
                scrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                scrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            }
            else if (forceFitZoom)
            {
                ZoomFactor = ExecuteZoomToFit();
            }

            // TransformToAncestor needs a laid-out visual, so ImageRect is only updated once the
            // control has a height.
            if (this.ActualHeight > 0)
            {
                Point p1 = zoomImageImg.TransformToAncestor(this).Transform(new Point(0, 0));
                Point p2 = zoomImageImg.TransformToAncestor(this).Transform(
                    new Point(zoomImageImg.ActualWidth, zoomImageImg.ActualHeight));
                ImageRect = new Rect(p1, p2);
            }
        }

        #endregion

        #region Save and Copy and Histogram
        private static bool SaveImageSource(BitmapSource imageSource)
        {
            var filter = Resource.File_Extension;

            // Configure save file dialog box
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog() { Filter = filter };

            // Show save file dialog box
            if (dlg.ShowDialog() ?? false)
            {
                var file = new FileInfo(dlg.FileName);
                // FilterIndex is 1-based. Index 1 saves PNG and every other choice saves JPEG,
                // whatever extension was typed.
                if (dlg.FilterIndex == 1)
                {
                    // A name without an extension gets one added to match the chosen encoder.
                    if (string.IsNullOrEmpty(file.Extension))
                    {
                        file = new FileInfo(file.FullName + Resource.Png);
                    }

                    PngBitmapEncoder pngEncoder = new PngBitmapEncoder();
                    pngEncoder.Frames.Add(BitmapFrame.Create(imageSource));
                    // FileMode.Create overwrites an existing file.
                    using (var stream = new FileStream(file.FullName, FileMode.Create))
                    {
                        pngEncoder.Save(stream);
                    }
                }
                else
                {
                    if (string.IsNullOrEmpty(file.Extension))
                    {
                        file = new FileInfo(file.FullName + Resource.Jpg);
                    }
                    JpegBitmapEncoder jpgEncoder = new JpegBitmapEncoder();
                    jpgEncoder.Frames.Add(BitmapFrame.Create(imageSource));
                    using (var stream = new FileStream(file.FullName, FileMode.Create))
                    {
                        jpgEncoder.Save(stream);
                    }
                }
                return true;
            }
            return false;
        }

        private void SaveButtonClick(object sender, RoutedEventArgs e)
        {
            SaveImageSource(Image);
        }

        #endregion
        #region Ensure this point visible

        /// <summary>
        /// Scrolls only when zoom is on, the point lies inside ImageRect and the point is outside
        /// the visible part. Otherwise nothing moves.
        /// </summary>
        internal void EnsureVisible(System.Windows.Point pointInPixel)
        {
            if (IsZoomEnabled)
            {
                var rect = ImageRect;
                if (rect.Contains(pointInPixel))
                {
                    if (!ViewportRect.Contains(pointInPixel))
                    {
                        var setPoint = CenterPoint(pointInPixel);
                        scrollViewer.ScrollToHorizontalOffset(setPoint.X);
                        scrollViewer.ScrollToVerticalOffset(setPoint.Y);
                    }
                }
            }
        }

        #endregion


        /// <summary>
        /// Shows the info row only when zooming or coordinates are enabled.
        /// </summary>
        private void SetExpanderHeightOnClick()
        {
            if (!this.IsZoomEnabled && !this.ZoomCoordinateEnabled)
            {
                // Height 0 hides the info row when neither zoom nor coordinates need it.
                this._gridHeight.Height = new GridLength(0);
            }
            else
            {
                this._gridHeight.Height = _defaultHeight;
            }
        }

        #region Mouse Events
        private void Image_OnMouseLeave(object sender, MouseEventArgs e)
        {
            ZoomInfoAndMousePosition = string.Empty;
        }

        #endregion

        #region KeyBoard Events

        private void ZoomImageKeyDownHandler(object sender, KeyEventArgs e)
        {
        }
        #endregion


        #region Save and Copy and Histogram
        private void CopyMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            _CopyImageSourceExecute();
        }

        private void _CopyImageSourceExecute()
        {
            if (zoomImageImg != null && zoomImageImg.Source != null)
            {
                Clipboard.SetImage((BitmapSource)zoomImageImg.Source);
            }
        }


        private Color GetColorOnMousePosition(BitmapSource source, int x, int y)
        {
            var color = Colors.White;
            if (source != null)
            {
                try
                {
                    // A 1x1 crop at the pixel. Coordinates outside the bitmap throw, and the catch
                    // leaves the colour white.
                    CroppedBitmap cb = new CroppedBitmap(source, new Int32Rect(x, y, 1, 1));

                    var pixels = new byte[4];
                    cb.CopyPixels(pixels, 4, 0);
                    // The first three bytes are read as blue, green and red, in that order.
                    color = Color.FromRgb(pixels[2],pixels[1],pixels[0]);
                }
                catch (Exception)
                {

                }
            }
            return color;
        }

        private void HistogramButton_OnClick(object sender, RoutedEventArgs e)
        {
            var imageSource = (BitmapSource)zoomImageImg.Source;
            if (imageSource != null)
            {
                var bmp = imageSource.ToBitmap();
                // The histogram opens in a separate viewer offering only Copy and Save.
                ImageViewer.Show(bmp.ToMat().DrawHistoramChart(), Resource.Histogram, null, ContextMenuTypes.Copy | ContextMenuTypes.Save);
            }
        }

        #endregion



        #region ContextMenu

        public ICommand CopyCommand
        {
            get
            {
                // A new command is created on every get. It can execute only while an image is
                // shown and the Copy entry is enabled.
                return new DelegateCommand(() => { this._CopyImageSourceExecute(); }, () => this.IsCopyCanExecute && this.ShowContextMenuCopy == Visibility.Visible);
            }
        }

        private bool IsCopyCanExecute
        {
            get
            {
                return zoomImageImg != null && zoomImageImg.Source != null;
            }
        }

        public ICommand SaveCommand
        {
            get
            {
                // Save is allowed under the same image condition as Copy, plus its own menu flag.
                return new DelegateCommand(() => { this.SaveButtonClick(this, null); }, () => this.IsCopyCanExecute && this.ShowContextMenuSave == Visibility.Visible);
            }
        }

        public ICommand HistogramCommand
        {
            get
            {
                return new DelegateCommand(() => { this.HistogramButton_OnClick(this, null); }, () => this.IsCopyCanExecute && this.ShowContextMenuHistogram == Visibility.Visible);
            }
        }

        #endregion
    }
}
