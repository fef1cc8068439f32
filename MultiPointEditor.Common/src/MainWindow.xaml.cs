using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;
using GlmSharp;
using Microsoft.Win32;
using MultiPointEditor.Common.Controls;
using MultiPointEditor.Common.Dialogs;
using Newtonsoft.Json;
using OBNELIN.Marker;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Corrections;
using OBNELIN.Marker.Device.LaserController;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Device.ScanHead;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.SPICE3;

namespace MultiPointEditor.Common;

/// <summary>
///     Interaktionslogik für MainWindow.xaml
/// </summary>
public partial class MainWindow : INotifyPropertyChanged
{
    /// <summary>
    /// File name that Documentation_Executed searches for, first in the application base directory
    /// and then in two relative fallback folders.
    /// </summary>
    private const string _manualName = "MN_MPE_EN.pdf";
    /// <summary>
    /// Title defined in XAML, read in the constructor after InitializeComponent so UpdateTitle can
    /// put it in front of every rebuilt title.
    /// </summary>
    private readonly string _productName;

    private bool isDirty;
    private string _filename;
    /// <summary>
    /// Gives the views data before any file is opened. With 65 columns the reduced-graph checkbox
    /// stays disabled, because UpdateMainView enables it only above 65 columns.
    /// </summary>
    private FieldCorrection _fieldCorrection = FieldCorrection.Create(CorrectionType.Standard, 65, 65, 1, 1);

    /// <summary>
    /// Snapshot made by SetCompareTable_Executed. It stays null until then, and
    /// CompareTables_Executed refuses to compare while it is null.
    /// </summary>
    private FieldCorrection _fieldCorrectionReference;
    private readonly MeasurementTable _measurementTable = new();
    private bool isErrorTable;

    private bool isFieldCorrection;

    /// <summary>
    /// Divisor for DeltaFocus data: the grid scale becomes 1 / _deltaZ and the apply step divides
    /// the table extremes by it. The NewTableDialog overwrites it each time a table is created; the
    /// initial 1 leaves values unscaled.
    /// </summary>
    private double _deltaZ = 1;
    /// <summary>
    /// True only when the last table came from the pattern control's silent request; it enables the
    /// upper line-index warning in the DeltaFocus apply branch.
    /// </summary>
    private bool _validateLineRange;
    /// <summary>
    /// Viewport position of the previous mouse event while panning; null when no drag is active,
    /// which makes ScrollViewer_OnMouseMove do nothing.
    /// </summary>
    private Point? _lastDragPoint;
    /// <summary>
    /// Canvas point under the viewport centre at the last wheel zoom; ScrollViewer_ScrollChanged
    /// keeps it in place when no mouse anchor is pending.
    /// </summary>
    private Point? _lastCenterPositionOnTarget;
    /// <summary>
    /// Canvas point under the mouse at the last wheel event; the next extent change in
    /// ScrollViewer_ScrollChanged uses it once and resets it to null.
    /// </summary>
    private Point? _lastMousePositionOnTarget;
    private MarkerAPI _marker;
    private BaseScanController _primaryScanController;
    /// <summary>
    /// True only when this window created the MarkerAPI. It decides whether closing disposes the
    /// whole marker or removes only the MPE_ devices, and it stops card transfers while closing.
    /// </summary>
    private readonly bool _disposeMarker;
    private double _averageError;
    private double _maxError;
    /// <summary>
    /// Log directory built in SetPaths; the scan controller log file name is appended to it and
    /// Log_Executed opens it.
    /// </summary>
    private string _logPath;
    private readonly MultiPointEditorSettings _settings;
    /// <summary>
    /// Set while UpdateMarkingCorrectionFile is transferring. A save made inside that transfer
    /// clears IsDirty, which calls the method again; this flag stops that nested call from starting
    /// a second transfer.
    /// </summary>
    private bool _suspendSendingCorrectionFile;
    /// <summary>
    /// Heads built by the last transfer. The pattern control's ResetTranformation delegate reads
    /// this field at call time and reassigns the same list.
    /// </summary>
    private List<BaseScanHead> _scanHeads;
    /// <summary>
    /// Per-axis flags (X, Y, Z): in Focus mode they set which grid columns are shown and which axes
    /// BtnApplyError_Click writes back. CreateNewTable replaces them from its dialog.
    /// </summary>
    private bool[] _measurementVisibility = { false, false, true };
    private bool _reduceGraph;
    private bool _closingRequested;
    /// <summary>
    /// Running counter appended to scan head device names, so each AddDevice call gets a new label:
    /// MPE_ScanHead_0, MPE_ScanHead_1 and so on.
    /// </summary>
    private int _scanHeadIndex;
    /// <summary>
    /// Head number passed to the card queries. The value 1 makes a transfer build two heads, with
    /// the extra one inserted in front.
    /// </summary>
    private int _headIndex;

