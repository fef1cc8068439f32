/*
 * Backs a WPF settings panel for importing an STL solid, with the view acting as its own binding
 * source so each setting is a property that raises change notifications through SetProperty.
 * Assigning ConfigurationManager loads the machine-level "Plugin" configuration into the
 * properties, and OnSaveAsDefault writes the current values back into that same loaded object
 * before saving it. A file is picked either through the open-file dialog or through
 * RecentFileCommand, and both routes set Path and then ask the GetPreview delegate for an image.
 * The horizontal and vertical flip settings also mirror the preview through a shared
 * ScaleTransform. ConfigurationManager must be assigned before OnSaveAsDefault runs, because
 * _pluginConfig is only filled in by LoadDefaults.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using OBNELIN.Marker.Common.GUI;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.JobElement;
using System.Windows.Input;
using GlmSharp;
using Prism.Commands;
using SkiaSharp;
using OBNELIN.Shared;
using Newtonsoft.Json;

namespace OBNELIN.MarkerPlugin.JobElements
{
    /// <summary>
    /// Interaktionslogik für MarkableSolidSettingsView.xaml
    /// </summary>
    public partial class MarkableSolidSettingsView : BaseSettingsView, IHelpView
    {
        private string _path;
        private bool _isEmpty;
        private double _scaleSize;
        private bool _scale;
        private bool _center;
        private bool _flipHorizontally;
        private bool _flipVertically;
        private double _deltaZ;
        private OBNELIN.Marker.Configuration.IConfigurationManager _configurationManager;
        private PluginConfiguration _pluginConfig;
        private bool _isNegative;
        private bool _showSplitButton;
        private ProcessingOrder _processingOrder;
        private double _firstLayerOffset;
        private bool _flipZ;
        private double _referenceZ;
        private ZRefereceMode _zRefereceMode;
        private bool _showSlicing;
        
        /// <summary>
        /// Setting Path only raises a notification; the preview image is refreshed by SetPath and
        /// Button_Click, not here.
        /// </summary>
        public string Path
        {
            get { return _path; }
            set { SetProperty(ref _path, value); }
        }
        public string LastUsedPath { set; get; }

        public ObservableCollection<string> LastUsedSolids
        {
            get;
            set;
        } = new ObservableCollection<string>();
        public bool ShowSplitButton 
        {
            get => _showSplitButton;
            set
            {
                SetProperty(ref _showSplitButton, value);
            }
        }

        /// <summary>
        /// Receives the file path and the target pixel size. Its result goes straight into
        /// imgPreview.Source, and when no delegate is set the preview becomes null.
        /// </summary>
        public Func<string, ivec2, ImageSource> GetPreview { get; set; }

        public bool IsEmpty
        {
            get { return _isEmpty; }
            set
            {
                SetProperty(ref _isEmpty, value);
            }
        }

        public double ScaleSize
        {
            get { return _scaleSize; }
            set { SetProperty(ref _scaleSize, value); }
        }

        public bool Scale
        {
            get { return _scale; }
            set { SetProperty(ref _scale, value); }
        }

        public bool Center
        {
            get { return _center; }
            set { SetProperty(ref _center, value); }
        }

        public double ZReference
        {
            get { return _referenceZ; }
            set { SetProperty(ref _referenceZ, value); }
        }

        public ZRefereceMode ZAlignment
        {
            get { return _zRefereceMode; }
            set { SetProperty(ref _zRefereceMode, value); }
        }

        public ScaleTransform PreviewTrafo
        {
            get;set;
        } = new ScaleTransform();

        private double _unitScale = 1;
        public double UnitScale
        {
            get { return _unitScale; }
            set { SetProperty(ref _unitScale, value); }
        }

        /// <summary>
        /// The default of 1000 equals the value of the "mm" entry in Units, since each of those
        /// values is a size in µm.
        /// </summary>
        private double _unit = 1000;
        public double Unit
        {
            get { return _unit; }
            set { SetProperty(ref _unit, value); }
        }

        /// <summary>
        /// Each entry pairs a display name with its size in µm; for example, 1 in = 25.4 mm = 25400
        /// µm is stored here as 25400.0.
        /// </summary>
        public List<Tuple<string, double>> Units { get; } = new List<Tuple<string, double>>(3)
        {
            Tuple.Create("µm", 1.0),
            Tuple.Create("mm", 1000.0),
            Tuple.Create("in", 25400.0),
        };

        public bool FlipHorizontally
        {
            get { return _flipHorizontally; }
            set 
            {
                SetProperty(ref _flipHorizontally, value);
                // Runs after SetProperty so the transform reads the new field value.
                UpdatePreviewTrafo();   
            }
        }

        public bool FlipVertically
        {
            get { return _flipVertically; }
            set
            {
                SetProperty(ref _flipVertically, value);
                UpdatePreviewTrafo();   
            }
        }

        public bool FlipZ
        {
            get { return _flipZ; }
            set
            {
                SetProperty(ref _flipZ, value);
            }
        }

        public double DeltaZ
        {
            get { return _deltaZ; }
            set 
            { 
                SetProperty(ref _deltaZ, value);
                // SliceCount is computed from DeltaZ, so bindings to it must be told to re-read.
                RaisePropertyChanged(nameof(SliceCount));
            }
        }

        public double FirstLayerOffset
        {
            get { return _firstLayerOffset; }
            set { SetProperty(ref _firstLayerOffset, value); }
        }

        public bool IsNegative
        {
            get => _isNegative; 
            set => SetProperty(ref _isNegative, value);
        }
        
        public ProcessingOrder ProcessingOrder
        {
            get => _processingOrder;
            set => SetProperty(ref _processingOrder, value);
        }
        public OBNELIN.Marker.Configuration.IConfigurationManager ConfigurationManager 
        { 
            get => _configurationManager;
            set
            {
                _configurationManager = value;
                LoadDefaults();
            }
        }

        public ICommand RecentFileCommand { get; }

        /// <summary>
        /// A plain auto-property with no change notification, which SliceCount reads.
        /// </summary>
        public double ZHeight
        {
            get;
            set;
        }

        /// <summary>
        /// Returns 0 for an empty solid, or when ZHeight or DeltaZ is below 5e-7 in magnitude,
        /// which also avoids dividing by zero. Otherwise it rounds (ZHeight + DeltaZ/2) / DeltaZ
        /// away from zero. For example, ZHeight 10 and DeltaZ 3 give 11.5/3 ≈ 3.83, so 4, while
        /// ZHeight 10 and DeltaZ 4 give 12/4 = 3.
        /// </summary>
        public int SliceCount
        {
            get
            {
                if (IsEmpty)
                    return 0;
                if (Math.Abs(ZHeight) < 0.0000005)
                    return 0;
                if (Math.Abs(DeltaZ) < 0.0000005)
                    return 0;
                return (int)Math.Round((ZHeight + DeltaZ / 2) / DeltaZ, MidpointRounding.AwayFromZero);
            }
        }

        public bool ShowSlicing
        {
            get { return _showSlicing; }
            set { SetProperty(ref _showSlicing, value); }
        }

        public MarkableSolidSettingsView()
        {
            // The DataContext is set before InitializeComponent so the XAML bindings resolve
            // against this view's own properties.
            DataContext = this;
            InitializeComponent();

            // The command parameter is the chosen path. Unlike the dialog route, this path leaves
            // LastUsedPath unchanged.
            RecentFileCommand = new DelegateCommand<string>(x => SetPath(x));
        }

        private void SetPath(string path)
        {
            Path = path;
            // A single-value ivec2 sets both components, so the preview is requested at 840 by
            // 840.
            imgPreview.Source = GetPreview?.Invoke(Path, new ivec2(840));
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            ObrotorOpenFileDialog fileDialog = new ObrotorOpenFileDialog();
            fileDialog.Dialog.Title = "Import Vector Graphic";

            fileDialog.Filter = "STL Files|*.stl|All Files|*.*";
            // Directory.Exists is false for a null or missing folder, so in that case the dialog
            // opens with an empty initial directory.
            fileDialog.Dialog.InitialDirectory = Directory.Exists(LastUsedPath) ? LastUsedPath : "";
            // When the dialog is cancelled, Path and the preview keep their earlier values.
            if (!fileDialog.ShowDialog())
                return;

            Path = fileDialog.FileName;
            imgPreview.Source = GetPreview?.Invoke(Path, new ivec2(840));
            // The folder is remembered for the next dialog, but it is only persisted when
            // OnSaveAsDefault runs.
            LastUsedPath = System.IO.Path.GetDirectoryName(fileDialog.FileName);
        }

        void UpdatePreviewTrafo()
        {
            // A scale of -1 mirrors the preview along that axis, and 1 leaves it as is.
            PreviewTrafo.ScaleX = _flipHorizontally ? -1.0 : 1.0;
            PreviewTrafo.ScaleY = _flipVertically ? -1.0 : 1.0;
            // The transform object is changed in place rather than replaced, so the notification
            // has to be raised by hand.
            RaisePropertyChanged(nameof(PreviewTrafo));
        }

        void LoadDefaults()
        {
            // When no stored configuration is found, a fresh PluginConfiguration is used, so
            // _pluginConfig itself is not null after this line.
            _pluginConfig = _configurationManager.LoadConfiguration<PluginConfiguration>("Plugin", OBNELIN.Marker.Configuration.ConfigurationLevel.Machine, null, true)
                ?? new PluginConfiguration();

            LastUsedPath = _pluginConfig.LastUsedPaths.Solid;
            Scale = _pluginConfig.Solid.ScaleToSize;
            ScaleSize = _pluginConfig.Solid.ScaleSize;
            UnitScale = _pluginConfig.Solid.UnitScale;
            Unit = _pluginConfig.Solid.Unit;
            ZReference = _pluginConfig.Solid.ZReference;
            ZAlignment = _pluginConfig.Solid.ZAlignment;
            Center = _pluginConfig.Solid.Center;
            // These go through the property setters, so the preview transform is updated to match
            // the loaded flip settings.
            FlipHorizontally = _pluginConfig.Solid.FlipHorizontally;
            FlipVertically = _pluginConfig.Solid.FlipVertically;
            FlipZ = _pluginConfig.Solid.FlipZ;

            // The stored recent solids are appended to whatever the collection already holds. The
            // split button is shown only when at least one entry exists.
            LastUsedSolids.AddRange(_pluginConfig.LastUsedPaths.Solids);
            ShowSplitButton = LastUsedSolids.Any();
        }

        private void OnSaveAsDefault(object sender, RoutedEventArgs e)
        {
            // This relies on _pluginConfig having been loaded when ConfigurationManager was
            // assigned. The values are copied into that same object, so any settings this view
            // does not touch are saved back unchanged.
            _pluginConfig.LastUsedPaths.Solid = LastUsedPath;

            _pluginConfig.Solid.ScaleToSize = Scale;
            _pluginConfig.Solid.ScaleSize = ScaleSize;
            _pluginConfig.Solid.UnitScale = UnitScale;
            _pluginConfig.Solid.Unit = Unit;
            _pluginConfig.Solid.ZReference = ZReference;
            _pluginConfig.Solid.ZAlignment = ZAlignment;
            _pluginConfig.Solid.Center = Center;
            _pluginConfig.Solid.FlipHorizontally = FlipHorizontally;
            _pluginConfig.Solid.FlipVertically = FlipVertically;
            _pluginConfig.Solid.FlipZ = FlipZ;
            _pluginConfig.Solid.DeltaZ = DeltaZ;
            _pluginConfig.Solid.FirstLayerOffset = FirstLayerOffset;
            _pluginConfig.Solid.IsNegative = IsNegative;
            _pluginConfig.Solid.ProcessingOrder = ProcessingOrder;  
            
            // Saved at the same Machine level and under the same "Plugin" key that LoadDefaults
            // reads from.
            _configurationManager.SaveConfiguration(_pluginConfig, "Plugin", OBNELIN.Marker.Configuration.ConfigurationLevel.Machine, null, true);
        }

        public string GetHelpID()
        {
            // The help topic identifier that IHelpView callers use for this panel.
            return "nameddest_Chapter_Solid_Extended-Marking-Objects";
        }
    }
}
