/*
 * Backs the WPF settings panel for a bitmap marking element and serves as its own data context.
 * Most marking settings are nullable and are read and written through GetMaskedProperty and
 * SetMaskedProperty, keyed by this view's type. Loading a bitmap goes through TrySetBitmap and
 * SetBitmap. These save the last folder and a recent-files list to user configuration, fill
 * BitmapHolder, and copy its resolution into Dpi. UpdateDistances then derives point spacing,
 * physical size and pixel counts from the bitmap and Dpi. ConfigurationManager must be assigned
 * before a file is picked or defaults are saved, because those paths call it without a null check.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GlmSharp;
using Microsoft.WindowsAPICodePack.Dialogs;
using Newtonsoft.Json;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Common.GUI;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.MarkerPlugin.Properties;
using OBNELIN.Shared;
using OBNELIN.Shared.GUI;
using SkiaSharp;
using BindableObject = System.ComponentModel.INotifyPropertyChanged;
using BindablePoint = OBNELIN.Shared.GUI.BindablePoint;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Prism.Commands;


namespace OBNELIN.MarkerPlugin.JobElements
{
	/// <summary>
	/// Interaction logic for MarkableBitmapSettingView.xaml
	/// </summary>
	public partial class MarkableBitmapSettingView : BaseSettingsView, IHelpView
	{
		public SKBitmap ProcessedBitmap
		{
			get => _processedBitmap;
			set
			{
				// SetBitmap sets this to the freshly decoded bitmap, the same instance it stores
				// in BitmapHolder.
				SetProperty(ref _processedBitmap, value);
			}
		}
		public string NonEmbeddedTargetFilename
		{
			get => _nonEmbeddedTargetFilename;
			set
			{
				SetProperty(ref _nonEmbeddedTargetFilename, value);
			}
		}
		/// <summary>
		/// Reads and writes BitmapHolder's flag directly, so the view has no separate copy of this
		/// state.
		/// </summary>
		public bool IsEmbedded
		{
			get => BitmapHolder.IsEmbedded;
			set
			{
				// Turning embedding off for an image that has a path first asks where to save it.
				// If the dialog is cancelled, the image stays embedded.
				if (!value && BitmapHolder.IsEmbedded)
				{
					if (!string.IsNullOrWhiteSpace(BitmapHolder.Path))
					{
						var dialog = new ObrotorSaveFileDialog
						{
							Dialog = { Title = "Save embedded image", 
									   InitialDirectory = Path.GetDirectoryName(BitmapHolder.Path), 
									   DefaultFileName = Path.GetFileName(BitmapHolder.Path) }
						};
						if (dialog.ShowDialog())
						{
							NonEmbeddedTargetFilename = dialog.FileName;
							BitmapHolder.IsEmbedded = false;
						}
					}
					else
					{
						BitmapHolder.IsEmbedded = false;
					}
				}
				else if (value && !BitmapHolder.IsEmbedded)
				{
					// Switching back to embedded drops any save target chosen earlier.
					NonEmbeddedTargetFilename = null;
					BitmapHolder.IsEmbedded = true;
				}

				// Raised on every set, including a cancelled dialog, so a bound checkbox re-reads
				// BitmapHolder and shows the real state.
				RaisePropertyChanged(nameof(IsEmbedded));
			}
		}

		public BitmapMode? BitmapMode
		{
			get => GetMaskedProperty(_bitmapMode, GetType());
			set
			{
				SetMaskedProperty(ref _bitmapMode, value, GetType());
				// IsExposureTimeEnabled is derived from BitmapMode, so it has to be refreshed
				// whenever the mode changes.
				RaisePropertyChanged(nameof(IsExposureTimeEnabled));
			}
		}

		public bool? Bidirectional
		{
			get => GetMaskedProperty(_bidirectional, GetType());
			set => SetMaskedProperty(ref _bidirectional, value, GetType());
		}

		public bool? InvertPixel
		{
			get => GetMaskedProperty(_invertPixel, GetType());
			set => SetMaskedProperty(ref _invertPixel, value, GetType());
		}

		public ScanDirection? ScanDirection
		{
			get => GetMaskedProperty(_scanDirection, GetType());
			set => SetMaskedProperty(ref _scanDirection, value, GetType());
		}

		public ModulationType? ModulationType
		{
			get => GetMaskedProperty(_modulationType, GetType());
			set => SetMaskedProperty(ref _modulationType, value, GetType());
		}

		public double? ExposureTime
		{
			get => GetMaskedProperty(_exposureTime, GetType());
			set => SetMaskedProperty(ref _exposureTime, value, GetType());
		}

		public double? MinPower
		{
			get => GetMaskedProperty(_minPower, GetType());
			set
			{
				SetMaskedProperty(ref _minPower, value, GetType());
				// Changing a power bound immediately re-clamps the existing mapping to the new
				// range.
				UpdatePowerMapping();
			}
		}

		public double? MaxPower
		{
			get => GetMaskedProperty(_maxPower, GetType());
			set
			{
				SetMaskedProperty(ref _maxPower, value, GetType());
				UpdatePowerMapping();
			}
		}

		/// <summary>
		/// Maps each mapping value through fx so it stays within MinPower..MaxPower. Set points
		/// keep their integer index and clamp only their value. If either array is null, it stays
		/// null.
		/// </summary>
		private void UpdatePowerMapping()
		{
			PowerMapping = PowerMapping?.Select(fx).ToArray();
			PowerMappingSetPoints = PowerMappingSetPoints?.Select(pm => (pm.Item1, fx(pm.Item2))).ToArray();
		}

		public double[] PowerMapping
		{
			get => GetMaskedProperty(_powerMapping, GetType());
			set => SetMaskedProperty(ref _powerMapping, value, GetType());
		}

		public (int, double)[] PowerMappingSetPoints
		{
			get => GetMaskedProperty(_powerMappingSetPoints, GetType());
			set => SetMaskedProperty(ref _powerMappingSetPoints, value, GetType());
		}

		public bool? SkipWhiteFrame
		{
			get => GetMaskedProperty(_skipWhiteFrame, GetType());
			set => SetMaskedProperty(ref _skipWhiteFrame, value, GetType());
		}
		public byte? WhiteFrameThreshold
		{
			get => GetMaskedProperty(_whiteFrameThreshold, GetType());
			set => SetMaskedProperty(ref _whiteFrameThreshold, value, GetType());
		}

		public double? DpiX
		{
			// With no Dpi point, both components report 96.
			get => _dpi != null ? GetMaskedProperty(_dpi.X, GetType()) : 96;
			set
			{
				// The value goes straight into the point instead of through SetMaskedProperty, so
				// the mask is updated here explicitly for this view type.
				UpdateMask(GetType());
				_dpi.X = value;
			}
		}

		public double? DpiY
		{
			get => _dpi != null ? GetMaskedProperty(_dpi.Y, GetType()) : 96;
			set
			{
				UpdateMask(GetType());
				_dpi.Y = value;
			}
		}
		public NullableBindablePoint Dpi
		{
			get => GetMaskedProperty(_dpi, GetType());
			set
			{
				// The type is captured once so the PropertyChanged handler below updates the mask
				// for this view's type.
				Type callerType = GetType();
				SetMaskedProperty(ref _dpi, value, callerType);
				RaisePropertyChanged(nameof(DpiX));
				RaisePropertyChanged(nameof(DpiY));

				// The new point's changes drive the rest of the view. PointChanged recomputes
				// distances. An X or Y change updates the mask and notifies the DpiX and DpiY
				// bindings.
				_dpi.PointChanged += UpdateDistances;
				_dpi.PropertyChanged += (_, e) =>
				{
					if (e.PropertyName == nameof(NullableBindablePoint.X) || e.PropertyName == nameof(NullableBindablePoint.Y))
					{
						UpdateMask(callerType);
						RaisePropertyChanged(nameof(DpiX));
						RaisePropertyChanged(nameof(DpiY));
					}
				};
			}
		}
		public bool? KeepSize
		{
			get => GetMaskedProperty(_keepSize, GetType()); set
			{
				SetMaskedProperty(ref _keepSize, value, GetType());
				// Passes false, so the pixel and size snapshots taken at load are kept and only
				// the size rule changes.
				UpdateDistances(false);
			}
		}

		// bound properties	
		public BindablePoint PointDistance
		{
			get => _pointDistance;
			set => SetProperty(ref _pointDistance, value);
		}
		public BindablePoint Size
		{
			get => _size;
			set => SetProperty(ref _size, value);
		}
		public BindablePoint Pixels
		{
			get => _pixels;
			set => SetProperty(ref _pixels, value);
		}
		private BindablePoint _pointDistance = new BindablePoint();
		private BindablePoint _size = new BindablePoint();
		private BindablePoint _pixels = new BindablePoint();
		/// <summary>
		/// Snapshots taken when a bitmap is loaded (init in UpdateDistances). Later recalculations
		/// scale from these.
		/// </summary>
		private BindablePoint _defaultSize = new BindablePoint();
		private BindablePoint _defaultPixels = new BindablePoint();
		/// <summary>
		/// A new view starts with an empty holder marked as embedded.
		/// </summary>
		public BitmapHolder BitmapHolder { get; } = new BitmapHolder() { IsEmbedded = true};
		public ObservableCollection<string> LastUsedBitmaps { get; set; } = new ObservableCollection<string>();
		
		public bool IsExposureTimeEnabled
		{
			get
			{
				return BitmapMode == OBNELIN.Marker.Profile.Model.BitmapMode.TimeBased;
			}
		}
		public IConfigurationManager ConfigurationManager
		{
			get => _configurationManager;
			set
			{
				_configurationManager = value;
				// Fills the recent-bitmap list from the user's plugin configuration. The split
				// button is shown only if that list has entries.
				var configuration = ConfigurationManager.LoadConfiguration<PluginConfiguration>(
					"Plugin", ConfigurationLevel.User);
				if (configuration != null)
				{
					LastUsedBitmaps.AddRange(configuration.LastUsedPaths.Bitmaps);
					ShowSplitButton = LastUsedBitmaps.Any();
				}
			}
		}
		private IConfigurationManager _configurationManager;
		/// <summary>
		/// Per-axis factor that UpdateDistances multiplies into the default size.
		/// </summary>
		public dvec2 PixelScale { get; set; }
		private const double _inchToUm = 25400; // inch in micrometer
		public bool ShowSplitButton
		{
			get => _showSplitButton;
			set => SetProperty(ref _showSplitButton, value);
		}
		private NullableBindablePoint _dpi;
		private bool? _keepSize;
		private ScanDirection? _scanDirection;
		private OBNELIN.Marker.Profile.Model.BitmapMode? _bitmapMode;
		private ModulationType? _modulationType;
		private bool? _invertPixel;
		private bool? _bidirectional;
		private double? _minPower;
		private double? _maxPower;
		private double[] _powerMapping;
		private (int, double)[] _powerMappingSetPoints;
		private double? _exposureTime;
		private string _nonEmbeddedTargetFilename;
		public ICommand RecentFileCommand { get; }
		private bool? _skipWhiteFrame;
		private byte? _whiteFrameThreshold;
		private SKBitmap _processedBitmap;
		public Action<BaseMarkableBitmapGraphic.PowerMappingDialogRequest> RequestPowerScaleDialog { get; set; }

		private bool _showSplitButton;

		public MarkableBitmapSettingView()
		{
			DataContext = this;
			InitializeComponent();
			// Entries picked from the recent-files list go through the same error handling as the
			// file dialog.
			RecentFileCommand = new DelegateCommand<string>(TrySetBitmap);
		}

		/// <summary>
		/// Notifies the bitmap binding and rebuilds all distances from scratch, including new pixel
		/// and size snapshots.
		/// </summary>
		public void RefreshBitmapHolder()
		{
			RaisePropertyChanged(nameof(BitmapHolder));
			UpdateDistances(true);
		}

		private void OnPathSelection(object sender, RoutedEventArgs e)
		{
			var lastUsedBitmapPath = ConfigurationManager.LoadConfiguration<SharedConfiguration>(
				"Shared", ConfigurationLevel.User)?.LastUsedBitmapPath ?? string.Empty;
			// Starts the dialog in the last used folder only if it still exists. Otherwise the
			// dialog picks its own start folder.
			var dir = Directory.Exists(lastUsedBitmapPath) ? lastUsedBitmapPath : "";

			var dialog = new ObrotorOpenFileDialog
			{
				Dialog = { Title = GUIResources.Selectbitmap, InitialDirectory = dir },
				Filter = "all|*.*|Bitmaps|*.jpg;*.jpeg;*.png;*.bmp;*.exif;*.gif",
			};
			if (dialog.ShowDialog()) TrySetBitmap(dialog.FileName);
		}

		/// <summary>
		/// Only a missing file or an undecodable one is shown as a warning. Any other exception
		/// propagates to the caller.
		/// </summary>
		private void TrySetBitmap(string path)
		{
			try
			{
				SetBitmap(path);
			}
			catch (Exception ex) when (ex is FileNotFoundException || ex is ArgumentException)
			{
				MessageBox.Show(ex.Message, GUIResources.Selectbitmap, MessageBoxButton.OK, MessageBoxImage.Warning);
			}
		}

		private void SetBitmap(string path)
		{
			// The folder is saved before the existence check, so even a path that then fails
			// updates the last used folder.
			var dir = Path.GetDirectoryName(path);
			var configuration = ConfigurationManager.LoadConfiguration<SharedConfiguration>(
				"Shared", ConfigurationLevel.User)
				?? new SharedConfiguration();
			configuration.LastUsedBitmapPath = dir ?? string.Empty;
			ConfigurationManager.SaveConfiguration(configuration,
				"Shared", ConfigurationLevel.User);

			if (!File.Exists(path)) throw new FileNotFoundException("Bitmap not found:\n" + path);
			// SKBitmap.Decode returns null for data it cannot decode, which becomes the
			// "Unsupported file type." warning.
			var bmp = SKBitmap.Decode(path) ?? throw new ArgumentException("Unsupported file type.");

			var pluginConfig = ConfigurationManager.LoadConfiguration<PluginConfiguration>(
					"Plugin", ConfigurationLevel.User)
				?? new PluginConfiguration();
			// Moves the path to the front of the recent list without duplicating it. Removing
			// index 10 trims the list back to ten after the insert.
			pluginConfig.LastUsedPaths.Bitmaps.Remove(path);
			pluginConfig.LastUsedPaths.Bitmaps.Insert(0, path);
			if (pluginConfig.LastUsedPaths.Bitmaps.Count > 10)
				pluginConfig.LastUsedPaths.Bitmaps.RemoveAt(10);
			ConfigurationManager.SaveConfiguration(pluginConfig,
				"Plugin", ConfigurationLevel.User);

			BitmapHolder.Bitmap = bmp;
			BitmapHolder.Path = path;
			// Dpi takes the bitmap's own resolution, so Dpi must already be non-null when a file
			// is loaded.
			Dpi.CopyFrom(BitmapHolder.Resolution.x, BitmapHolder.Resolution.y, 0);
			RefreshBitmapHolder();

			ProcessedBitmap = bmp;
		}

		private void UpdateDistances() => UpdateDistances(false);
		/// <summary>
		/// Recomputes the bound PointDistance, Size and Pixels from the current Dpi. It does
		/// nothing until both a bitmap and Dpi exist, and a missing Dpi component counts as 96.
		/// </summary>
		private void UpdateDistances(bool init)
		{
			if (BitmapHolder?.Bitmap == null || Dpi == null) return;
			var dpiX = Dpi.X ?? 96;
			var dpiY = Dpi.Y ?? 96;

			// Spacing between pixel centers in micrometers, e.g. 25400 / 96 ≈ 264.6 at 96 dpi.
			PointDistance.X = _inchToUm / dpiX;
			PointDistance.Y = _inchToUm / dpiY;
			// Only on load: it records the bitmap's pixel dimensions and its size at the file's
			// own resolution as the defaults. For example, 960 px at 96 dpi gives 254000 µm.
			if (init)
			{
				Pixels.X = BitmapHolder.Bitmap.Width;
				Pixels.Y = BitmapHolder.Bitmap.Height;
				Size.X = Pixels.X / dpiX * _inchToUm;
				Size.Y = Pixels.Y / dpiY * _inchToUm;
				_defaultPixels = new BindablePoint(Pixels);
				_defaultSize = new BindablePoint(
					Pixels.X / BitmapHolder.Resolution.x * _inchToUm,
					Pixels.Y / BitmapHolder.Resolution.y * _inchToUm, 0);
			}
			// Without KeepSize, the physical size follows the dpi. Doubling dpi from the file's 96
			// to 192 halves Size while the pixel count stays the same. With KeepSize, Size stays
			// at the scaled default and the pixel count changes instead.
			if (!KeepSize.HasValue || !KeepSize.Value)
			{
				Size.X = _defaultSize.X * PixelScale.x * BitmapHolder.Resolution.x / dpiX;
				Size.Y = _defaultSize.Y * PixelScale.y * BitmapHolder.Resolution.y / dpiY;
			}
			else
			{
				Size.X = _defaultSize.X * PixelScale.x;
				Size.Y = _defaultSize.Y * PixelScale.y;
			}
			// Pixel counts are rounded back from the size. For example, 254000 µm at 192 dpi gives
			// 1920 px.
			Pixels.X = Math.Round(Size.X * dpiX / _inchToUm);
			Pixels.Y = Math.Round(Size.Y * dpiY / _inchToUm);
		}

		private void OnSaveAsDefault(object sender, RoutedEventArgs e)
		{
			var configuration = ConfigurationManager.LoadConfiguration<PluginConfiguration>(
					"Plugin", ConfigurationLevel.User)
				?? new PluginConfiguration();
			// A null value means "no single value", so the stored default is kept for that
			// setting.
			configuration.Bitmap.BitmapMode = BitmapMode ?? configuration.Bitmap.BitmapMode;
			configuration.Bitmap.Bidirectional = Bidirectional ?? configuration.Bitmap.Bidirectional;
			configuration.Bitmap.ScanDirection = ScanDirection ?? configuration.Bitmap.ScanDirection;
			configuration.Bitmap.InvertPixel = InvertPixel ?? configuration.Bitmap.InvertPixel;
			configuration.Bitmap.MinPower = MinPower ?? configuration.Bitmap.MinPower;
			configuration.Bitmap.MaxPower = MaxPower ?? configuration.Bitmap.MaxPower;
			configuration.Bitmap.ExposureTime = ExposureTime ?? configuration.Bitmap.ExposureTime;
			configuration.Bitmap.ModulationType = ModulationType ?? configuration.Bitmap.ModulationType;
			configuration.Bitmap.KeepSize = KeepSize ?? configuration.Bitmap.KeepSize;
			// Dpi is saved as a pair only when a mask exists and both components are set.
			// Otherwise the saved default becomes 96 on both axes.
			configuration.Bitmap.Dpi = (Mask != null
				&& Dpi.X != null
				&& Dpi.Y != null) ?
				new dvec2((double)Dpi.X, (double)Dpi.Y)
				: new dvec2(96);
			configuration.Bitmap.TrimScanLine = SkipWhiteFrame ?? configuration.Bitmap.TrimScanLine;
			configuration.Bitmap.WhitePixelThreshold = WhiteFrameThreshold ?? configuration.Bitmap.WhitePixelThreshold;
			ConfigurationManager.SaveConfiguration(configuration, "Plugin", ConfigurationLevel.User);
		}

		public string GetHelpID() => "nameddest_Chapter_Bitmap_Extended-Marking-Objects";

        private void Custom_Powerscale(object sender, RoutedEventArgs e)
        {
			// The power-scale editor gets set points when any exist and the raw mapping only
			// otherwise. Its callback writes both results back through the masked setters.
			RequestPowerScaleDialog(new BaseMarkableBitmapGraphic.PowerMappingDialogRequest
			{
				Callback = d => { PowerMapping = d.PowerMapping;  PowerMappingSetPoints = d.SetPoints; },
				SetPoints = PowerMappingSetPoints,
				PowerMapping = (PowerMappingSetPoints != null && PowerMappingSetPoints.Any()) ? null : PowerMapping,
				MinPower = MinPower,
				MaxPower = MaxPower,
			});
		}
		/// <summary>
		/// Clamps a value into [MinPower, MaxPower], using 0 and 1 when unset. With bounds 0.2 and
		/// 0.8, 0.9 becomes 0.8 and 0.1 becomes 0.2.
		/// </summary>
		private double fx(double m) => Math.Max(Math.Min(MaxPower ?? 1, m), MinPower ?? 0);
    }
}