    private readonly OpenFileDialog _openCorrectionDlg = new();
    private readonly SaveFileDialog _saveCorrectionDlg = new();
    private readonly OpenFileDialog _importMeasurementDlg = new();
    private readonly SaveFileDialog _saveMeasurementDlg = new();
    /// <summary>
    /// Shared machine-wide location under the common application data folder; SaveConfiguration
    /// creates its directory on demand.
    /// </summary>
    private readonly string _settingsFileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"OBNELIN\Multi Point Editor\Configurations\MultiPointEditor.json");
    /// <summary>
    /// One resolver instance shared by LoadConfiguration and SaveConfiguration, so both use the
    /// same contract for field parameters.
    /// </summary>
    private readonly FieldParameterJsonContractResolver _fieldParameterJsonContractResolver = new();

    /// <summary>
    /// Display and sub-field parameters for the current correction; LoadFieldParameter and
    /// SetDefaultsFrom overwrite it whenever a different correction comes in.
    /// </summary>
    public FieldParameter FieldParameter { get; set; } = new();

    /// <summary>
    /// Every assignment, including UpdateMainView assigning the same instance again, refreshes all
    /// views. Each axis is copied into a 2D array for the correction grid, the grid gets a clone of
    /// FieldParameter with UseSubField cleared, and the canvases and pattern control receive the
    /// object itself.
    /// </summary>
    private FieldCorrection FieldCorrection
    {
        get => _fieldCorrection;
        set
        {
            _fieldCorrection = value;

            double[][,] data = new double[_fieldCorrection.Axes][,];
            for (int i = 0; i < _fieldCorrection.Axes; i++)
            {
                data[i] = _fieldCorrection.ToArray(i);
            }

            correctionGrid.HasSensor = _fieldCorrection.HasSensorAxis;
            correctionGrid.HasMisc = _fieldCorrection.HasAuxiliaryAxis;
            correctionGrid.HasZoom = _fieldCorrection.HasMagnificationAxis;
            // A clone, so clearing UseSubField for the grid leaves the shared FieldParameter and
            // its sub-field settings unchanged.
            FieldParameter fieldParameter = (FieldParameter)FieldParameter.Clone();
            fieldParameter.UseSubField = false;
            // The last argument is true only for Power corrections.
            correctionGrid.SetData(fieldParameter, data, _fieldCorrection.CorrectionType == CorrectionType.Power);
            cvFieldcorrection.FieldCorrection = value;
            cvPowercorrection.FieldCorrection = value;
            usrCorrectionPattern.FieldCorr = value;
            // Falls back to a lens travel of 11000 when the correction has no optical parameters.
            usrCorrectionPattern.LensTravel = value.OpticalParam?.MaxLensTravel ?? 11000;
        }
    }

    /// <summary>
    /// Setting the name rebuilds the title. The generate commands write _filename directly; their
    /// new name appears when the IsDirty setter calls UpdateTitle right afterwards.
    /// </summary>
    private string Filename
    {
        get => _filename;
        set
        {
            _filename = value;
            UpdateTitle();
        }
    }

    /// <summary>
    /// Mirrors the flag to the pattern control and to the title's trailing asterisk. Clearing it,
    /// which every load and successful save does, also starts a transfer of the file to the card.
    /// </summary>
    private bool IsDirty
    {
        get => isDirty;
        set
        {
            isDirty = value;
            usrCorrectionPattern.CorrFileDirty = value;
            UpdateTitle();

            if (!isDirty)
                UpdateMarkingCorrectionFile();
        }
    }

    /// <summary>
    /// The flags below are computed from the current correction. UpdateMainView raises
    /// PropertyChanged for each of them by name after every change.
    /// </summary>
    public bool IsFc3 => FieldCorrection.CorrectionType == CorrectionType.SpIce3;

    public bool IsExtended => FieldCorrection.HasSensorAxis;

    public bool IsAuxiliary => FieldCorrection.HasAuxiliaryAxis;

    public bool IsInternalMode { get; private set; }

    public bool IsZoom => FieldCorrection.HasMagnificationAxis;

    public bool IsZoomOrExtended => IsExtended || IsZoom;

    /// <summary>
    /// False only for Power corrections; UpdateMainView sets it. A real change switches the display
    /// scale, because power values are never rescaled.
    /// </summary>
    public bool IsFieldCorrection
    {
        get => isFieldCorrection;
        private set
        {
            bool fieldChange = value != isFieldCorrection;
            isFieldCorrection = value;
            if (fieldChange)
            {
                UpdateCorrectionScale();
            }
        }
    }

    public bool IsErrorTable
    {
        get => isErrorTable;
        private set
        {
            isErrorTable = value;
            OnPropertyChanged(nameof(IsErrorTable));
        }
    }
    /// <summary>
    /// Plain auto-property; Controller_Connected and Controller_Disconnected raise PropertyChanged
    /// for it themselves.
    /// </summary>
    public bool IsConnected { get; set; }

    /// <summary>
    /// UsrCorrectionPattern_LaserActivated raises PropertyChanged after setting it.
    /// </summary>
    public bool LaserActive { get; set; }

    /// <summary>
    /// Returns the settings collection itself, so AddRecentDocument's edits appear in the UI and
    /// are written by SaveConfiguration.
    /// </summary>
    public ObservableCollection<string> RecentDocuments => _settings.RecentDocuments;

    public double AverageError
    {
        get => _averageError;
        set
        {
            _averageError = value;
            OnPropertyChanged(nameof(AverageError));
        }
    }

    public double MaxError
    {
        get => _maxError;
        set
        {
            _maxError = value;
            OnPropertyChanged(nameof(MaxError));
        }
    }

    /// <summary>
    /// The value lives in the measurement table. The constructor wires the table's TypeChanged
    /// event to OnMeasurmentModeChanged.
    /// </summary>
    public MeasurementTable.MeasurementType MeasurementType
    {
        get => _measurementTable.Type;
        set => _measurementTable.Type = value;
    }

    /// <summary>
    /// Invoked by SaveAsCorrections with the chosen path, and only for field corrections.
    /// </summary>
    public Action<string> PathChanged { get; set; }

    /// <summary>
    /// Set to true by every successful DoSaveCorrections; nothing in this window resets it.
    /// </summary>
    public bool FileSaved { get; set; }

    public bool ReduceGraph
    {
        get => _reduceGraph;
        set
        {
            // The chained assignment gives all four canvases the same flag.
            _reduceGraph = cvErrorCloud.Reduced = cvErrorVector.Reduced = cvPowercorrection.Reduced = cvFieldcorrection.Reduced = value;
        }
    }

    /// <summary>
    /// Only a real change resends the file. SetMarkerLib writes _headIndex directly, so setting the
    /// head there starts no transfer.
    /// </summary>
    public int HeadIndex
    {
        get => _headIndex;
        set
        {
            bool indexChanged = _headIndex != value;
            _headIndex = value;
            OnPropertyChanged();
            if (indexChanged)
            {
                UpdateMarkingCorrectionFile();
            }
        }
    }

    public slf4net.ILogger Logger => _marker.Logger;

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Opens the editor on a marker the host owns (the GUI's device settings); the host then calls
    /// SetMarkerLib.
    /// </summary>
    public MainWindow(MarkerAPI marker) : this(false)
    {
        // Runs after the chained constructor, which has already built the UI without creating a
        // marker or a scan controller.
        _marker = marker;
    }

    /// <summary>
    /// With initMarker true, the window owns a new MarkerAPI and sets up its own scan controller.
    /// With false, _marker stays unset until a host assigns one, so code that uses the marker must
    /// wait for SetMarkerLib.
    /// </summary>
    public MainWindow(bool initMarker)
    {
        if (initMarker)
        {
            _disposeMarker = true;
            _marker = new MarkerAPI();
        }

        DataContext = this;
        // Makes WPF bindings format numbers with the current culture instead of the framework's
        // default language.
        Language = XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.Name);

        // _settings is read-only and is set before InitializeComponent, so RecentDocuments already
        // has a collection when the UI is built.
        _settings = LoadConfiguration();
        _measurementTable.TypeChanged += OnMeasurmentModeChanged;

        InitializeComponent();

        _openCorrectionDlg.Title = "Open Field Corrections";
        _openCorrectionDlg.Filter = "All Files|*.*|Standard FieldCorrection Files|*.gcd|SP-ICE-3 Correction Files|*.fc3|UHSS Corrections Files (16-bit)|*.gcd|UHSS Corrections Files (20-bit)|*.fc3|PowerCorrection Files|*.pc3";
        _saveCorrectionDlg.Title = "Save Field Corrections";
        _saveCorrectionDlg.Filter = _openCorrectionDlg.Filter;
        _importMeasurementDlg.Title = "Import Measurement List";
        _importMeasurementDlg.Filter = "Measurement List Files|*.txt|All Files|*.*";
        _saveMeasurementDlg.Title = "Save Measurement Table";
        _saveMeasurementDlg.Filter = "Measurement Table Files|*.mtf;*.txt|All Files|*.*";

        _productName = Title;

        // Aligns FieldParameter with the default correction before the measurement table receives
        // it.
        LoadFieldParameter();

        _fieldCorrection.OpticalParam.ZLayers = (LAYERS)(-1);
        _measurementTable.FieldParameter = FieldParameter;
        // Starts with a 3 x 3 error table. CreateMeasureTable also refreshes the view and selects
        // tab 1, so the next lines select tab 0 again.
        CreateMeasureTable(MeasurementTable.MeasurementType.Error, 3, 3, 1);
        measureGrid.VisibilityAxes = [true, true, false];
        measureGrid.ValueChanged = OnMeasureGridValueChanged;
        tabDataView.SelectedIndex = 0;
        cvErrorVector.Measurements = _measurementTable;
        cvErrorCloud.Measurements = _measurementTable;
        cvFieldcorrection.ZRangeChanged += cvLegendFieldcorrection.UpdateZRange;
        UpdateTitle();
        UpdateMainView();
        UpdateStatusBar();
        UpdateCorrectionScale();

        if (initMarker)
        {
            // Only a window that owns its marker sets itself up here; a hosted window waits for
            // SetMarkerLib.
            InitMarkerLib();
        }

        // The -ri command-line switch starts the window in internal mode; toggling from the
        // initial false turns it on and widens the file filters.
        if (Environment.GetCommandLineArgs().Contains("-ri"))
        {
            ToggleInternalMode_Executed(null, null);
        }
    }

    /// <summary>
    /// SetPaths must run first because CreateSPICE3 builds the controller log file name from
    /// _logPath.
    /// </summary>
    private void InitMarkerLib()
    {
        SetPaths();
        CreateSPICE3();
        DoInitMarkerLib();
    }

    /// <summary>
    /// Entry point for a host. Without a controller, a private one is created as in standalone
    /// mode. With one, the connection panel is hidden and the connected handler runs at once, which
    /// also tries to send the current file. No Connected or Disconnected handlers are attached to a
    /// controller supplied this way.
    /// </summary>
    public void SetMarkerLib(MarkerAPI marker, BaseScanController scanController, int headIndex)
    {
        _marker = marker;
        _headIndex = headIndex;
        SetPaths();
        if (scanController == null)
        {
            CreateSPICE3();
        }
        else
        {
            _primaryScanController = scanController;
            doConnection.Visibility = Visibility.Collapsed;
            Controller_Connected(null, null);
        }

        DoInitMarkerLib();
    }

    /// <summary>
    /// Combines the application data directory with the logger's directory name from the
    /// factory-level application configuration.
    /// </summary>
    private void SetPaths()
    {
        var appconfig = _marker.ConfigurationManager.LoadApplicationConfiguration(OBNELIN.Marker.Configuration.ConfigurationLevel.FactorySpecific);
        _logPath = System.IO.Path.Combine(appconfig.ApplicationDataDirectory, appconfig.LoggerConfiguration.DirectoryName);
    }

    /// <summary>
    /// Creates the scan controller and a laser device through the plugin manager. The first
    /// registered BaseScanController type is used, and a DllNotFoundException is thrown if there is
    /// none. The laser type is looked up by the exact name CO2LaserDevice, and First throws if it
    /// is missing. Both devices get labels starting with MPE_, which Window_Closing uses to remove
    /// them from a shared marker.
    /// </summary>
    private void CreateSPICE3()
    {
        var scanControllerObjects = _marker.PluginManager.GetPluginMap();
        var scanControllerType = scanControllerObjects[typeof(BaseScanController)].Keys.FirstOrDefault()
                                 ?? throw new DllNotFoundException("No scan controller plugin found, make sure at least OBNELIN.MarkerPlugin.dll is available");
        _primaryScanController = (BaseScanController)_marker.DeviceManager.AddDevice("MPE_SPICE3", scanControllerType);
        _primaryScanController.LogPath = _logPath + "SPICE3Mpe.log";
        _primaryScanController.EnableLogging = true;
        _primaryScanController.UseLaserDeviceProfile = false;
        var laserObjectType = scanControllerObjects[typeof(BaseLaserController)].Keys.First(x => x.Name == "CO2LaserDevice");
        _primaryScanController.LaserController = (BaseLaserController)_marker.DeviceManager.AddDevice("MPE_Laser", laserObjectType);
        _primaryScanController.LaserController.LaserProfile.LmWidthMode = LmWidthDefinition.UsePenValue;

        // The connection control shares the settings object and drives this controller; its
        // Connected and Disconnected events keep IsConnected and the pattern control in step.
        usrConnection.Settings = _settings;
        usrConnection.Controller = _primaryScanController;
        _primaryScanController.Connected += Controller_Connected;
        _primaryScanController.Disconnected += Controller_Disconnected;
    }

    /// <summary>
    /// Must run after _primaryScanController is set. The ResetTranformation delegate reads
    /// _scanHeads when it is called, so it reassigns whatever list the latest transfer built.
    /// </summary>
    private void DoInitMarkerLib()
    {
        usrCorrectionPattern.Marker = _marker;
        usrCorrectionPattern.Controller = _primaryScanController;
        usrCorrectionPattern.NewTable += UsrCorrectionPattern_NewTable;
        usrCorrectionPattern.LaserActivated += UsrCorrectionPattern_LaserActivated;
        usrCorrectionPattern.FieldParameter = FieldParameter;
        usrCorrectionPattern.ResetTranformation = () => _primaryScanController.AssignScanHeads(_scanHeads);
    }

    /// <summary>
    /// Example: with XAML title T, file C:\data\grid.gcd, unsaved changes and controller serial S,
    /// the title becomes "T - grid.gcd* - S"; with no file the middle part reads &lt;no file&gt;.
    /// </summary>
    private void UpdateTitle()
    {
        Title = $"{_productName} - {(string.IsNullOrEmpty(_filename) ? "<no file>" : Path.GetFileName(_filename))}{(IsDirty ? "*" : "")}";
        if (_primaryScanController != null && !string.IsNullOrWhiteSpace(_primaryScanController.SerialNumber))
            Title += $" - {_primaryScanController.SerialNumber}";
    }

    /// <summary>
    /// Central refresh after any change to the correction or the measurements: it picks the visible
    /// canvas, reassigns FieldCorrection to redraw the grids, reloads the measurement grid and
    /// layer selectors, and raises the derived flags. SetScale runs last because the scale bar
    /// depends on which canvas is visible.
    /// </summary>
    private void UpdateMainView()
    {
        if (IsFieldCorrection != (FieldCorrection.CorrectionType != CorrectionType.Power))
        {
            IsFieldCorrection = (FieldCorrection.CorrectionType != CorrectionType.Power);
            OnPropertyChanged(nameof(IsFieldCorrection));

            // When a power correction is loaded while the marking tab is open, the correction tab
            // is selected instead.
            if (!IsFieldCorrection && tiMarking.IsSelected)
                tiCorrection.IsSelected = true;
        }

        cvFieldcorrection.Visibility = IsFieldCorrection && rbGraphCorrection.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        cvPowercorrection.Visibility = !IsFieldCorrection ? Visibility.Visible : Visibility.Collapsed;
        cvErrorVector.Visibility = IsFieldCorrection && rbGraphErrorVector.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        cvErrorCloud.Visibility = IsFieldCorrection && rbGraphErrorCloud.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        // The reduced option applies to the graph being shown. For example, a 129-column
        // correction enables it while the correction graph is shown, but not while an error graph
        // shows a 3-column measurement table.
        cbReduced.IsEnabled = (rbGraphCorrection.IsChecked == true && _fieldCorrection.Columns > 65) || (rbGraphCorrection.IsChecked == false && _measurementTable.Columns > 65);

        // Reassigns the same instance only to run the setter's refresh of the grid, canvases and
        // pattern control.
        FieldCorrection = _fieldCorrection;

        measureGrid.ShowFieldPosition = FieldParameter.UseSubField && FieldParameter.IsCustomField;
        measureGrid.SetData(FieldParameter, _measurementTable.GetValues(), !IsFieldCorrection);
        measureGrid.SetMaskedCells(_measurementTable.MaskedCells);

        // Both layer selectors share one new configuration built from the correction's layer count
        // and Z field size and offset.
        slCorrectionLayer.SelectorConf = slGraphLayer.SelectorConf = new()
        {
            Type = LayerSelector.SelecorType.Layer,
            Layers = _fieldCorrection.Layers,
            FieldSizeZ = _fieldCorrection.OpticalParam.FieldSize.Z,
            FieldOffsetZ = _fieldCorrection.OpticalParam.FieldOffset.Z,
            LayersSelected = null,
        };

        slCorrectionMagnification.SelectorConf = slGraphMagnification.SelectorConf = new()
        {
            Type = LayerSelector.SelecorType.Magnification,
            Layers = _fieldCorrection.Magnifications,
            MaxZoom = _fieldCorrection.OpticalParam.MaxMagnification,
            LayersSelected = null
        };
        slCorrectionLayer.Value = _fieldCorrection.ActiveLayer;

        // If the measurements tab has become disabled while it is selected, the view falls back to
        // the correction tab.
        if (!tiMeasurements.IsEnabled && tiMeasurements.IsSelected)
            tiCorrection.IsSelected = true;

        OnPropertyChanged(nameof(IsFc3));
        OnPropertyChanged(nameof(IsExtended));
        OnPropertyChanged(nameof(IsAuxiliary));
        OnPropertyChanged(nameof(IsZoom));
        OnPropertyChanged(nameof(IsZoomOrExtended));
        cvErrorVector.InvalidateVisual();
        cvErrorCloud.InvalidateVisual();
        SetScale();
    }

    private void UpdateStatusBar()
    {
        // StatusBar doesn't update itself for some wierd reason, so we need to set the data context to null and then back
        statusBar.DataContext = null;
        statusBar.DataContext = FieldParameter;
        // The correction type is shown as its enum name.
        lblCorrectionType.Content = _fieldCorrection.CorrectionType;
        pnlSubFieldSize.Visibility = FieldParameter.UseSubField ? Visibility.Visible : Visibility.Collapsed;
        pnlMaxAngle.Visibility = FieldParameter.IsCustomMaxAngle ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Internal mode adds four more file types at filter indices 7 to 10, which are the indices
    /// ToFilterIndex and ToCorrectionType use. The save dialog always copies the open dialog's
    /// filter.
    /// </summary>
    private void UpdateInternalMode()
    {
        if (IsInternalMode)
        {
            _openCorrectionDlg.Filter = "All Files|*.*|Standard FieldCorrection Files|*.gcd|SP-ICE-3 Correction Files|*.fc3|UHSS Corrections Files (16-bit)|*.gcd|UHSS Corrections Files (20-bit)|*.fc3|PowerCorrection Files|*.pc3|Scanlab RTC-4 Correction Files|*.ctb|Scanlab RTC-5 Correction Files|*.ct5|CTI Correction Files|*.xml|SCAPS Correction Files|*.ucf";
        }
        else
        {
            _openCorrectionDlg.Filter = "All Files|*.*|Standard FieldCorrection Files|*.gcd|SP-ICE-3 Correction Files|*.fc3|UHSS Corrections Files (16-bit)|*.gcd|UHSS Corrections Files (20-bit)|*.fc3|PowerCorrection Files|*.pc3";
        }

        _saveCorrectionDlg.Filter = _openCorrectionDlg.Filter;
        OnPropertyChanged(nameof(IsInternalMode));
    }

    /// <summary>
    /// async void because setters and event handlers call it; callers do not wait for the transfer.
    /// It sends only when the controller is connected, the current file exists on disk and no
    /// transfer is running. A generated or imported correction that was never saved therefore does
    /// nothing here.
    /// </summary>
    private async void UpdateMarkingCorrectionFile()
    {
        // A window that owns its marker is disposing it on close, so no transfer is started then.
        if (_closingRequested && _disposeMarker)
            return;

        if (_primaryScanController.IsConnected && File.Exists(_filename) && _suspendSendingCorrectionFile == false)
        {
            // Power correction files (.pc3) are not sent to the card.
            if (System.IO.Path.GetExtension(_filename) == ".pc3")
                return;

            lblStatus.Content = "Sending correction file to card";
            Mouse.OverrideCursor = Cursors.Wait;

            _suspendSendingCorrectionFile = true;

            try
            {
                // Runs on the UI thread before the background step because it can show message
                // boxes and a save dialog, and any file it saves is written before the heads
                // receive Filename.
                ApplyCardTransformation();
                _scanHeads = new List<BaseScanHead> { CreateScanHead() };
                // With head index 1 a second new head goes in front, so the list holds two heads.
                if (_headIndex == 1)
                {
                    _scanHeads.Insert(0, CreateScanHead());
                }

                // Assigning the file to the heads and the controller runs in a task so the window
                // stays responsive; the pattern control's CorrectionFile is set from that task as
                // well.
                await Task.Factory.StartNew(() =>
                {
                    foreach (var scanHead in _scanHeads)
                    {
                        scanHead.CorrectionFile = Filename;
                    }

                    _primaryScanController.AssignScanHeads(_scanHeads);
                    usrCorrectionPattern.CorrectionFile = Filename;
                });
            }
            finally
            {
                // The cursor, the status label and the guard are reset even when the transfer
                // throws; the exception still leaves this async void method.
                Mouse.OverrideCursor = null;
                lblStatus.Content = "";
                _suspendSendingCorrectionFile = false;
            }
        }
    }

    /// <summary>
    /// Each call adds a new scan head device to the marker under the next MPE_ScanHead_ label. It
    /// ignores the head's XY offset, rotation and XY scale properties and sets a five-element,
    /// all-false DisableAxesOnPreview array.
    /// </summary>
    private BaseScanHead CreateScanHead()
    {
        var scanHeads = _marker.PluginManager.GetPluginMap();
        var scanHeadType = scanHeads[typeof(BaseScanHead)].Keys.FirstOrDefault() ?? throw new DllNotFoundException("No scan head plugin found, make sure at least OBNELIN.MarkerPlugin.dll is available");
        var scanHead = (BaseScanHead)_marker.DeviceManager.AddDevice($"MPE_ScanHead_{_scanHeadIndex++}", scanHeadType);
        scanHead.IgnoredProperties = ScannerProperties.OffsetXy | ScannerProperties.Rotation | ScannerProperties.ScaleXy;
        scanHead.DisableAxesOnPreview = new bool[5];
        return scanHead;
    }

    /// <summary>
    /// Sets up the measurement grid for the table type: which of the three axis columns are shown,
    /// the data scale and the column labels. Error and Focus use scale 0.001 and Power uses 1.
    /// DeltaFocus uses 1 / _deltaZ, for example 1 / 14298.75 with the default from
    /// NewMeasureTable_Executed.
    /// </summary>
    private void OnMeasurmentModeChanged()
    {
        switch (MeasurementType)
        {
            case MeasurementTable.MeasurementType.Error:
                measureGrid.VisibilityAxes = [true, true, false];
                measureGrid.DataScale = .001;
                measureGrid.AxesLabel[0] = "X";
                measureGrid.AxesLabel[1] = "Y";
                break;
            case MeasurementTable.MeasurementType.Focus:
                // Focus shows whichever axes the last NewTableDialog enabled.
                measureGrid.VisibilityAxes = _measurementVisibility;
                measureGrid.DataScale = .001;
                measureGrid.AxesLabel[0] = "X";
                measureGrid.AxesLabel[1] = "Y";
                break;
            case MeasurementTable.MeasurementType.DeltaFocus:
                measureGrid.VisibilityAxes = [false, false, true];
                measureGrid.DataScale = 1 / _deltaZ;
                measureGrid.AxesLabel[0] = "X";
                measureGrid.AxesLabel[1] = "Y";
                break;
            case MeasurementTable.MeasurementType.Power:
                measureGrid.VisibilityAxes = [true, true, false];
                measureGrid.DataScale = 1;
                measureGrid.AxesLabel[0] = "Channel0";
                measureGrid.AxesLabel[1] = "Channel1";
                break;
            default:
                // Any other type value throws.
                throw new InvalidEnumArgumentException($"Unknown type: {MeasurementType}");
        }
    }

    /// <summary>
    /// Reads the card's active field transformation and bias for _headIndex. When they are not
    /// close to neutral, it asks whether to fold them into the correction, then offers to save the
    /// file and resets a non-identity process transformation. Bias entries are turned into bits by
    /// multiplying with MaxPower20; an entry that is missing counts as zero.
    /// </summary>
    private void ApplyCardTransformation()
    {
        dmat4 cardTrans = _primaryScanController.GetActiveFieldTransformation(_headIndex);
        var bias = _primaryScanController.GetActiveBias(_headIndex);
        // The sensor-axis focus bias is at index 4 when a magnification axis exists (index 3 then
        // belongs to zoom); otherwise it is at index 3.
        var indexOfBiasFocus = FieldCorrection.HasMagnificationAxis ? 4 : 3;
        var cardFocusOffset = bias.Count > 2 ? bias[2] * FieldCorrection.MaxPower20 : 0;
        var cardFocusOffsetZoom = bias.Count > 3 ? bias[3] * FieldCorrection.MaxPower20 : 0;
        var cardFocusOffsetExt = bias.Count > indexOfBiasFocus ? bias[indexOfBiasFocus] * FieldCorrection.MaxPower20 : 0;

        // Extract final values
        Utils.GetScaleAbsRotation(cardTrans, out dvec2 cardScale, out var cardRotation);

        // Normalize rotation: GetScaleAbsRotation in 3d space, can return unbounded rotation, where a pi/2 defined as 3pi/2, by a FPGA-DSP comparison it was found out that CA-SP3 clamping the card rotation in the first and fourth quadrant, thus a value not in this quadrant will be clamped
        while (cardRotation > Math.PI / 4)
            cardRotation -= Math.PI / 2;
        // Together the two loops bring any angle into [-π/4, π/4]: 3π/4 drops to π/4 and -π/2
        // rises to 0.
        while (cardRotation < -Math.PI / 4)
            cardRotation += Math.PI / 2;

        // Treated as no transformation: rotation under 0.1 rad, both scales within 1 % of 1, both
        // offsets under 0.1, and all three focus offsets exactly zero. For example, scale 1.005
        // with rotation 0.05 returns here without asking.
        if (Math.Abs(cardRotation) < 0.1 &&
            Math.Abs(cardScale.x - 1) < 0.01 &&
            Math.Abs(cardScale.y - 1) < 0.01 &&
            Math.Abs(cardTrans.Column3.x) < 0.1 &&
            Math.Abs(cardTrans.Column3.y) < 0.1 &&
            cardFocusOffset == 0 &&
            cardFocusOffsetZoom == 0 &&
            cardFocusOffsetExt == 0)
        {
            return;
        }

        // Zoom and sensor columns are filled only for axes the correction has, so the dialog lines
        // stay aligned.
        string extentionString = FieldCorrection.HasSensorAxis ? $"{cardFocusOffsetExt:N0}" : "";
        string zoomString = FieldCorrection.HasMagnificationAxis ? $"{cardFocusOffsetZoom:N0}\t" : "\t";
        // Answering No returns without changing the correction, and the card keeps its
        // transformation.
        if (MessageBox.Show($"The following correction has been detected from the card:\n" +
                            $"Rotation [°]:\t{cardRotation * 180 / Math.PI:0.##}\n" +
                            $"Scale x,y [%]:\t{cardScale.x:0.###}\t{cardScale.y:0.###}\n" +
                            $"Offset x,y [µm] :\t{cardTrans.Column3.x:0.#}\t{cardTrans.Column3.y:0.#}\n" +
                            $"Focus offset [bit]:\t{cardFocusOffset:N0}\t{zoomString}{extentionString}" +
                            "\n\nShall they be applied to the correction file before resetting?", "Apply current SP-ICE-3 field transformation to correction file", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
        {
            return;
        }

        // The rotation, XY scale and XY offset (the translation column of the card matrix) are
        // folded into the correction values.
        FieldCorrection.ApplyTransformation(cardRotation, cardScale, cardTrans.Column3.xy);

        // Filter card focus
        for (int mag = 0; mag < FieldCorrection.Magnifications; mag++)
        {
            for (int layer = 0; layer < FieldCorrection.Layers; layer++)
            {
                for (int row = 0; row < FieldCorrection.Rows; row++)
                {
                    for (int column = 0; column < FieldCorrection.Columns; column++)
                    {
                        // Every cell of every magnification and layer gets the main focus bias on
                        // axis 2; the zoom and sensor axes get theirs only when present.
                        FieldCorrection[2, mag, layer, row, column] += cardFocusOffset;

                        if (FieldCorrection.HasMagnificationAxis)
                        {
                            FieldCorrection[FieldCorrection.AxisMagnification, mag, layer, row, column] += cardFocusOffsetZoom;
                        }

                        if (FieldCorrection.HasSensorAxis)
                        {
                            FieldCorrection[FieldCorrection.AxisSensor, mag, layer, row, column] += cardFocusOffsetExt;
                        }
                    }
                }
            }
        }

        _primaryScanController.AssignScanHead(CreateScanHead());

        MessageBox.Show($"Transformation successfully applied.\nPlease save the updated correction file.", "Save transformed correction", MessageBoxButton.OK, MessageBoxImage.Information);

        // If Save As is cancelled, the transformed values exist only in memory; IsDirty is set so
        // the title shows it, and the user is warned.
        if (!SaveAsCorrections())
        {
            IsDirty = true;
            MessageBox.Show("Be sure to save the correction file before marking.\nOtherwise the card will mark the pattern with the untransformed correction file.", "Correction file mismatch", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // Resets the process transformation to identity only if it differs, then reports the
        // reset.
        if (_primaryScanController.GetProcessTransformation() != dmat4.Identity)
        {
            _primaryScanController.SetProcessTransformation(dmat4.Identity);
            MessageBox.Show("Process transformation reseted.", "Process transformation.", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so setters can call this without
    /// arguments.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private void ToggleInternalMode_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        IsInternalMode = !IsInternalMode;
        UpdateInternalMode();
    }

    /// <summary>
    /// Saves to a full path in three steps. First, values beyond the field limits are clipped after
    /// the user confirms; Power, Hs16 and Hs20 are exempt. Second, the file on disk is backed up
    /// under a free name. Third, the correction is written and marked clean. A name without a
    /// backslash, such as a generated default name, has never been saved, so it goes through Save
    /// As instead.
    /// </summary>
    private bool DoSaveCorrections(string filename)
    {
        if (filename.IndexOf('\\') < 0)
            return SaveAsCorrections();

        if (_fieldCorrection.CorrectionType != CorrectionType.Power &&
            _fieldCorrection.CorrectionType != CorrectionType.Hs16 &&
            _fieldCorrection.CorrectionType != CorrectionType.Hs20 &&
            _fieldCorrection.ExceedsLimit())
        {
            // Cancel aborts the save and leaves the values unclipped.
            if (MessageBox.Show("The field correction exceeds the borders of the field.\nBy saving, the correction values will be truncated to fit the size of the field.", "Truncate correction values", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.Cancel)
                return false;
            _fieldCorrection.ClipCorrections();
            UpdateMainView();
        }

        // Backs up the file currently loaded (Filename), and only if it exists; the copy is named
        // after the target file and placed in the backup folder.
        if (_settings.CreateBackup && File.Exists(Filename))
        {
            CreateDirectoryWithAccess(_settings.BackupPath);
            var destinationPath = _settings.BackupPath + "\\" + Path.GetFileName(filename);

            // Finds an unused name. For example, if the backup folder holds lens.gcd and
            // lens_1.gcd, then lens becomes lens_1 (taken), which is split at the underscore and
            // counted up to lens_2.gcd.
            while (File.Exists(destinationPath))
            {
                var filenameOnly = Path.GetFileNameWithoutExtension(destinationPath);

                if (filenameOnly.Contains("_"))
                {
                    var parts = filenameOnly.Split('_');
                    int.TryParse(parts.Last(), out var backupIndex);

                    backupIndex++;

                    parts[parts.Length - 1] = backupIndex.ToString();
                    filenameOnly = string.Join("_", parts);
                }
                else
                {
                    filenameOnly += "_1";
                }

                destinationPath = _settings.BackupPath + "\\" + filenameOnly + Path.GetExtension(filename);
            }

            File.Copy(Filename, destinationPath);
        }

        // Clearing IsDirty after writing starts a transfer of the new file to a connected card.
        _fieldCorrection.Save(filename);
        FileSaved = true;
        Filename = filename;
        IsDirty = false;

        return true;
    }

    /// <summary>
    /// Maps a type to the one-based filter index of the open and save filter strings: 2 to 6 for
    /// the always-listed types. The four internal-only types get 7 to 10 in internal mode and fall
    /// back to 2 (Standard) otherwise, because their filters are not listed then.
    /// </summary>
    private int ToFilterIndex(CorrectionType type)
    {
        switch (type)
        {
            case CorrectionType.Standard:
                return 2;
            case CorrectionType.SpIce3:
                return 3;
            case CorrectionType.Hs16:
                return 4;
            case CorrectionType.Hs20:
                return 5;
            case CorrectionType.Power:
                return 6;
            case CorrectionType.Rtc4:
                return IsInternalMode ? 7 : 2;
            case CorrectionType.Rtc5:
                return IsInternalMode ? 8 : 2;
            case CorrectionType.XmlUtah:
                return IsInternalMode ? 9 : 2;
            case CorrectionType.XmlScaps:
                return IsInternalMode ? 10 : 2;
            default:
                return 2;
        }
    }

    /// <summary>
    /// Reverse of ToFilterIndex. With index 1 (All Files) the lower-cased extension decides, so
    /// C:\a\b.FC3 maps to SpIce3. Index 2 and unknown indices give Standard, and internal-only
    /// types need internal mode.
    /// </summary>
    private CorrectionType ToCorrectionType(int filterIndex, string fileName)
    {
        switch (filterIndex)
        {
            case 1:
                return System.IO.Path.GetExtension(fileName).ToLower() switch
                {
                    ".fc3" => CorrectionType.SpIce3,
                    ".pc3" => CorrectionType.Power,
                    ".ctb" => IsInternalMode ? CorrectionType.Rtc4 : CorrectionType.Standard,
                    ".ct5" => IsInternalMode ? CorrectionType.Rtc5 : CorrectionType.Standard,
                    ".xml" => IsInternalMode ? CorrectionType.XmlUtah : CorrectionType.Standard,
                    ".ucf" => IsInternalMode ? CorrectionType.XmlScaps : CorrectionType.Standard,
                    _ => CorrectionType.Standard
                };
            case 3:
                return CorrectionType.SpIce3;
            case 4:
                return CorrectionType.Hs16;
            case 5:
                return CorrectionType.Hs20;
            case 6:
                return CorrectionType.Power;
            case 7:
                return IsInternalMode ? CorrectionType.Rtc4 : CorrectionType.Standard;
            case 8:
                return IsInternalMode ? CorrectionType.Rtc5 : CorrectionType.Standard;
            case 9:
                return IsInternalMode ? CorrectionType.XmlUtah : CorrectionType.Standard;
            case 10:
                return IsInternalMode ? CorrectionType.XmlScaps : CorrectionType.Standard;
            default:
                return CorrectionType.Standard;
        }
    }

    /// <summary>
    /// Presets the dialog from the current type and file name. The filter the user leaves selected
    /// can change the correction type before saving; UpdateMainView and UpdateStatusBar then show
    /// the new type.
    /// </summary>
    private bool SaveAsCorrections()
    {
        _saveCorrectionDlg.FilterIndex = ToFilterIndex(_fieldCorrection.CorrectionType);
        _saveCorrectionDlg.FileName = Path.GetFileName(Filename);

        if (_saveCorrectionDlg.ShowDialog() != true)
            return false;

        var correctionType = ToCorrectionType(_saveCorrectionDlg.FilterIndex, _saveCorrectionDlg.FileName);
        if (correctionType != FieldCorrection.CorrectionType)
        {
            FieldCorrection.CorrectionType = correctionType;
            UpdateMainView();
            UpdateStatusBar();
        }

        var filename = Filename;

        // For Standard corrections, the .txt file next to the current file (the one LoadInfo reads
        // on open) is copied next to the new file, overwriting any existing copy, unless both
        // paths are the same.
        if (_fieldCorrection.CorrectionType == CorrectionType.Standard)
        {
            var filenameHead = Path.GetDirectoryName(filename) + @"\" + Path.GetFileNameWithoutExtension(filename) + ".txt";
            if (File.Exists(filenameHead))
            {
                var target = Path.GetDirectoryName(_saveCorrectionDlg.FileName) + @"\" + 
                             Path.GetFileNameWithoutExtension(_saveCorrectionDlg.FileName) + ".txt";
                if (filenameHead != target)
                {
                    File.Copy(filenameHead, target, overwrite: true);
                }
            }
        }

        // A failed or cancelled save returns before the path reaches the recent list.
        if (!DoSaveCorrections(_saveCorrectionDlg.FileName))
            return false;

        AddRecentDocument(_saveCorrectionDlg.FileName);

        if (IsFieldCorrection)
            PathChanged?.Invoke(_saveCorrectionDlg.FileName);

        return true;
    }

    /// <summary>
    /// Uses the known file name when there is one; otherwise it asks for one.
    /// </summary>
    private bool SaveCorrections()
    {
        if (!String.IsNullOrEmpty(Filename))
            return DoSaveCorrections(Filename);

        return SaveAsCorrections();
    }

    /// <summary>
    /// Returns true when the caller may go on: nothing to save, the user chose No (changes are
    /// discarded), or the user chose Yes and the save succeeded. Cancel, or a cancelled or failed
    /// save, returns false.
    /// </summary>
    private bool WarnAndSaveIfDirty()
    {
        if (!IsDirty)
            return true;

        var result = MessageBox.Show("You still have unsaved changes. Do you want to save them now?", "WARNING", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (result == MessageBoxResult.Cancel)
            return false;

        if (result == MessageBoxResult.Yes)
            return SaveCorrections();

        return true;
    }

    /// <summary>
    /// The type comes from the chosen filter or extension. A new FieldCorrection object is created
    /// only when the type changes; otherwise the existing object loads the file in place. Unlike
    /// OpenFile, this path reads the sidecar .txt header for every type and always replaces the
    /// measurement table.
    /// </summary>
    private void OpenFC_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        if (!WarnAndSaveIfDirty())
            return;

        if (_openCorrectionDlg.ShowDialog() != true)
            return;

        // New correction type?
        var correctionType = ToCorrectionType(_openCorrectionDlg.FilterIndex, _openCorrectionDlg.FileName);
        if (correctionType != FieldCorrection.CorrectionType)
        {
            FieldCorrection = new FieldCorrection(correctionType);
        }

        // Both correction sliders are reset to the first layer and magnification; their change
        // handlers set the matching active indices on the correction.
        slCorrectionLayer.Value = 0;
        slCorrectionMagnification.Value = 0;

        var filename = _openCorrectionDlg.FileName;
        var filenameHead = System.IO.Path.GetDirectoryName(filename) + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(filename) + ".txt";

        FieldCorrection.Load(filename);
        Filename = filename;

        if (File.Exists(filenameHead))
        {
            FieldCorrection.LoadInfo(filenameHead);
        }

        LoadFieldParameter();

        IsDirty = false;
        UpdateMainView();
        UpdateStatusBar();

        // CreateMeasureTable selects tab 1, so the previously selected tab is restored afterwards.
        // A new 3 x 3 Error or Power table replaces the old measurements.
        var selectedTab = tabDataView.SelectedIndex;
        var mode = IsFieldCorrection ? MeasurementTable.MeasurementType.Error : MeasurementTable.MeasurementType.Power;
        MeasurementType = mode;
        CreateMeasureTable(mode, 3, 3, 1);
        tabDataView.SelectedIndex = selectedTab;

        AddRecentDocument(filename);
    }

    /// <summary>
    /// Moves the path to the front without duplicates and keeps at most 10 entries; adding an 11th
    /// distinct path drops the one at index 10. The settings are saved on every call.
    /// </summary>
    private void AddRecentDocument(string path)
    {
        RecentDocuments.Remove(path);
        RecentDocuments.Insert(0, path);

        if (RecentDocuments.Count > 10)
            RecentDocuments.RemoveAt(10);

        SaveConfiguration();
    }

    private void OpenRecentFC_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        // A command without a parameter does nothing.
        if (e.Parameter == null)
            return;

        var filename = e.Parameter.ToString();

        if (!WarnAndSaveIfDirty())
            return;

        OpenFile(filename);
    }

    /// <summary>
    /// Opens a file chosen by drag-and-drop, the recent list or a caller outside the window, and
    /// picks the type from the extension alone. The callers in this window run WarnAndSaveIfDirty
    /// first. Unlike OpenFC, it always creates a new FieldCorrection and keeps the measurement
    /// table.
    /// </summary>
    public void OpenFile(string fileName)
    {
        CorrectionType correctionType;
        bool isGenericCorrection = false;
        switch (System.IO.Path.GetExtension(fileName).ToLower())
        {
            case ".fc3":
                correctionType = CorrectionType.SpIce3;
                break;
            case ".pc3":
                correctionType = CorrectionType.Power;
                break;
            case ".ctb":
                correctionType = IsInternalMode ? CorrectionType.Rtc4 : CorrectionType.Standard;
                break;
            case ".ct5":
                correctionType = IsInternalMode ? CorrectionType.Rtc5 : CorrectionType.Standard;
                break;
            case ".xml":
                correctionType = IsInternalMode ? CorrectionType.XmlUtah : CorrectionType.Standard;
                break;
            case ".ucf":
                correctionType = IsInternalMode ? CorrectionType.XmlScaps : CorrectionType.Standard;
                break;
            // Raw data files are not loaded directly; they go through the import dialog with the
            // path filled in.
            case ".txz":
            case ".rmx":
                ImportFile(fileName);
                return;
            default:
                correctionType = CorrectionType.Standard;
                // Only extensions not listed above, .gcd among them, read the sidecar .txt header
                // below.
                isGenericCorrection = true;
                break;
        }

        FieldCorrection = new FieldCorrection(correctionType);

        var filenameHead = System.IO.Path.GetDirectoryName(fileName) + System.IO.Path.DirectorySeparatorChar +
                           System.IO.Path.GetFileNameWithoutExtension(fileName) + ".txt";

        FieldCorrection.Load(fileName);
        Filename = fileName;

        if (isGenericCorrection && File.Exists(filenameHead))
        {
            FieldCorrection.LoadInfo(filenameHead);
        }

        LoadFieldParameter();
        IsDirty = false;
        UpdateMainView();
        UpdateStatusBar();
        AddRecentDocument(fileName);
    }

    private void ImportFC_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        if (!WarnAndSaveIfDirty())
            return;

        ImportFile(null);
    }

    /// <summary>
    /// filePath preselects a file in the import dialog; null leaves the choice to the user. A
    /// Standard import of .json or .rmx is treated as SpIce3 before importing, and any Standard
    /// import becomes SpIce3 afterwards. Nothing is written to disk, so the result is left dirty.
    /// </summary>
    private void ImportFile(string filePath)
    {
        var dlg = new ImportDialog(filePath)
        {
            Title = "Import Field/Power Corrections",
            Owner = this
        };

        if (dlg.ShowDialog() != true)
            return;

        var correctionType = dlg.CorType;
        var extension = System.IO.Path.GetExtension(dlg.FileName).ToLower();
        if (correctionType == CorrectionType.Standard)
        {
            if (extension == ".json" || extension == ".rmx")
            {
                correctionType = CorrectionType.SpIce3;
            }
        }

        if (correctionType != FieldCorrection.CorrectionType)
        {
            FieldCorrection.CorrectionType = correctionType;
        }

        // The dialog's angle is halved for each axis; for example, 40 gives MaxAngleX = MaxAngleY
        // = 20.
        FieldCorrection.MaxAngleX = FieldCorrection.MaxAngleY = dlg.MaxAngle / 2;
        FieldCorrection.MaxLensTravel = dlg.MaxLensTravel;

        var filename = dlg.FileName;
        FieldCorrection.Import(filename);

        if (dlg.CorType == CorrectionType.Standard)
        {
            FieldCorrection.CorrectionType = CorrectionType.SpIce3;
        }

        // The name gets the native extension while the file itself stays unwritten; for example,
        // C:\m\scan.txz becomes C:\m\scan.fc3 for a SpIce3 result. Because it contains a
        // backslash, a later save writes directly to that path.
        Filename = filename.Replace(System.IO.Path.GetExtension(filename), FieldCorrection.CorrectionType == CorrectionType.Power ? ".pc3" : FieldCorrection.CorrectionType == CorrectionType.SpIce3 ? ".fc3" : ".gcd");

        // Use field size and optical parameters from correction file
        FieldParameter.SetDefaultsFrom(FieldCorrection);

        IsDirty = true;
        UpdateMainView();
        UpdateStatusBar();
        // Copies the grid's current values back into the measurement table after the view refresh.
        UpdateMeasurementTable();
    }

    /// <summary>
    /// Copies defaults from the correction into FieldParameter. Only when the X, Y or Z field size
    /// differs from before does it restore a sub-field stored for the same X/Y size (or reset the
    /// sub-field) and clear the measurement table. The comparison must come first, because
    /// SetDefaultsFrom overwrites the sizes.
    /// </summary>
    private void LoadFieldParameter()
    {
        var isFieldSizeChanged = FieldParameter.FieldSizeX != FieldCorrection.FieldSizeX ||
                                 FieldParameter.FieldSizeY != FieldCorrection.FieldSizeY ||
                                 FieldParameter.FieldSizeZ != FieldCorrection.FieldSizeZ;

        FieldParameter.SetDefaultsFrom(FieldCorrection);

        if (isFieldSizeChanged)
        {
            // Field size changed, maybe there is an associated sub field?
            var associated = _settings.FieldParameters.FirstOrDefault(x => x.FieldSizeX == FieldCorrection.FieldSizeX && x.FieldSizeY == FieldCorrection.FieldSizeY);
            if (associated != null)
            {
                FieldParameter.CopySubfieldFrom(associated);
            }
            else
            {
                FieldParameter.ResetSubfield();
            }

            _measurementTable.Reset();
        }
    }

    /// <summary>
    /// Keeps one stored entry per X/Y field size: matching entries are removed and a copy is added,
    /// so later edits to FieldParameter do not change the stored one. The settings are then saved.
    /// </summary>
    private void StoreFieldParameter()
    {
        _settings.FieldParameters.RemoveWhere(x => x.FieldSizeX == FieldParameter.FieldSizeX && x.FieldSizeY == FieldParameter.FieldSizeY);
        var storeParameters = new FieldParameter();
        storeParameters.CopyFrom(FieldParameter);
        _settings.FieldParameters.Add(storeParameters);

        SaveConfiguration();
    }

    /// <summary>
    /// Generates a correction from optical parameters. Without a name from the dialog, _filename
    /// becomes GeneratedFieldCorrection plus FieldSizeX / 1000 in four digits, for example
    /// GeneratedFieldCorrection0100 for 100000. Such a name has no backslash, so the first save
    /// goes through Save As.
    /// </summary>
    private void GenerateFC_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        if (!WarnAndSaveIfDirty())
            return;

        var dlg = new GenerateFcDialog();

        if (dlg.ShowDialog() != true)
            return;

        FieldCorrection = AxialscanCorrection.CalculateCorrection(dlg.OpticalParameter);
        LoadFieldParameter();

        _filename = string.IsNullOrEmpty(dlg.Filename) ? $"GeneratedFieldCorrection{FieldParameter.FieldSizeX / 1000.0:0000}" : dlg.Filename;

        IsDirty = true;
        UpdateMainView();
        UpdateStatusBar();
    }

    /// <summary>
    /// Generates a power correction with a default name built like the generated field correction
    /// name. The measurement table is recreated as a 3 x 3 Power table only when the previous
    /// correction was not a power correction, so existing power measurements survive a
    /// regeneration.
    /// </summary>
    private void GeneratePC_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        if (!WarnAndSaveIfDirty())
            return;

        var dlg = new GeneratePcDialog(FieldParameter) { Owner = this };

        if (dlg.ShowDialog() != true)
            return;

        bool wasPowerCorrection = FieldCorrection.CorrectionType == CorrectionType.Power;

        FieldCorrection = dlg.FieldCorr;
        LoadFieldParameter();

        _filename = $"GeneratedPowerCorrection{FieldParameter.FieldSizeX / 1000.0:0000}";

        IsDirty = true;
        MeasurementType = MeasurementTable.MeasurementType.Power;
        if (!wasPowerCorrection)
        {
            CreateMeasureTable(MeasurementTable.MeasurementType.Power, 3, 3, 1);
        }

        UpdateMainView();
        UpdateStatusBar();
    }

    /// <summary>
    /// Requires a valid single-layer correction to derive the focus-shifter correction from;
    /// otherwise it explains what is missing and returns.
    /// </summary>
    private void GenerateFsFC_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        if (!FieldCorrection.HasValidCorrections)
        {
            MessageBox.Show("Load the associated *.gcd or *.txz file first.", "Correction File missing", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (FieldCorrection.Layers != 1)
        {
            MessageBox.Show("The correction file should consist of only one layer.", "Wrong number of layers", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dlg = new GenerateFocusShifterFcDialog();

        if (dlg.ShowDialog() != true)
            return;

        var focusShifterParams = dlg.FocusShifterParameter;
        FieldCorrection = FocusShifterCorrection.CalculateCorrection(focusShifterParams, FieldCorrection);
        LoadFieldParameter();
        IsDirty = true;
        UpdateMainView();
        UpdateStatusBar();
    }

    private void SaveFC_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        SaveCorrections();
    }

    private void SaveAsFC_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        SaveAsCorrections();
    }

    /// <summary>
    /// _closingRequested is true while WarnAndSaveIfDirty runs, so a save made here starts no card
    /// transfer when the marker is owned and about to be disposed. Cancelling clears it again. With
    /// a shared marker, only devices whose short label starts with MPE_ are removed; ToList takes a
    /// snapshot because removing changes the device collection.
    /// </summary>
    private void Window_Closing(object sender, CancelEventArgs e)
    {
        _closingRequested = true;
        e.Cancel = !WarnAndSaveIfDirty();
        _closingRequested = !e.Cancel;

        if (e.Cancel)
        {
            _closingRequested = false;
            return;
        }

        if (_disposeMarker)
        {
            _marker.Dispose();
        }
        else
        {
            foreach (var devicename in _marker.DeviceManager.Devices.Select(x => x.PluginMetadata.ShortLabel).Where(x => x.StartsWith("MPE_")).ToList())
            {
                _marker.DeviceManager.RemoveDevice(devicename);
            }
        }
    }

    private void Exit_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// The dialog edits a clone, so Cancel leaves FieldParameter untouched; field size editing is
    /// disabled for SpIce3 corrections. On OK the values are written into the correction, passed to
    /// the table and pattern control, and stored per field size.
    /// </summary>
    private void ChangeField_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        var dlg = new FieldParameterDialog
        {
            FieldParameter = FieldParameter.Clone() as FieldParameter,
            Owner = this,
            CanEditFieldSize = _fieldCorrection.CorrectionType != CorrectionType.SpIce3
        };

        if (dlg.ShowDialog() != true)
            return;

        FieldParameter.CopyFrom(dlg.FieldParameter);
        FieldParameter.ApplyTo(_fieldCorrection);
        _measurementTable.FieldParameter = FieldParameter;
        usrCorrectionPattern.FieldParameter = FieldParameter;
        StoreFieldParameter();
        UpdateMainView();
        UpdateStatusBar();
    }

    /// <summary>
    /// The dialog returns a resampled correction; FieldParameter takes its defaults from it.
    /// </summary>
    private void ChangeDimension_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        var dlg = new InterpolateDialog(_fieldCorrection) { Owner = this };

        if (dlg.ShowDialog() != true)
            return;

        FieldCorrection = dlg.FieldCorrection;
        FieldParameter.SetDefaultsFrom(FieldCorrection);
        IsDirty = true;
        UpdateMainView();
        UpdateStatusBar();
    }

    /// <summary>
    /// The header dialog is modeless; the results are taken over in ChangeHeaderSuccess when it
    /// raises DialogSuccess.
    /// </summary>
    private void ChangeHeader_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        var dlg = new HeaderDialog(FieldCorrection.OpticalParam, FieldCorrection.ExtraInfo, FieldCorrection.Metadata, IsInternalMode) { Owner = this };
        dlg.DialogSuccess += ChangeHeaderSuccess;
        dlg.Show();
    }

    private void ConvertTo2D_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        var dlg = new ConvertTo2DDialog(FieldCorrection.Layers) { Owner = this };

        if (dlg.ShowDialog() != true)
            return;

        // Reduces the correction to the one layer chosen in the dialog.
        FieldCorrection.ConvertTo2D(dlg.SelectedLayer);
        IsDirty = true;
        UpdateMainView();
    }

    /// <summary>
    /// Enabled only when the correction has more than one layer.
    /// </summary>
    private void ConvertTo2D_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        e.CanExecute = FieldCorrection.Layers > 1;
    }

    private void ChangeHeaderSuccess(object sender, EventArgs e)
    {
        // Item1 to Item3 are the optical parameters, extra info and metadata, in the order the
        // dialog received them.
        var header = ((HeaderDialog)sender).GetResult();

        FieldCorrection.OpticalParam = header.Item1;
        FieldCorrection.ExtraInfo = header.Item2;
        FieldCorrection.Metadata = header.Item3;
        FieldParameter.SetDefaultsFrom(FieldCorrection);
        IsDirty = true;
        UpdateMainView();
        UpdateMeasurementSlider();
        UpdateStatusBar();
    }

    /// <summary>
    /// Search order: the base directory, then ..\Documentation, then a Doc folder five levels up;
    /// the first match opens with the shell's default PDF handler.
    /// </summary>
    private void Documentation_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        string path = AppContext.BaseDirectory;
        var files = Directory.GetFiles(path, _manualName);
        if (files.Length == 0 && Directory.Exists(System.IO.Path.Combine(path, "..", "Documentation")))
        {
            files = Directory.GetFiles(System.IO.Path.Combine(path, "..", "Documentation"), _manualName);
        }

        if (files.Length == 0 && Directory.Exists(System.IO.Path.Combine(path, "..", "..", "..", "..", "..", "Doc")))
        {
            files = Directory.GetFiles(System.IO.Path.Combine(path, "..", "..", "..", "..", "..", "Doc"), _manualName);
        }

        if (files.Length == 0)
        {
            MessageBox.Show($"Documentation not found.", $"Documentation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        Process.Start(new ProcessStartInfo { UseShellExecute = true, FileName = files[0] });
    }

    /// <summary>
    /// Header lines shared by both clipboard formats; sub-field and maximum-angle lines appear only
    /// when those are customised.
    /// </summary>
    private void BuildCorrectionInfo(StringBuilder sb)
    {
        sb.AppendFormat("Filename:\t\t{0}\n", _filename);
        sb.AppendFormat("Correction Type:\t\t{0}\n", _fieldCorrection.CorrectionType);
        sb.AppendFormat("Field Size [um]:\t\t{0}\n", FieldParameter.FieldSizeX);
        if (FieldParameter.IsCustomField)
        {
            sb.AppendFormat("Sub Field Size [um]:\t\t{0}\t{1}\n", FieldParameter.SubFieldSizeX, FieldParameter.SubFieldSizeY);
            sb.AppendFormat("Sub Field Offset [um]:\t\t{0}\t{1}\n", FieldParameter.OffsetX, FieldParameter.OffsetY);
        }
        if (FieldParameter.IsCustomMaxAngle)
        {
            sb.AppendFormat("Max Scan Angle [deg]:\t\t{0}\t{1}\n", FieldParameter.MaxAngleX, FieldParameter.MaxAngleY);
        }
    }

    /// <summary>
    /// One tab-separated line per grid point, rows outer and columns inner, starting at 0/0
    /// bottom-left; a 3 x 3 grid gives 9 lines. Field corrections list axes 0 to 2, power
    /// corrections only axis 0.
    /// </summary>
    private void CopyCorrection1D()
    {
        var sb = new StringBuilder();
        BuildCorrectionInfo(sb);
        sb.AppendLine();
        sb.AppendLine("Row/Column 0/0 represents the bottom-left corner");
        sb.AppendLine();
        sb.AppendLine("Row\tColumn\t" + (IsFieldCorrection ? "Field X\tField Y\tField Z" : "Value"));

        for (int row = 0; row < FieldCorrection.Rows; row++)
        {
            for (int col = 0; col < FieldCorrection.Columns; col++)
            {
                double[] value = FieldCorrection[row, col];
                if (IsFieldCorrection)
                {
                    sb.AppendFormat("{0}\t{1}\t{2}\t{3}\t{4}\n", row, col, value[0], value[1], value[2]);
                }
                else
                {
                    sb.AppendFormat("{0}\t{1}\t{2}\n", row, col, value[0]);
                }
            }
        }

        Clipboard.SetText(sb.ToString());
    }

    /// <summary>
    /// Rows are written from the highest index down, so the first text line is the +Y edge and
    /// column 0 is -X, matching the corner notes in CopyCorrection2D.
    /// </summary>
    private void BuildCorrection2D(StringBuilder sb, int axis)
    {
        for (int row = FieldCorrection.Rows - 1; row >= 0; row--)
        {
            sb.AppendLine(string.Join("\t", Enumerable.Range(0, FieldCorrection.Columns).Select(column => FieldCorrection[axis, row, column].ToString()).ToArray()));
        }
    }

    private void CopyCorrection2D()
    {
        var sb = new StringBuilder();
        BuildCorrectionInfo(sb);
        sb.AppendLine();
        sb.AppendLine("Top-Left item represents -X / +Y");
        sb.AppendLine("Top-Right item represents +X / +Y");
        sb.AppendLine("Bottom-Left item represents -X / -Y");
        sb.AppendLine("Bottom-Right item represents +X / -Y");
        sb.AppendLine();

        // Power corrections get one unlabelled block for axis 0; field corrections get labelled X,
        // Y and Z blocks.
        if (IsFieldCorrection)
        {
            sb.AppendLine("X FieldCorrection");
        }

        BuildCorrection2D(sb, 0);
        sb.AppendLine();
        if (IsFieldCorrection)
        {
            sb.AppendLine("Y FieldCorrection");
            BuildCorrection2D(sb, 1);
            sb.AppendLine();
            sb.AppendLine("Z FieldCorrection");
            BuildCorrection2D(sb, 2);
        }

        Clipboard.SetText(sb.ToString());
    }

    private void CopyAsTable_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        CopyCorrection2D();
    }

    private void CopyAsList_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        CopyCorrection1D();
    }

    private void UsrCorrectionPattern_LaserActivated(object sender, EventArgs e)
    {
        // The pattern control passes LaserEventArgs through a plain EventArgs parameter, so the
        // cast is required.
        LaserActive = ((LaserEventArgs)e).isActive;
        OnPropertyChanged(nameof(LaserActive));
    }

    /// <summary>
    /// The active layer and magnification are reset to 0 so they point into the new table. Rows
    /// come before columns in this signature, while CreateNewTable takes columns first.
    /// IsErrorTable follows the mode.
    /// </summary>
    private void CreateMeasureTable(MeasurementTable.MeasurementType mode, int rows, int columns, int layers, int magnifications = 1, int?[] layersSelected = null, int?[] magnificationsSelected = null)
    {
        _measurementTable.ActiveLayer = 0;
        _measurementTable.ActiveMagnification = 0;
        _measurementTable.Create(rows, columns, layers, magnifications, layersSelected, magnificationsSelected, mode);
        UpdateMainView();
        UpdateMeasurementSlider();
        tabDataView.SelectedIndex = 1;

        IsErrorTable = mode == MeasurementTable.MeasurementType.Error;
    }

    private void UsrCorrectionPattern_NewTable(object sender, EventArgs e)
    {
        var ntArgs = (NewTableEventArgs)e;
        // Forwards the pattern control's request with columns before rows, as CreateNewTable
        // expects.
        CreateNewTable(ntArgs.Columns, ntArgs.Rows, ntArgs.Layers, ntArgs.Magnifications, ntArgs.LayersSelected, ntArgs.MagnificationsSelected, ntArgs.Silent, ntArgs.Mode, ntArgs.DeltaZ);
    }

    private void NewMeasureTable_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        // Menu default: a 3 x 3 single-layer error table, with the dialog shown (not silent).
        CreateNewTable(3, 3, 1, 1, null, null, false, MeasurementTable.MeasurementType.Error, 14298.75);
    }

    /// <summary>
    /// In silent mode the dialog is created but never shown, and its property values are used as
    /// they are.
    /// </summary>
    private void CreateNewTable(int columns, int rows, int layers, int magnifications, int?[] layersSelected, int?[] magnificationsSelected, bool silent, MeasurementTable.MeasurementType type, double deltaZ)
    {
        var tableDlg = new NewTableDialog(FieldCorrection, columns, rows, layers, magnifications, layersSelected, magnificationsSelected, type, deltaZ) { Owner = this };

        if (!silent)
        {
            if (tableDlg.ShowDialog() != true)
                return;
        }

        _deltaZ = tableDlg.DeltaZ;
        _validateLineRange = silent;

        // Power corrections always get a Power table, whatever mode the dialog returned.
        type = IsFieldCorrection ? tableDlg.Mode : MeasurementTable.MeasurementType.Power;

        CreateMeasureTable(type, tableDlg.Rows, tableDlg.Columns, tableDlg.Layers, tableDlg.Magnifications, tableDlg.LayersSelected, tableDlg.MagnificationsSelected);

        switch (MeasurementType)
        {
            case MeasurementTable.MeasurementType.Focus:
                {
                    FieldCorrection.MaxLensTravel = tableDlg.MaxLensTravel;
                    _measurementVisibility = tableDlg.Visability;

                    var data = new double[3, _measurementTable.Magnifications, _measurementTable.Layers, _measurementTable.Rows, _measurementTable.Columns];
                    // Samples the correction at evenly spaced points. For example, 65 correction
                    // columns and a 3-column table give (65 - 1) / (3 - 1) = 32, so columns 0, 32
                    // and 64 are read. A single-layer table uses step 1, which avoids dividing by
                    // zero.
                    int skipColumns = (FieldCorrection.Columns - 1) / (_measurementTable.Columns - 1);
                    int skipRows = (FieldCorrection.Rows - 1) / (_measurementTable.Rows - 1);
                    int skipLayer = _measurementTable.Layers == 1 ? 1 : (FieldCorrection.Layers - 1) / (_measurementTable.Layers - 1);

                    for (int mag = 0; mag < _measurementTable.Magnifications; mag++) {
                        for (int layer = 0; layer < _measurementTable.Layers; layer++) {
                            for (int row = 0; row < _measurementTable.Rows; row++) {
                                for (int column = 0; column < _measurementTable.Columns; column++) {
                                    // Converts Z bits to lens travel. A value of half of
                                    // MaxPower20 with MaxLensTravel 11000 becomes 5500;
                                    // BtnApplyError_Click reverses this.
                                    data[2, mag, layer, row, column] = _fieldCorrection[2, mag, layer * skipLayer, row * skipRows, column * skipColumns] / FieldCorrection.MaxPower20 * FieldCorrection.MaxLensTravel;

                                    // axis1 (x) and axis2 (y) are left to zero
                                    data[0, mag, layer, row, column] = data[1, mag, layer, row, column] = 0;
                                }
                            }
                        }
                    }

                    _measurementTable.SetData(data);
                }

                break;
            case MeasurementTable.MeasurementType.DeltaFocus:
                // DeltaFocus starts with an all-zero table.
                var data3D = new double[3, _measurementTable.Magnifications, _measurementTable.Layers, _measurementTable.Rows, _measurementTable.Columns];
                _measurementTable.SetData(data3D);
                break;
            case MeasurementTable.MeasurementType.Error:
            default:
                break;
        }

        // Re-applies the grid setup so the _deltaZ and _measurementVisibility just taken from the
        // dialog take effect even if the table type did not change.
        OnMeasurmentModeChanged();
        UpdateMainView();
        UpdateMeasurementSlider();
        tabDataView.SelectedIndex = 1;
    }

    private void LoadMeasureTable_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        var dlg = new LoadTableDialog() { Owner = this };

        if (dlg.ShowDialog() != true)
            return;

        // KeepTable is passed on to the table's loader.
        _measurementTable.Load(dlg.FileName, dlg.KeepTable);

        UpdateMeasurementSlider();
        UpdateMainView();
        tabDataView.SelectedIndex = 1;
        UpdateStatistics();
    }

    private void ImportMeasureList_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        if (_importMeasurementDlg.ShowDialog() != true)
            return;

        // The list is read into the table's current row and column count.
        _measurementTable.ImportList(_importMeasurementDlg.FileName, _measurementTable.Rows, _measurementTable.Columns);

        UpdateMeasurementSlider();
        UpdateMainView();
        tabDataView.SelectedIndex = 1;
    }

    private void SaveMeasureTable_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        // Pulls the grid's edits into the table before the dialog opens.
        UpdateMeasurementTable();

        if (_saveMeasurementDlg.ShowDialog() != true)
            return;

        measureGrid.UpdateSource();
        _measurementTable.Save(_saveMeasurementDlg.FileName);
    }

    /// <summary>
    /// Millimetre offsets are multiplied by 1000, so 0.5 mm is passed as 500, and shift X and Y
    /// only. Bit offsets are multiplied by the dialog's BitScale and added to every cell of every
    /// magnification and layer, on each axis the correction has.
    /// </summary>
    private void ApplyOffset_Executed(object sender, RoutedEventArgs e)
    {
        var offSetWindow = new OffSetDialog(FieldCorrection.HasMagnificationAxis, FieldCorrection.HasSensorAxis, FieldCorrection.HasAuxiliaryAxis) { Owner = this };

        if (offSetWindow.ShowDialog() != true)
            return;

        if (offSetWindow.UnitMm)
        {
            // Mm
            double[] offsets = [offSetWindow.XOffset * 1000, offSetWindow.YOffset * 1000];
            _fieldCorrection.ApplyOffset(offsets);

            MessageBox.Show($"Successfully applied an offset of {offSetWindow.XOffset} mm in X and {offSetWindow.YOffset} mm in Y.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        else
        {
            // Bits
            double offsetXbit = offSetWindow.XOffset * offSetWindow.BitScale;
            double offsetYbit = offSetWindow.YOffset * offSetWindow.BitScale;
            double offsetZbit = offSetWindow.Z1Offset * offSetWindow.BitScale;
            double offsetZ2Bit = offSetWindow.Z2Offset * offSetWindow.BitScale;
            double offsetExtBit = offSetWindow.ZCameraOffset * offSetWindow.BitScale;
            double offsetMiscBit = offSetWindow.ZMiscOffset * offSetWindow.BitScale;

            // The active layer and magnification are saved here and restored after the loop.
            var layer = FieldCorrection.ActiveLayer;
            var mag = FieldCorrection.ActiveMagnification;

            for (int magIndex = 0; magIndex < FieldCorrection.Magnifications; magIndex++)
            {
                for (int layerIndex = 0; layerIndex < FieldCorrection.Layers; layerIndex++)
                {
                    for (int row = 0; row < FieldCorrection.Rows; row++)
                    {
                        for (int col = 0; col < FieldCorrection.Columns; col++)
                        {
                            FieldCorrection[0, magIndex, layerIndex, row, col] = FieldCorrection[0, magIndex, layerIndex, row, col] + offsetXbit;
                            FieldCorrection[1, magIndex, layerIndex, row, col] = FieldCorrection[1, magIndex, layerIndex, row, col] + offsetYbit;
                            FieldCorrection[2, magIndex, layerIndex, row, col] = FieldCorrection[2, magIndex, layerIndex, row, col] + offsetZbit;
                            if (FieldCorrection.HasMagnificationAxis)
                            {
                                FieldCorrection[FieldCorrection.AxisMagnification, magIndex, layerIndex, row, col] = FieldCorrection[FieldCorrection.AxisMagnification, magIndex, layerIndex, row, col] + offsetZ2Bit;
                            }

                            if (FieldCorrection.HasSensorAxis)
                            {
                                FieldCorrection[FieldCorrection.AxisSensor, magIndex, layerIndex, row, col] = FieldCorrection[FieldCorrection.AxisSensor, magIndex, layerIndex, row, col] + offsetExtBit;
                            }

                            if (FieldCorrection.HasAuxiliaryAxis)
                            {
                                FieldCorrection[FieldCorrection.AxisAuxiliary, magIndex, layerIndex, row, col] = FieldCorrection[FieldCorrection.AxisAuxiliary, magIndex, layerIndex, row, col] + offsetMiscBit;
                            }
                        }
                    }
                }
            }

            FieldCorrection.ActiveLayer = layer;
            FieldCorrection.ActiveMagnification = mag;

            var txt = $"Successfully applied offsets in bit:\nX {offsetXbit}, Y {offsetYbit}, Z {offsetZbit}";
            if (FieldCorrection.HasMagnificationAxis)
            {
                txt += $", Z2 {offsetZ2Bit}";
            }

            if (FieldCorrection.HasSensorAxis)
            {
                txt += $", Z Extended {offsetExtBit}";
            }

            txt += ".";

            MessageBox.Show(txt, "Info", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        IsDirty = true;
        UpdateMainView();
    }

    private void ApplyRotation_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        var rotationWindow = new RotationDialog() { Owner = this };

        if (rotationWindow.ShowDialog() != true)
            return;

        // The dialog angle is in radians; the message converts it to degrees, so π/6 is reported
        // as 30°.
        _fieldCorrection.ApplyRotation(rotationWindow.Angle);

        IsDirty = true;
        UpdateMainView();
        MessageBox.Show($"Successfully applied a rotation of {rotationWindow.Angle / Math.PI * 180}°.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void ApplyScale_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        // The dialog starts from the sub-field sizes as expected sizes and neutral factors of 1.
        var scaleWindow = new ApplyScaleWindow
        {
            ExpectedSizeX = FieldParameter.SubFieldSizeX,
            ExpectedSizeY = FieldParameter.SubFieldSizeY,
            ScaleFactorX = 1,
            ScaleFactorY = 1,
            Owner = this,
            ShowInTaskbar = false
        };

        if (scaleWindow.ShowDialog() != true)
            return;

        var scaleX = scaleWindow.ScaleFactorX;
        var scaleY = scaleWindow.ScaleFactorY;
        _fieldCorrection.ApplyScale(scaleX, scaleY);
        IsDirty = true;
        UpdateMainView();
        MessageBox.Show($"Successfully applied a scale factor of {scaleX} in X and {scaleY} in Y.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void ApplyTrapezoid_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        // Both expected sizes start from the sub-field X size; the dialog chooses the axis the
        // trapezoid applies to.
        var trapezoidWindow = new TrapezoidDialog
        {
            ExpectedSizeNear = FieldParameter.SubFieldSizeX,
            ExpectedSizeFar = FieldParameter.SubFieldSizeX,
            ScaleFactorNear = 1,
            ScaleFactorFar = 1,
            Owner = this
        };

        if (trapezoidWindow.ShowDialog() != true)
            return;

        _fieldCorrection.ApplyTrapezoid(trapezoidWindow.ScaleFactorNear, trapezoidWindow.ScaleFactorFar, trapezoidWindow.Axis);
        UpdateMainView();
        IsDirty = true;
        MessageBox.Show($"Successfully applied a trapezoid scale factor of {trapezoidWindow.ScaleFactorNear} and {trapezoidWindow.ScaleFactorFar} for axis {ToAxisString(trapezoidWindow.Axis)}.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Labels the axis indices 0 to 4 for messages; any other index throws.
    /// </summary>
    public static string ToAxisString(int index) => index switch
    {
        0 => "X",
        1 => "Y",
        2 => "Z",
        3 => "Z2",
        4 => "Extended",
        _ => throw new ArgumentException($"Illegal axis: {index}")
    };

    /// <summary>
    /// Pulls the grid into the table first, then applies the measurements according to the table
    /// type. The correction is always marked dirty at the end, and the view is refreshed.
    /// </summary>
    private void BtnApplyError_Click(object sender, RoutedEventArgs e)
    {
        UpdateMeasurementTable();
        measureGrid.UpdateSource();
        switch (MeasurementType)
        {
            case MeasurementTable.MeasurementType.Error:
                {
                    var errors = _measurementTable.GetNullableErrors();

                    // A standard field maps the errors over the whole field; otherwise they are
                    // mapped between the sub-field's bottom-left and top-right corners.
                    if (FieldParameter.IsStandardField)
                    {
                        FieldCorrection.ApplyErrors(errors, _measurementTable.LayersSelected, _measurementTable.MagnificationsSelected);
                    }
                    else
                    {
                        FieldCorrection.ApplyErrors(FieldParameter.BottomLeft, FieldParameter.TopRight, errors, _measurementTable.LayersSelected, _measurementTable.MagnificationsSelected);
                    }

                    UpdateStatistics();
                    MessageBox.Show($"The field corrections have been successfully updated.\n\nAverage correction [µm]: {AverageError:F2}.\nMaximal correction [µm]: {MaxError:F2}.", "INFO", MessageBoxButton.OK, MessageBoxImage.Information);
                    break;
                }

            case MeasurementTable.MeasurementType.Focus:
                {
                    var enableCol0 = _measurementVisibility[0];
                    var enableCol1 = _measurementVisibility[1];
                    var enableCol2 = _measurementVisibility[2];

                    // Builds a small correction from the focus table, interpolates it to the full
                    // grid size, and copies only the axes enabled in _measurementVisibility.
                    var data = _measurementTable.GetErrors();
                    var errorFC = FieldCorrection.Create(FieldCorrection.CorrectionType, _measurementTable.Rows, _measurementTable.Columns, _measurementTable.Layers);
                    errorFC.SetCommands(data);
                    errorFC.Interpolate(FieldCorrection.Rows, FieldCorrection.Columns, FieldCorrection.Layers, errorFC.Magnifications);

                    for (var layer = 0; layer < FieldCorrection.Layers; layer++)
                    {
                        for (var row = 0; row < FieldCorrection.Rows; row++)
                        {
                            for (var col = 0; col < FieldCorrection.Columns; col++)
                            {
                                if (enableCol0)
                                {
                                    FieldCorrection[0, layer, row, col] = errorFC[0, layer, row, col];
                                }

                                if (enableCol1)
                                {
                                    FieldCorrection[1, layer, row, col] = errorFC[1, layer, row, col];
                                }

                                if (enableCol2)
                                {
                                    // Converts lens travel back to bits, reversing CreateNewTable:
                                    // 5500 with MaxLensTravel 11000 becomes half of MaxPower20.
                                    FieldCorrection[2, layer, row, col] = errorFC[2, layer, row, col] * FieldCorrection.MaxPower20 / FieldCorrection.MaxLensTravel;
                                }
                            }
                        }
                    }

                    MessageBox.Show($"The field corrections have been successfully updated", "INFO", MessageBoxButton.OK, MessageBoxImage.Information);
                }

                break;
            case MeasurementTable.MeasurementType.DeltaFocus:
                {
                    var data = _measurementTable.GetValues3D();
                    // LINQ Max and Min over nullable values skip empty cells and give null when
                    // every cell is empty. Dividing by _deltaZ turns the values into line indices,
                    // which are checked against half of usrCorrectionPattern.Lines; the message is
                    // only a warning, and the errors are applied anyway.
                    var maxY = data.Cast<double?>().Max() / _deltaZ;
                    var minY = data.Cast<double?>().Min() / _deltaZ;
                    var maxLines = usrCorrectionPattern.Lines / 2;
                    if ((_validateLineRange && maxY.HasValue && maxY.Value > maxLines) ||
                        (minY.HasValue && minY.Value < -maxLines))
                    {
                        MessageBox.Show($"Provided line index (min: {minY}, max: {maxY}) exceeds configured maximum ({maxLines}).", "INFO", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    // The sub-field corners are passed only when a sub-field is used; otherwise
                    // null means the whole field.
                    FieldCorrection.ApplyBitErrors(data, _measurementTable.LayersSelected, _measurementTable.MagnificationsSelected, FieldParameter.UseSubField ? FieldParameter.BottomLeft : null, FieldParameter.UseSubField ? FieldParameter.TopRight : null);
                    MessageBox.Show($"The field corrections have been successfully updated", "INFO", MessageBoxButton.OK, MessageBoxImage.Information);
                    break;
                }
            case MeasurementTable.MeasurementType.Power:
                {
                    // ApplyPowerErrors returns true when it had to cap values at 4, which selects
                    // the longer message.
                    var errors = _measurementTable.GetNullablePowerErrors();
                    if (FieldCorrection.ApplyPowerErrors(errors))
                        MessageBox.Show("The power corrections values can't be greater than 4.\nHigher values are set to 4.\nThe power corrections have been successfully updated", "INFO", MessageBoxButton.OK, MessageBoxImage.Information);
                    else
                        MessageBox.Show($"The power corrections have been successfully updated", "INFO", MessageBoxButton.OK, MessageBoxImage.Information);
                    break;
                }

            default: throw new InvalidEnumArgumentException($"Unknown type: {MeasurementType}");
        }

        UpdateMainView();
        IsDirty = true;
    }

    private void BtnShowGraph_Click(object sender, RoutedEventArgs e)
    {
        tiGraph.IsSelected = true;
        rbGraphErrorVector.IsChecked = true;
        UpdateGraph();
    }

    private void OnRefreshGraph(object sender, RoutedEventArgs e)
    {
        UpdateGraph();
    }

    /// <summary>
    /// Syncs the grid into the table, redraws both error canvases and recomputes the statistics.
    /// </summary>
    private void UpdateGraph()
    {
        UpdateMeasurementTable();
        measureGrid.UpdateSource();
        cvErrorCloud.InvalidateVisual();
        cvErrorVector.InvalidateVisual();

        UpdateStatistics();
    }

    /// <summary>
    /// Statistics exist only for Error tables; for other types the last values stay as they were.
    /// </summary>
    private void UpdateStatistics()
    {
        if (_measurementTable.Type != MeasurementTable.MeasurementType.Error)
            return;

        _measurementTable.GetStatistics(out double average, out double max);
        AverageError = average;
        MaxError = max;
    }

    private void OnMeasureGridValueChanged()
    {
        UpdateMeasurementTable();
        UpdateStatistics();
    }

    private void SetCompareTable_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        // The reference copies axes 0 to 2 of every layer through the four-index indexer; other
        // axes are not part of the snapshot.
        _fieldCorrectionReference = FieldCorrection.Create(_fieldCorrection.CorrectionType, _fieldCorrection.Rows, _fieldCorrection.Columns, _fieldCorrection.Layers);
        for (int layer = 0; layer < _fieldCorrection.Layers; layer++)
        {
            for (int row = 0; row < _fieldCorrection.Rows; row++)
            {
                for (int col = 0; col < _fieldCorrection.Columns; col++)
                {
                    for (int axis = 0; axis < 3; axis++)
                    {
                        _fieldCorrectionReference[axis, layer, row, col] = _fieldCorrection[axis, layer, row, col];
                    }
                }
            }
        }
    }

    private void CompareTables_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        if (_fieldCorrectionReference == null)
        {
            MessageBox.Show("Cannot compare the corrections: the reference table has not yet been set.", "ERROR", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // Layers, rows and columns must all match before FieldCorrectionComparer runs.
        if (_fieldCorrectionReference.Layers != _fieldCorrection.Layers || _fieldCorrectionReference.Rows != _fieldCorrection.Rows || _fieldCorrectionReference.Columns != _fieldCorrection.Columns)
        {
            MessageBox.Show("Cannot compare the corrections: the table dimensions are not matching.", "ERROR", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        double precision = FieldCorrectionComparer.GetPrecision(_fieldCorrectionReference, _fieldCorrection);

        MessageBox.Show("The precision is " + precision + " bit.", "Bit precision", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void Log_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        // Opens the log directory with the shell.
        Process.Start(new ProcessStartInfo { UseShellExecute = true, FileName = _logPath });
    }

    private void About_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        new AboutDialog(_marker.ConfigurationManager.MarkerDirectory) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Changes are saved only on OK, but the correction scale is recalculated in either case.
    /// </summary>
    private void EditSettings_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        var settingsDialog = new SettingsDialog()
        {
            Owner = this,
            CreateBackup = _settings.CreateBackup,
            BackupPath = _settings.BackupPath,
            DisplayUnits = _settings.DisplayUnits
        };

        if (settingsDialog.ShowDialog() == true)
        {
            _settings.CreateBackup = settingsDialog.CreateBackup;
            _settings.BackupPath = settingsDialog.BackupPath;
            _settings.DisplayUnits = settingsDialog.DisplayUnits;
            SaveConfiguration();
        }

        UpdateCorrectionScale();
    }

    /// <summary>
    /// Sets the display scale of the correction grid and legend; power values are never scaled.
    /// Bit16 shows a 20-bit value divided by 16 (16384 shows as 1024). Percent shows it as a
    /// percentage of 2^20 (524288 shows as 50).
    /// </summary>
    private void UpdateCorrectionScale()
    {
        double scale;
        if (IsFieldCorrection)
        {
            switch (_settings.DisplayUnits)
            {
                case DisplayUnits.Bit16:
                    scale = 1.0 / 16;
                    lblCorrectionUnit.Content = "16 bit";
                    break;
                case DisplayUnits.Bit20:
                default:
                    scale = 1;
                    lblCorrectionUnit.Content = "20 bit";
                    break;
                case DisplayUnits.Percent:
                    scale = 100.0 / (1 << 20);
                    lblCorrectionUnit.Content = "%";
                    break;
            }
        }
        else
        {
            scale = 1;
        }

        correctionGrid.DataScale = cvLegendFieldcorrection.DataScale = scale;
    }

    /// <summary>
    /// Any failure is swallowed, so a settings write never interrupts the caller. In the indented
    /// JSON each escaped backslash pair is written as a single backslash; LoadConfiguration doubles
    /// every backslash again before parsing.
    /// </summary>
    private void SaveConfiguration()
    {
        try
        {
            CreateDirectoryWithAccess(System.IO.Path.GetDirectoryName(_settingsFileName));
            string configJson = JsonConvert.SerializeObject(_settings, Newtonsoft.Json.Formatting.Indented, new JsonSerializerSettings()
            { PreserveReferencesHandling = PreserveReferencesHandling.None, ContractResolver = _fieldParameterJsonContractResolver });
            File.WriteAllText(_settingsFileName, configJson.Replace("\\\\", "\\"));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Creates the directory if it is missing, then adds an inheritable allow rule granting full
    /// control to the world SID. Failures while changing the access rules are ignored.
    /// </summary>
    private void CreateDirectoryWithAccess(string directory)
    {
        static void GrantAccess(string fullPath)
        {
            try
            {
                var dInfo = new DirectoryInfo(fullPath);
                var dSecurity = dInfo.GetAccessControl();
                dSecurity.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), FileSystemRights.FullControl, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow));
                dInfo.SetAccessControl(dSecurity);
            }
            catch
            {
            }
        }

        if (!string.IsNullOrWhiteSpace(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        if (Directory.Exists(directory))
        {
            GrantAccess(directory);
        }
    }

    /// <summary>
    /// A missing file gives default settings.
    /// </summary>
    private MultiPointEditorSettings LoadConfiguration()
    {
        if (!File.Exists(_settingsFileName))
            return new();
        return JsonConvert.DeserializeObject<MultiPointEditorSettings>(File.ReadAllText(_settingsFileName).Replace("\\", "\\\\"),
        new JsonSerializerSettings() { PreserveReferencesHandling = PreserveReferencesHandling.None, ContractResolver = _fieldParameterJsonContractResolver });
    }

    /// <summary>
    /// Each wheel step zooms by a factor of 1.2 in or out. The mouse and viewport-centre positions
    /// are recorded before the extent changes, so ScrollViewer_ScrollChanged can keep the point
    /// under the mouse in place.
    /// </summary>
    private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Save mouse position

        _lastMousePositionOnTarget = Mouse.GetPosition(canvasGrid);

        if (e.Delta > 0)
        {
            scaleTransform.ScaleX *= 1.2;
            scaleTransform.ScaleY *= 1.2;
        }

        if (e.Delta < 0)
        {
            scaleTransform.ScaleX /= 1.2;
            scaleTransform.ScaleY /= 1.2;
        }

        var centerOfViewport = new Point(scrollViewer.ViewportWidth / 2, scrollViewer.ViewportHeight / 2);
        _lastCenterPositionOnTarget = scrollViewer.TranslatePoint(centerOfViewport, canvasGrid);

        SetScale();
    }

    /// <summary>
    /// Draws a scale bar about one centimetre wide on screen. For example, a 100000 µm field on a
    /// 600 px canvas at 96 dpi and zoom 1 spans 158750 µm of screen. That gives 100000 / 15.875 ≈
    /// 6299 µm per centimetre, which rounds to 6000 and shows "6 mm". The bar is then 9525 µm long,
    /// which is 36 px.
    /// </summary>
    private void SetScale()
    {
        Canvas shownGraph = rbGraphCorrection.IsChecked == true ? cvFieldcorrection : rbGraphErrorVector.IsChecked == true ? cvErrorVector : cvErrorCloud;

        double shownFieldWidth = FieldCorrection.OpticalParam.FieldSize.X;
        if (rbGraphErrorCloud.IsChecked == true && rbGraphErrorCloud.IsChecked == true)
        {
            if (cvErrorCloud.PlotWidth == 0)
                cvErrorCloud.CalculateSize();
            shownFieldWidth = cvErrorCloud.PlotWidth;
        }

        // Before the canvas has been laid out, its width is taken from the canvas grid minus its
        // margins.
        double canvasWidth = shownGraph.ActualWidth != 0 ? shownGraph.ActualWidth : canvasGrid.Width - shownGraph.Margin.Left - shownGraph.Margin.Right;
        double microns = shownFieldWidth / (PixelToMicrons(canvasWidth * scaleTransform.ScaleX) / 10000);

        int lineLength;
        // Rounds to one leading digit in the matching unit, so 456 becomes 500 µm; below 1 µm the
        // label is cleared and no bar is drawn.
        if (microns >= 1000)
        {
            lineLength = (int)(microns / 1000 + .5) * 1000;
            lbScale.Content = (lineLength / 1000).ToString() + " mm";
        }
        else if (microns >= 100)
        {
            lineLength = (int)(microns / 100 + .5) * 100;
            lbScale.Content = lineLength.ToString() + " µm";
        }
        else if (microns >= 10)
        {
            lineLength = (int)(microns / 10 + .5) * 10;
            lbScale.Content = lineLength.ToString() + " µm";
        }
        else if (microns >= 1)
        {
            lineLength = (int)(microns + .5);
            lbScale.Content = lineLength.ToString() + " µm";
        }
        else
        {
            lbScale.Content = "";
            return;
        }
        double pixelLength = PixelToMicrons(canvasWidth * scaleTransform.ScaleX) / shownFieldWidth * lineLength;
        pixelLength = MicronsToPixel(pixelLength);

        var drawingImage = new DrawingImage();
        var geometryDrawing = new GeometryDrawing { Brush = (Brush)Application.Current.FindResource("MahApps.Brushes.Accent5") };
        var pathFigures = new LinkedList<PathFigure>();
        {
            // A closed outline: a 10 px high bar whose 2 px wide ends reach up to 0, with the
            // inside cut out down to y = 8, giving a bottom line with end ticks.
            var pathFigure = new PathFigure { IsClosed = true, StartPoint = new Point(0, 0) };
            pathFigure.Segments.Add(new LineSegment(new Point(0, 10), false));
            pathFigure.Segments.Add(new LineSegment(new Point(pixelLength, 10), false));
            pathFigure.Segments.Add(new LineSegment(new Point(pixelLength, 0), false));
            pathFigure.Segments.Add(new LineSegment(new Point(pixelLength - 2, 0), false));
            pathFigure.Segments.Add(new LineSegment(new Point(pixelLength - 2, 8), false));
            pathFigure.Segments.Add(new LineSegment(new Point(2, 8), false));
            pathFigure.Segments.Add(new LineSegment(new Point(2, 0), false));
            pathFigures.AddLast(pathFigure);
        }
        var pathGeometry = new PathGeometry(pathFigures);
        geometryDrawing.Geometry = pathGeometry;
        drawingImage.Drawing = geometryDrawing;
        scaleImage.Source = drawingImage;
    }

    /// <summary>
    /// Uses 96 dpi times the device scale and 25400 µm per inch, and truncates to whole pixels.
    /// </summary>
    private int MicronsToPixel(double microns)
    {
        PresentationSource source = PresentationSource.FromVisual(this);
        double dpi = 96;
        if (source != null)
            dpi *= source.CompositionTarget.TransformToDevice.M11;
        return (int)(microns * dpi / 25400);
    }

    /// <summary>
    /// Reverse of MicronsToPixel with the same dpi rule, without truncation.
    /// </summary>
    private double PixelToMicrons(double pixels)
    {
        PresentationSource source = PresentationSource.FromVisual(this);
        double dpi = 96;
        if (source != null)
            dpi *= source.CompositionTarget.TransformToDevice.M11;
        return pixels * 2.54 * 10000 / dpi;
    }

    // Panning
    private void ScrollViewer_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var position = e.GetPosition(scrollViewer);
        if (position.X <= scrollViewer.ViewportWidth && position.Y < scrollViewer.ViewportHeight) //make sure we still can use the scrollbars
        {
            scrollViewer.Cursor = Cursors.SizeAll;
            _lastDragPoint = position;
            Mouse.Capture(scrollViewer);
        }
    }

    /// <summary>
    /// Scrolls against the mouse movement, so the content follows the cursor while the button is
    /// held.
    /// </summary>
    private void ScrollViewer_OnMouseMove(object sender, MouseEventArgs e)
    {
        if (_lastDragPoint.HasValue)
        {
            Point posNow = e.GetPosition(scrollViewer);

            double dX = posNow.X - _lastDragPoint.Value.X;
            double dY = posNow.Y - _lastDragPoint.Value.Y;

            _lastDragPoint = posNow;

            scrollViewer.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset - dX);
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - dY);
        }
    }

    /// <summary>
    /// Releasing the button ends any drag and restores the normal cursor.
    /// </summary>
    private void ScrollViewer_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        scrollViewer.Cursor = Cursors.Arrow;
        scrollViewer.ReleaseMouseCapture();
        _lastDragPoint = null;
    }

    /// <summary>
    /// Reacts only to extent changes, that is zoom. The mouse anchor takes precedence over the
    /// viewport centre. The anchor's shift in canvas pixels is scaled by extent / canvas size; for
    /// example, an extent of 1200 with a canvas width of 1000 gives 1.2. The result is NaN when the
    /// canvas has no explicit size, and then nothing is scrolled.
    /// </summary>
    private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (e.ExtentHeightChange != 0 || e.ExtentWidthChange != 0)
        {
            Point? targetBefore = null;
            Point? targetNow = null;

            if (!_lastMousePositionOnTarget.HasValue)
            {
                if (_lastCenterPositionOnTarget.HasValue)
                {
                    var centerOfViewport = new Point(scrollViewer.ViewportWidth / 2, scrollViewer.ViewportHeight / 2);
                    Point centerOfTargetNow = scrollViewer.TranslatePoint(centerOfViewport, canvasGrid);

                    targetBefore = _lastCenterPositionOnTarget;
                    targetNow = centerOfTargetNow;
                }
            }
            else
            {
                targetBefore = _lastMousePositionOnTarget;
                targetNow = Mouse.GetPosition(canvasGrid);

                _lastMousePositionOnTarget = null;
            }

            if (targetBefore.HasValue)
            {
                double dXInTargetPixels = targetNow.Value.X - targetBefore.Value.X;
                double dYInTargetPixels = targetNow.Value.Y - targetBefore.Value.Y;

                double multiplicatorX = e.ExtentWidth / canvasGrid.Width;
                double multiplicatorY = e.ExtentHeight / canvasGrid.Height;

                var horizontalOffset = scrollViewer.HorizontalOffset - dXInTargetPixels * multiplicatorX;
                var verticalOffset = scrollViewer.VerticalOffset - dYInTargetPixels * multiplicatorY;

                if (double.IsNaN(horizontalOffset) || double.IsNaN(verticalOffset))
                {
                    return;
                }

                scrollViewer.ScrollToHorizontalOffset(horizontalOffset);
                scrollViewer.ScrollToVerticalOffset(verticalOffset);
            }
        }
    }

    /// <summary>
    /// Correction-tab and graph-tab sliders mirror each other. Setting the other slider fires its
    /// handler only when the value differs, so the pair settles after one round, and only the
    /// correction-side handlers refresh the whole view.
    /// </summary>
    private void SlCorrectionLayer_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        _fieldCorrection.ActiveLayer = (int)e.NewValue;
        slGraphLayer.Value = slCorrectionLayer.Value;
        UpdateMainView();
    }

    private void SlCorrectionMagnification_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        _fieldCorrection.ActiveMagnification = (int)e.NewValue;
        slGraphMagnification.Value = slCorrectionMagnification.Value;
        UpdateMainView();
    }

    private void SlGraphLayer_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        _fieldCorrection.ActiveLayer = (int)e.NewValue;
        slCorrectionLayer.Value = slGraphLayer.Value;
    }

    private void SlGraphMagnification_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        _fieldCorrection.ActiveMagnification = (int)e.NewValue;
        slCorrectionMagnification.Value = slGraphMagnification.Value;
    }

    /// <summary>
    /// The grid's edits are stored into the current layer before the active layer changes, so
    /// switching does not lose them.
    /// </summary>
    private void SlMessureLayer_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        UpdateMeasurementTable();
        _measurementTable.ActiveLayer = (int)e.NewValue;
        measureGrid.UpdateSource();
        UpdateMainView();
    }

    private void SlMesureMagnification_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        UpdateMeasurementTable();
        _measurementTable.ActiveMagnification = (int)e.NewValue;
        measureGrid.UpdateSource();
        UpdateMainView();
    }

    /// <summary>
    /// Measurement selectors fall back to a selection of just index 0 when the table has none.
    /// </summary>
    private void UpdateMeasurementSlider()
    {
        int?[] layersSelected = _measurementTable.LayersSelected ?? [0];
        slMesureLayer.SelectorConf = new()
        {
            Type = LayerSelector.SelecorType.Layer,
            Layers = _fieldCorrection.Layers,
            FieldSizeZ = _fieldCorrection.OpticalParam.FieldSize.Z,
            FieldOffsetZ = _fieldCorrection.OpticalParam.FieldOffset.Z,
            LayersSelected = layersSelected,
        };

        int?[] magnificationsSelected = _measurementTable.MagnificationsSelected ?? [0];
        slMesureMagnification.SelectorConf = new()
        {
            Type = LayerSelector.SelecorType.Magnification,
            Layers = _fieldCorrection.Magnifications,
            MaxZoom = _fieldCorrection.OpticalParam.MaxMagnification,
            LayersSelected = magnificationsSelected
        };
    }

    /// <summary>
    /// Writes the grid into the table's active magnification and layer and replaces the table's
    /// masked cells with the grid's set.
    /// </summary>
    private void UpdateMeasurementTable()
    {
        var data = measureGrid.GetData();

        // Update the active cells
        int activeLayer = _measurementTable.ActiveLayer;
        int activeMagnification = _measurementTable.ActiveMagnification;
        _measurementTable.SetData(activeMagnification, activeLayer, data);

        // Update the mask
        _measurementTable.MaskedCells.Clear();
        foreach ((int, int) tuple in measureGrid.GetMaskedCells())
            _measurementTable.MaskedCells.Add(tuple);
    }

    private void CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        // Commands bound to this handler are available only for SpIce3 corrections.
        e.CanExecute = IsFc3;
    }

    private void CmbGraphAxis_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var tag = ((ComboBoxItem)((ComboBox)sender).SelectedItem).Tag as string;
        // Axis indices for the graph colours: Z is 2; the zoom, sensor and auxiliary axes come from
        // the correction.
        cvFieldcorrection.AxisColorIndex = tag switch
        {
            "Z" => cvFieldcorrection.AxisColorIndex = 2,
            "ZoomZ" => FieldCorrection.AxisMagnification,
            "SensorZ" => FieldCorrection.AxisSensor,
            "Aux" => FieldCorrection.AxisAuxiliary,
            _ => throw new ArgumentException("Unknown axis: " + tag),
        };
    }

    private void CmbChannel_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectedIndex is -1 when nothing is selected, which is mapped to channel 0.
        cvPowercorrection.Channel = Math.Max(0, cmbChannel.SelectedIndex);
    }

    /// <summary>
    /// Enables the pattern control, reads the laser's armed state, tries to send the current file,
    /// adds the serial number to the title and saves the settings.
    /// </summary>
    private void Controller_Connected(object sender, EventArgs e)
    {
        IsConnected = true;
        OnPropertyChanged(nameof(IsConnected));

        if (IsConnected)
            usrCorrectionPattern.LaserArmed = _primaryScanController.LaserController.GetLaserArmed();

        usrCorrectionPattern.IsEnabled = IsConnected;
        UpdateMarkingCorrectionFile();
        UpdateTitle();
        SaveConfiguration();
    }

    private void Controller_Disconnected(object sender, EventArgs e)
    {
        IsConnected = false;
        OnPropertyChanged(nameof(IsConnected));
        usrCorrectionPattern.IsEnabled = IsConnected;
    }

    /// <summary>
    /// The slider is a base-10 exponent; a value of 1.5 scales the error vectors by about 31.6.
    /// </summary>
    private void SlVectorScale_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        var value = ((Slider)sender).Value;
        lbMultiplierValue.Content = value.ToString("N1");
        lbMultiplier.ToolTip = Math.Pow(10, value).ToString("N1");
        lbMultiplierValue.ToolTip = Math.Pow(10, value).ToString("N1");
        cvErrorVector.Scale = Math.Pow(10, value);
    }

    private void RbGraph_Checked(object sender, RoutedEventArgs e)
    {
        // During startup, radio buttons are initialized before initialization of the whole form
        if (rbGraphCorrection == null || rbGraphErrorVector == null || rbGraphErrorCloud == null)
            return;
        UpdateMainView();
    }

    private void CmbBackground_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var dark = (string)((ComboBoxItem)cmbBackground.SelectedItem).Tag == "dark";
        cvErrorCloud.DarkMode = dark;
        cvErrorVector.DarkMode = dark;
        cvFieldcorrection.DarkMode = dark;
    }

    /// <summary>
    /// Only the first dropped file is opened, after the unsaved-changes prompt.
    /// </summary>
    private void Window_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
            if (!WarnAndSaveIfDirty())
                return;

            OpenFile(files[0]);
        }
    }

    private void CbMaxContrast_Checked(object sender, RoutedEventArgs e)
    {
        cvFieldcorrection.MaxContrast = cbMaxContrast.IsChecked.GetValueOrDefault();
    }

    public void Connect(string ip)
    {
        usrConnection.Connect(ip);
    }

    public void SetPenSet(PenSet penSet)
    {
        usrCorrectionPattern.PenSet = penSet;
    }

    private void OnCenterCorrection(object sender, RoutedEventArgs e)
    {
        // Centres the grid on the middle cell; 65 columns and rows give cell (32, 32).
        correctionGrid.CenterView((_fieldCorrection.Columns - 1) / 2, (_fieldCorrection.Rows - 1) / 2);
    }

    private void OnCornerCorrection(object sender, RoutedEventArgs e)
    {
        correctionGrid.ScrollIntoView(0, 0);
    }

    /// <summary>
    /// Finds the minimum and maximum of each axis over every magnification, layer and cell. The
    /// start values of MaxValue and MinValue make the first cell set both.
    /// </summary>
    private void Analyze_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        double[] minimum = new double[_fieldCorrection.Axes];
        double[] maximum = new double[_fieldCorrection.Axes];
        for (int axis = 0; axis < _fieldCorrection.Axes; axis++)
        {
            minimum[axis] = double.MaxValue;
            maximum[axis] = double.MinValue;
        }

        for (int mag = 0; mag < FieldCorrection.Magnifications; mag++)
        {
            for (int layer = 0; layer < FieldCorrection.Layers; layer++)
            {
                for (int row = 0; row < FieldCorrection.Rows; row++)
                {
                    for (int column = 0; column < FieldCorrection.Columns; column++)
                    {
                        for (int axis = 0; axis < FieldCorrection.Axes; axis++)
                        {
                            minimum[axis] = Math.Min(minimum[axis], FieldCorrection[axis, mag, layer, row, column]);
                            maximum[axis] = Math.Max(maximum[axis], FieldCorrection[axis, mag, layer, row, column]);
                        }
                    }
                }
            }
        }

        var window = new AnylysisDialog(minimum, maximum, FieldCorrection.HasMagnificationAxis, FieldCorrection.HasSensorAxis, FieldCorrection.HasAuxiliaryAxis)
        {
            Owner = this
        };
        window.Show();
    }

    /// <summary>
    /// The grid's selected tab is used as the axis index, and every value of that axis is set to 1
    /// across all magnifications and layers.
    /// </summary>
    private void OnResetChannel(object sender, RoutedEventArgs e)
    {
        int channel = correctionGrid.SelectedTab;
        for (int mag = 0; mag < FieldCorrection.Magnifications; mag++)
        {
            for (int layer = 0; layer < FieldCorrection.Layers; layer++)
            {
                for (int row = 0; row < FieldCorrection.Rows; row++)
                {
                    for (int column = 0; column < FieldCorrection.Columns; column++)
                    {
                        FieldCorrection[channel, mag, layer, row, column] = 1;
                    }
                }
            }
        }

        UpdateMainView();
        IsDirty = true;
    }
}
