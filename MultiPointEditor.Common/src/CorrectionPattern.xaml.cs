/*
 * Builds laser calibration test patterns from the loaded field correction and the user's grid
 * settings, previews them as an image, marks them once per chosen height and zoom, and asks for a
 * measurement table. Bound properties hold the pattern settings and set a shared dirty flag;
 * generatePattern turns them into a fresh Job, and marking rebuilds that Job only while the flag
 * is set. The FieldCorr setter has to run before layers or zooms can be chosen, because
 * createLayerGrid fills the checkbox panels that preview, marking, measuring and
 * UpdateConversionFactor read their selections from. Marker and Controller also have to be set
 * before a pattern is generated, since generatePattern dereferences both. Marking runs a
 * background task that chains one job run per height and zoom, each started only after the
 * previous run finishes and the user confirms.
 */
using GlmSharp;
using MahApps.Metro.Controls.Dialogs;
using Newtonsoft.Json;
using OBNELIN.CalibrationPlugin.JobElements;
using OBNELIN.Marker;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Corrections;
using OBNELIN.Marker.Device.LaserController;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.InternalPlugin.JobExecutors;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.JobElement;
using OBNELIN.SPICE3;
using OBNELIN.Shared.GUI;
using LmWidthMode = OBNELIN.Marker.Profile.Model.LmWidthDefinition;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace MultiPointEditor.Common
{
    /// <summary>
    /// Interaction logic for CorrectionPattern.xaml
    /// </summary>
    public partial class CorrectionPattern : UserControl, INotifyPropertyChanged
    {
        #region Private members
        /// <summary>
        /// Replaced through the FieldCorr setter, which also rebuilds the layer and magnification
        /// checkboxes from its Layers and Magnifications counts.
        /// </summary>
        private FieldCorrection _fieldCorr = new FieldCorrection(CorrectionType.Obnelin);
        private FieldParameter _fieldParameter = new FieldParameter();

        /// <summary>
        /// Set by every pattern setting and by marking-settings changes, and cleared only at the
        /// end of a successful generatePattern; starting true makes the first mark build a job.
        /// </summary>
        private bool _isDirty = true;

        private string _correctionFile;
        private bool _labelAxes = true;
        private bool _labelMeasurementPoints = true;
        private bool _highlightCenter = true;
        /// <summary>
        /// Only the "3d" pattern reads LineSpacing, DeltaZ, Lines and LineLengthScale; the 2d
        /// variants ignore them.
        /// </summary>
        private double _lineSpacing = 500;
        private double _z;
        private double _m = 1;
        private double _deltaZ = 14299;
        /// <summary>
        /// Radius is read only by "2dCircle", SurroundingBox and BoxCrossRatio only by "2dCross",
        /// and Pulses only by "2dDrill".
        /// </summary>
        private double _radius = 1000;
        private bool _surroundingBox;
        private double _boxCrossRatio = 1.0;
        /// <summary>
        /// Kept odd by the Lines setter.
        /// </summary>
        private int _lines = 11;
        private int _pulses = 10;
        private int _rows = 3;
        private int _columns = 3;
        /// <summary>
        /// One of "2d", "2dDrill", "2dCross", "2dCircle" or "3d"; generatePattern builds the plain
        /// grid for any other value.
        /// </summary>
        private string _gridType = "2d";


        private bool _truncate;
        private double _lineLengthScale = 0.6;

        /// <summary>
        /// 0 uses the single Z (or M) value; 1 uses the heights (or zooms) of the checked boxes.
        /// </summary>
        private int _zModeIndex;
        private int _mModeIndex;
        private MarkerAPI _marker;

        /// <summary>
        /// Replaced on each mark; the scan controller error handler cancels it, which stops the
        /// mark loop before its next run.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private CancellationToken _cancellationToken;
        private BaseScanController _controller;
        private bool _laserArmed;


        #endregion

        #region Public Properties

        public event PropertyChangedEventHandler PropertyChanged;

        public event EventHandler NewTable;
        public event EventHandler LaserActivated;
        public bool btnMarkEnable { get; set; } = true;

        /// <summary>
        /// Copied from the correction's optical parameters; used as the job workspace and as the
        /// width and height of every pattern.
        /// </summary>
        public dvec3 FieldSize => new dvec3(this.FieldCorr.OpticalParam.FieldSize.X, this.FieldCorr.OpticalParam.FieldSize.Y, this.FieldCorr.OpticalParam.FieldSize.Z);

        public MarkerAPI Marker
        {
            get => _marker;
            set
            {
                _marker = value;
                usrMarkingSettings.Marker = _marker;
            }
        }

        public JobDefinition Job { get; set; }

        public BaseScanController Controller
        {
            get => _controller;
            set
            {
                _controller = value;
                // A scanner error now cancels the running mark sequence; the controller is also
                // handed to the marking-settings control.
                this.Controller.ScanControllerError += Controller_ScanControllerError;
                usrMarkingSettings.Controller = _controller;
                // LmVis is Visible only when there is no laser controller or its profile's LM
                // width mode is Off.
                usrMarkingSettings.LmVis = ((_controller.LaserController?.LaserProfile.LmWidthMode ?? LmWidthMode.Off) == LmWidthMode.Off) ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public FieldCorrection FieldCorr
        {
            get { return this._fieldCorr; }
            set
            {
                this._fieldCorr = value;
                // createLayerGrid reads _fieldCorr, so the field is assigned first; with a single
                // layer it also sets Z, which reruns UpdateConversionFactor.
                createLayerGrid();
                this._isDirty = true;
                this.OnPropertyChanged("FieldCorr");
                this.OnPropertyChanged(nameof(Is4D));
                UpdateConversionFactor();
            }
        }

        public string CorrectionFile
        {
            get { return this._correctionFile; }
            set
            {
                // Like the other pattern settings, a change only marks the pattern dirty; nothing
                // is rebuilt until preview or mark.
                this._correctionFile = value;
                this._isDirty = true;
                this.OnPropertyChanged("CorrectionFile");
            }
        }

        public double LineSpacing
        {
            get { return this._lineSpacing; }
            set
            {
                this._lineSpacing = value;
                this._isDirty = true;
                this.OnPropertyChanged("LineSpacing");
            }
        }

        public double LineLengthScale
        {
            get { return this._lineLengthScale; }
            set
            {
                this._lineLengthScale = value;
                this._isDirty = true;
                this.OnPropertyChanged("LineLengthScale");
            }
        }

        public double Z
        {
            get { return this._z; }
            set
            {
                this._z = value;
                this._isDirty = true;
                this.OnPropertyChanged(nameof(Z));

                // The 3D conversion factor depends on the height, so it is recomputed on every
                // change.
                UpdateConversionFactor();
            }
        }

        public double M
        {
            get { return this._m; }
            set
            {
                this._m = value;
                this._isDirty = true;
                this.OnPropertyChanged("M");
            }
        }

        public double DeltaZ
        {
            get { return this._deltaZ; }
            set
            {
                this._deltaZ = value;
                this._isDirty = true;
                this.OnPropertyChanged("DeltaZ");
            }
        }

        /// <summary>
        /// Reciprocal of the correction's approximate Z conversion factor; UpdateConversionFactor
        /// writes the field directly and OnConversionChanged pushes it into the converter.
        /// </summary>
        private double _conversionFactor = 0;
        public double ConversionFactor
        {
            get => _conversionFactor;
            set
            {
                _conversionFactor = value;
                OnPropertyChanged(nameof(ConversionFactor));
            }
        }

        public double Radius
        {
            get { return this._radius; }
            set
            {
                this._radius = value;
                this._isDirty = true;
                this.OnPropertyChanged("Radius");
            }
        }

        public bool SurroundingBox
        {
            get { return this._surroundingBox; }
            set
            {
                this._surroundingBox = value;
                this._isDirty = true;
                this.OnPropertyChanged("SurroundingBox");
            }
        }

        public double BoxCrossRatio
        {
            get { return this._boxCrossRatio; }
            set
            {
                this._boxCrossRatio = value;
                this._isDirty = true;
                this.OnPropertyChanged("BoxCrossRatio");
            }
        }

        public int Lines
        {
            get { return this._lines; }
            set
            {
                // Even counts are moved one further in the direction of the change so the count
                // stays odd: from 11, setting 12 gives 13 and setting 10 gives 9.
                this._lines = (value % 2 == 0) ? value + Math.Sign(value - _lines) : value;
                this._isDirty = true;
                this.OnPropertyChanged("Lines");
            }
        }

        public int Pulses
        {
            get { return this._pulses; }
            set
            {
                this._pulses = value;
                this._isDirty = true;
                this.OnPropertyChanged("Pulses");
            }
        }

        public int ZModeIndex
        {
            get { return this._zModeIndex; }
            set
            {
                this._zModeIndex = value;
                this._isDirty = true;
                this.OnPropertyChanged(nameof(ZModeIndex));
                this.OnPropertyChanged(nameof(ShowZ));
            }
        }

        public int MModeIndex
        {
            get { return this._mModeIndex; }
            set
            {
                this._mModeIndex = value;
                this._isDirty = true;
                this.OnPropertyChanged(nameof(MModeIndex));
            }
        }

        /// <summary>
        /// Index 1 takes heights or zooms from the checked boxes; any other index uses the single Z
        /// or M value.
        /// </summary>
        public bool IsMultiLayer => (ZModeIndex == 1);
        public bool IsMultiMagnification => (MModeIndex == 1);

        /// <summary>
        /// When true, changing Rows or Columns scales the other to keep their ratio.
        /// </summary>
        public bool IsRatioLocked { get; set; } = true;

        public int Rows
        {
            get { return this._rows; }
            set
            {
                // The other axis is scaled with integer division: 3x3 with Rows set to 5 gives
                // Columns = 3*5/3 = 5, and 4 columns by 3 rows with Rows set to 2 gives 4*2/3 = 2.
                // _suspendUpdate stops the nested Columns setter from scaling Rows back, and the
                // zero checks avoid a division by zero.
                if (IsRatioLocked && !_suspendUpdate && value != 0 && _rows != 0)
                {
                    _suspendUpdate = true;
                    this.Columns = (_columns * value) / _rows;
                    _suspendUpdate = false;
                }


                this._rows = value;
                this._isDirty = true;
                this.OnPropertyChanged("Rows");
            }
        }

        public int Columns
        {
            get { return this._columns; }
            set
            {
                // Mirror of the Rows case: 3x3 with Columns set to 6 gives Rows = 3*6/3 = 6.
                if (IsRatioLocked && !_suspendUpdate && value != 0 && _columns != 0)
                {
                    _suspendUpdate = true;
                    this.Rows = (_rows * value) / _columns;
                    _suspendUpdate = false;
                }

                this._columns = value;
                this._isDirty = true;
                this.OnPropertyChanged("Columns");
            }
        }

        public string GridType
        {
            get { return this._gridType; }
            set
            {
                this._gridType = value;
                this._isDirty = true;
                this.OnPropertyChanged("GridType");
                this.OnPropertyChanged("LabelMesurementVisible");
                // The conversion factor only applies to the "3d" type, so switching type
                // recomputes it.
                UpdateConversionFactor();
            }
        }

        /// <summary>
        /// When set, btnMark_Click asks before marking, since the card would get the last saved
        /// correction file.
        /// </summary>
        public bool CorrFileDirty { get; set; }

        public bool LabelAxes
        {
            get { return this._labelAxes; }
            set
            {
                this._labelAxes = value;
                this._isDirty = true;
                this.OnPropertyChanged("LabelAxes");
            }
        }
        private bool _labelAxesSmall = false;
        public bool LabelAxesSmall
        {
            get { return _labelAxesSmall; }
            set
            {
                this._labelAxesSmall = value;
                this._isDirty = true;
                this.OnPropertyChanged("LabelAxesSmall");
            }
        }
        public bool LabelMeasurementPoints
        {
            get { return this._labelMeasurementPoints; }
            set
            {
                this._labelMeasurementPoints = value;
                this._isDirty = true;
                this.OnPropertyChanged("LabelMeasurementPoints");
            }
        }
        private bool _labelMeasurementPointsReduced = false;

        public bool LabelMeasurementPointsReduced
        {
            get { return _labelMeasurementPointsReduced; }
            set
            {
                _labelMeasurementPointsReduced = value;
                this._isDirty = true;
                this.OnPropertyChanged("LabelMeasurementPointsReduced");
            }
        }

        public bool HighlightCenter
        {
            get { return this._highlightCenter; }
            set
            {
                this._highlightCenter = value;
                this._isDirty = true;
                this.OnPropertyChanged("HighlightCenter");
            }
        }

        public bool Truncate
        {
            get { return this._truncate; }
            set
            {
                this._truncate = value;
                this._isDirty = true;
                this.OnPropertyChanged("Truncate");
            }
        }

        public FieldParameter FieldParameter
        {
            get { return this._fieldParameter; }
            set
            {
                this._fieldParameter = value;
                this._isDirty = true;
                // Only TruncateVisible is raised, as it depends on the field's custom or circular
                // flag.
                this.OnPropertyChanged("TruncateVisible");
            }
        }





        /// <summary>
        /// The abort button is enabled exactly while the mark button is disabled, i.e. while a run
        /// has reported the laser active.
        /// </summary>
        public bool btnAbortEnable => !this.btnMarkEnable;
        public bool LabelMesurementVisible => true;
        public bool TruncateVisible => FieldParameter != null &&
                (FieldParameter.IsCustomField || FieldParameter.IsCircularField);

        /// <summary>
        /// Decides whether the mark confirmation also shows the zoom factor.
        /// </summary>
        public bool Is4D => this.FieldCorr.HasMagnificationAxis;

        public bool LaserArmed
        {
            get => _laserArmed;
            set
            {
                this._laserArmed = value;
                this._isDirty = true;
                this.OnPropertyChanged("LaserArmed");
            }
        }


        public PenSet PenSet
        {
            get => usrMarkingSettings.PenSet;
            set => usrMarkingSettings.PenSet = value;
        }

        /// <summary>
        /// Invoked, if set, just before each mark sequence starts.
        /// </summary>
        public Action ResetTranformation { get; set; }

        public double LensTravel
        {
            get => _lensTravel;
            set
            {
                _lensTravel = value;
                OnPropertyChanged(nameof(LensTravel));
            }
        }

        public bool Horizontal
        {
            get => _horzontal;
            set
            {
                _horzontal = value;
                OnPropertyChanged(nameof(Horizontal));
            }
        }
        private bool _horzontal;
        /// <summary>
        /// LensTravelToBit maps this value to 0xFFFFF, and OnConversionChanged uses LensTravel /
        /// 0xFFFFF as the scale when the focus item is not selected.
        /// </summary>
        private double _lensTravel = 11000;

        public bool ShowLayerSelection
        {
            get => _showLayerSelection;
            set
            {
                _showLayerSelection = value;
                OnPropertyChanged(nameof(ShowLayerSelection));
                OnPropertyChanged(nameof(ShowZ));
            }
        }

        /// <summary>
        /// The single Z input is shown only when layers can be chosen and single-height mode is
        /// active; with one layer Z is fixed by createLayerGrid.
        /// </summary>
        public bool ShowZ => ShowLayerSelection && this.ZModeIndex == 0;

        #endregion
        #region Construtctor and Destructor
        public CorrectionPattern()
        {
            this.InitializeComponent();
            // The control is its own binding source, so the XAML binds straight to these
            // properties.
            this.DataContext = this;

            // Any change in the marking settings makes the next mark rebuild the job.
            this.usrMarkingSettings.ParameterChanged += new EventHandler(this.UsrMarkingSettings_ParameterChanged);

            // The control listens to its own LaserActivated event to toggle the mark and abort
            // buttons while a job runs.
            LaserActivated += CorrectionPattern_LaserActivated;
        }

        private void CorrectionPattern_LaserActivated(object sender, EventArgs e)
        {
            // The args have to be LaserEventArgs; mark is disabled while the laser is active.
            // btnMarkEnable has no notifying setter, so both button properties are raised here.
            btnMarkEnable = !((LaserEventArgs)e).isActive;

            this.OnPropertyChanged(nameof(btnMarkEnable));
            this.OnPropertyChanged(nameof(btnAbortEnable));
        }

        #endregion
        #region Events
        private void Controller_ScanControllerError(object sender, ScannerErrorEventArgs e)
        {
            // The job already running is not stopped by this; the mark loop returns before
            // starting the next one.
            _cancellationTokenSource?.Cancel();
        }

        private void UsrMarkingSettings_ParameterChanged(object sender, EventArgs e)
        {
            this._isDirty = true;
        }

        #endregion

        /// <summary>
        /// Rebuilds both panels from the highest index down, so each panel lists indices in
        /// descending order, which preview, mark and measure rely on when picking boxes. A layer
        /// box reads e.g. "04 |  10.00 mm" for layer 4 of 5 in a field of depth 20000 with no
        /// offset, the height being divided by 1000.
        /// </summary>
        private void createLayerGrid()
        {

            this.spLayers.Children.Clear();
            for (int i = _fieldCorr.Layers - 1; i >= 0; i--)
            {
                CheckBox cb = new CheckBox();
                var zPos = layerToHeight(i) / 1000.0;
                cb.Content = string.Format("{0} | {1} mm", i.ToString("00"), zPos.ToString("N2").PadLeft(6));
                cb.Tag = i;
                // Checking a layer recomputes the 3D conversion factor, which uses the lowest
                // checked layer; unchecking does not.
                cb.Checked += (_, _) => { UpdateConversionFactor(); };
                this.spLayers.Children.Add(cb);
            }
            // With one layer the height is fixed: Z takes that layer's height (minus the Z
            // offset), the selection is hidden and single-height mode forced.
            if (_fieldCorr.Layers == 1)
            {
                Z = layerToHeight(0);
                ShowLayerSelection = false;
                ZModeIndex = 0;
            }
            else
            {
                ShowLayerSelection = true;
            }


            this.spMagnifications.Children.Clear();
            for (int i = _fieldCorr.Magnifications - 1; i >= 0; i--)
            {
                CheckBox cb = new CheckBox();
                // E.g. "02 |   2.00 x" for the top step of three with a maximum magnification of
                // 2.
                var magVal = magnificationToFactor(i);
                cb.Content = string.Format("{0} | {1} x", i.ToString("00"), magVal.ToString("N2").PadLeft(6));
                cb.Tag = i;
                this.spMagnifications.Children.Add(cb);
            }
        }

        /// <summary>
        /// Previews one pattern only: in multi-layer or multi-zoom mode it takes the last checked
        /// box, which is the lowest index because of the panels' descending order. It runs the same
        /// checks as btnMark_Click and always rebuilds, whatever the dirty flag.
        /// </summary>
        private void btnPreview_Click(object sender, RoutedEventArgs e)
        {
            double newZ = Z;
            if (IsMultiLayer)
            {
                // Tags are boxed ints; casting to int? lets LastOrDefault return null when nothing
                // is checked.
                int? selectedLayer = this.spLayers.Children.OfType<CheckBox>().Where(item => item.IsChecked == true).Select(item => (int?)item.Tag).LastOrDefault();
                if (!selectedLayer.HasValue)
                {
                    MessageBox.Show("Please select at least one layer.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                newZ = layerToHeight(selectedLayer.Value);
            }

            double newM = M;
            if (IsMultiMagnification)
            {
                int? selectedMagnification = this.spMagnifications.Children.OfType<CheckBox>().Where(item => item.IsChecked == true).Select(item => (int?)item.Tag).LastOrDefault();
                if (!selectedMagnification.HasValue)
                {
                    MessageBox.Show("Please select at least one magnification.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                newM = magnificationToFactor(selectedMagnification.Value);
            }
            // Grids need at least two points per axis.
            if (Rows < 2 || Columns < 2)
            {
                MessageBox.Show("Number of columns/rows must be at least two.", "Info", MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }
            if (GridType == "3d" && this.CorrectionFile == null)
            {
                MessageBox.Show("A correction file must be loaded to generate the correction pattern.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            generatePattern(newZ, newM, true);
        }


        /// <summary>
        /// Layers are spaced evenly across the field depth, centered on zero and shifted by minus
        /// the Z offset: with depth 20000, offset 0 and 5 layers, layer 0 is -10000, layer 2 is 0
        /// and layer 4 is 10000. A single layer sits at minus the offset.
        /// </summary>
        private double layerToHeight(int layer)
        {
            if (_fieldCorr.Layers == 1) return -_fieldCorr.OpticalParam.FieldOffset.Z;
            else return -_fieldCorr.OpticalParam.FieldSize.Z / 2 - _fieldCorr.OpticalParam.FieldOffset.Z + layer * (_fieldCorr.OpticalParam.FieldSize.Z / (_fieldCorr.Layers - 1));
        }

        /// <summary>
        /// Zoom steps are spaced evenly from 1 to MaxMagnification: with a maximum of 2 and 3
        /// steps, indices 0, 1 and 2 give 1.0, 1.5 and 2.0.
        /// </summary>
        private double magnificationToFactor(int magnification)
        {
            return 1.0 + magnification * ((_fieldCorr.OpticalParam.MaxMagnification - 1.0) / (_fieldCorr.Magnifications - 1));
        }

        /// <summary>
        /// Replaces Job with a new job holding one pattern at height z and zoom m, renders a
        /// preview when updateUi is true, and clears the dirty flag on success. The mark loop calls
        /// it from a background thread, hence the cursor change through the dispatcher; the preview
        /// reads and sets UI elements, so only UI-thread callers pass true.
        /// </summary>
        private void generatePattern(double z, double m, bool updateUi)
        {
            // The 3D pattern takes the correction file, and no 3D pattern is built without one.
            if (GridType == "3d" && this.CorrectionFile == null) throw new InvalidOperationException("A correction file must be loaded to generate the correction pattern.");
            Application.Current.Dispatcher.Invoke(() => Cursor = Cursors.Wait);

            try
            {
                //Create calibration pattern job
                BaseMarkableVectorGraphic pattern = null;

                // Each call makes a new job and drops the previous Job; the mark loop captures Job
                // in a local before starting a run for that reason.
                this.Job = this.Marker.JobManager.CreateNewJob("Mark calibration pattern");

                // The subfield is a rectangle of the subfield size centered on the offset: size
                // 10000 x 8000 with offset (500, 0) gives corners (-4500, -4000) and (5500, 4000).
                dvec2 topLeft = new dvec2(
                    -FieldParameter.SubFieldSizeX / 2 + FieldParameter.OffsetX,
                    -FieldParameter.SubFieldSizeY / 2 + FieldParameter.OffsetY);
                dvec2 bottomRight = new dvec2(
                    FieldParameter.SubFieldSizeX / 2 + FieldParameter.OffsetX,
                    FieldParameter.SubFieldSizeY / 2 + FieldParameter.OffsetY);

                this.Job.ScanControllers.Add(this.Controller);
                this.Job.Workspace = this.FieldSize;


                // All types share field size, height, grid, label and subfield settings; drill
                // adds pulses and center highlight, cross adds the box, circle adds the radius.
                // Unknown types fall through to the plain grid.
                switch (GridType)
                {
                    case "2d":
                    default:
                        pattern = new MarkableCalibrationGridPattern
                        {
                            PluginMetadata = { ShortLabel = "grid pattern" },
                            Width = this.FieldSize.x,
                            Height = this.FieldSize.y,
                            ZPosition = z,
                            GridPoints = new ivec2(Columns, Rows),
                            LabelGridPoints = this.LabelMeasurementPoints,
                            ReduceGridPointsLabels = LabelMeasurementPointsReduced,
                            LabelAxes = this.LabelAxes,
                            SmallAxesLabel = LabelAxesSmall,
                            UseSubfield = FieldParameter.UseSubField,
                            Subfield = new dvec2[] { topLeft, bottomRight },
                            TruncateToSubfield = this.Truncate,
                            Magnification = m,
                            UseCircularField = _fieldParameter.IsCircularField
                        };
                        init2dPattern(pattern, m);
                        break;
                    case "2dDrill":
                        pattern = new MarkableCalibrationDrillPattern
                        {
                            PluginMetadata = { ShortLabel = "test pattern" },
                            Width = this.FieldSize.x,
                            Height = this.FieldSize.y,
                            ZPosition = z,
                            GridPoints = new ivec2(Columns, Rows),
                            LabelGridPoints = this.LabelMeasurementPoints,
                            ReduceGridPointsLabels = LabelMeasurementPointsReduced,
                            LabelAxes = this.LabelAxes,
                            SmallAxesLabel = LabelAxesSmall,
                            UseSubfield = FieldParameter.UseSubField,
                            Subfield = new dvec2[] { topLeft, bottomRight },
                            TruncateToSubfield = this.Truncate,
                            Pulses = this.Pulses,
                            HighlightCenter = this.HighlightCenter,
                            Magnification = m,
                            UseCircularField = _fieldParameter.IsCircularField
                        };
                        init2dPattern(pattern, m);
                        break;

                    case "2dCross":
                        pattern = new MarkableCalibrationCrossPattern()
                        {
                            PluginMetadata = { ShortLabel = "test pattern" },
                            Width = this.FieldSize.x,
                            Height = this.FieldSize.y,
                            ZPosition = z,
                            GridPoints = new ivec2(Columns, Rows),
                            LabelGridPoints = this.LabelMeasurementPoints,
                            ReduceGridPointsLabels = LabelMeasurementPointsReduced,
                            LabelAxes = this.LabelAxes,
                            SmallAxesLabel = LabelAxesSmall,
                            UseSubfield = FieldParameter.UseSubField,
                            Subfield = new dvec2[] { topLeft, bottomRight },
                            TruncateToSubfield = this.Truncate,
                            Magnification = m,
                            SurroundingBox = SurroundingBox,
                            BoxCrossRatio = BoxCrossRatio,
                            UseCircularField = _fieldParameter.IsCircularField
                        };
                        init2dPattern(pattern, m);
                        break;
                    case "2dCircle":
                        pattern = new MarkableCalibrationCirclePattern()
                        {
                            PluginMetadata = { ShortLabel = "test pattern" },
                            Width = this.FieldSize.x,
                            Height = this.FieldSize.y,
                            ZPosition = z,
                            GridPoints = new ivec2(Columns, Rows),
                            LabelGridPoints = this.LabelMeasurementPoints,
                            ReduceGridPointsLabels = LabelMeasurementPointsReduced,
                            LabelAxes = this.LabelAxes,
                            SmallAxesLabel = LabelAxesSmall,
                            UseSubfield = FieldParameter.UseSubField,
                            Subfield = new dvec2[] { topLeft, bottomRight },
                            TruncateToSubfield = this.Truncate,
                            Magnification = m,
                            Radius = this.Radius,
                            UseCircularField = _fieldParameter.IsCircularField
                        };
                        init2dPattern(pattern, m);
                        break;

                    case "3d":
                        // The 3D pattern takes Lines as the third grid axis, the correction file,
                        // and a bias delay of the pen's jump delay divided by 0.6, or 1000 / 0.6 ≈
                        // 1666.7 when the pen has none.
                        pattern = new MarkableCalibrationPattern3D()
                        {
                            PluginMetadata = { ShortLabel = "test pattern" },
                            Width = this.FieldSize.x,
                            Height = this.FieldSize.y,
                            ZPosition = z,
                            LineSpacing = this.LineSpacing,
                            DeltaZ = this.DeltaZ,
                            GridPoints = new ivec3(Columns, Rows, Lines),
                            LabelGridPoints = this.LabelMeasurementPoints,
                            ReduceGridPointsLabels = LabelMeasurementPointsReduced,
                            LabelAxes = this.LabelAxes,
                            SmallAxesLabel = LabelAxesSmall,
                            CorrectionFile = this.CorrectionFile,
                            UseSubfield = FieldParameter.UseSubField,
                            Subfield = new dvec2[] { topLeft, bottomRight },
                            TruncateToSubfield = this.Truncate,
                            UseCircularField = _fieldParameter.IsCircularField,
                            LineLengthScale = this.LineLengthScale,
                            Horizontal = Horizontal,
                            BiasDelay = usrMarkingSettings.Pen.JumpDelay.GetValueOrDefault(1000) / 0.6,
                        };
                        // The 3D pattern gets a copy of the marking pen added to its pen set;
                        // unlike init2dPattern, no zoom factor is written.
                        var pen = new MarkerPen();
                        pen.CopyFrom(usrMarkingSettings.Pen);
                        pattern.MarkableConfiguration.MarkerProfile.PenSet.AddPen(Job.PenSet.DefaultPenNumber, pen);
                        Job.AddJobElement(pattern);
                        break;
                }

                if (updateUi)
                {
                    // The preview is the smaller of the free width beside the parameter panel and
                    // that panel's height: a 1200-wide control with a 400-wide, 700-high panel
                    // gives min(790, 695) = 695.
                    int finalPreviewSize = Math.Min(
                        (int)this.ActualWidth - (int)spParameters.ActualWidth - 10,
                            (int)this.spParameters.ActualHeight - 5);

                    var image = this._marker.JobManager.RenderAsImage(Job, finalPreviewSize, 1.0, Colors.White);
                    this.imgJobPreview.Source = image.Source;
                }
                // Reached only if building and rendering succeeded; on an exception the flag stays
                // set and the finally block still restores the cursor.
                this._isDirty = false;
            }
            finally
            {

                Application.Current.Dispatcher.Invoke(() => Cursor = Cursors.Arrow);
            }
        }

        /// <summary>
        /// Linear scale so that a value equal to LensTravel maps to 0xFFFFF (1048575): with the
        /// default 11000, 5500 gives 524287.5.
        /// </summary>
        private double LensTravelToBit(double lensTravelMetric)
        {
            return lensTravelMetric * 0xFFFFF / LensTravel;
        }

        /// <summary>
        /// Copies the marking pen into the pattern's default pen, sets its zoom to m with ZoomAsync
        /// off, and adds the pattern to Job, so Job has to be the new job already.
        /// </summary>
        private void init2dPattern(BaseMarkableVectorGraphic pattern, double m)
        {
            pattern.MarkableConfiguration.MarkerProfile.PenSet[Job.PenSet.DefaultPenNumber].CopyFrom(usrMarkingSettings.Pen);
            pattern.MarkableConfiguration.MarkerProfile.PenSet[Job.PenSet.DefaultPenNumber].ZoomFactor = m;
            pattern.MarkableConfiguration.MarkerProfile.PenSet[Job.PenSet.DefaultPenNumber].ZoomAsync = false;
            Job.AddJobElement(pattern);
        }

        /// <summary>
        /// Validates the selection on the UI thread, rebuilds the pattern if dirty, then hands the
        /// height-by-zoom loop to a background task so the UI stays responsive while jobs run.
        /// </summary>
        private void btnMark_Click(object sender, RoutedEventArgs e)
        {
            // Cancel on the unsaved-changes prompt aborts; OK marks with the last saved file.
            if (CorrFileDirty && System.Windows.MessageBox.Show("The correction file has unsaved changes. To send the modified correction file to the card, please save the file.\n" +
                "Otherwise the pattern will be marked with the last saved file.",
                                "Unsaved changes.",
                                System.Windows.MessageBoxButton.OKCancel,
                                System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Cancel)
                return;

            // A fresh token per sequence, so a cancel from an earlier scanner error does not block
            // this one.
            _cancellationTokenSource = new CancellationTokenSource();
            _cancellationToken = _cancellationTokenSource.Token;


            // Layers keep panel order, highest index first, so marking starts at the top layer;
            // magnifications are reversed, so zooms run from the lowest index up.
            var layersSelected = this.spLayers.Children.OfType<CheckBox>().Where(item => item.IsChecked == true).Select(item => (int)item.Tag).ToList();
            // In single-height mode the loop runs once with Z even if no box is checked.
            int layers = IsMultiLayer ? layersSelected.Count : 1;
            if (layers == 0)
            {

                MessageBox.Show("Please select at least one layer.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var magnificationsSelected = this.spMagnifications.Children.OfType<CheckBox>().Where(item => item.IsChecked == true).Select(item => (int)item.Tag).Reverse().ToList();
            int magnifications = IsMultiMagnification ? magnificationsSelected.Count : 1;
            if (magnifications == 0)
            {
                MessageBox.Show("Please select at least one magnification.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (Rows < 2 || Columns < 2)
            {
                MessageBox.Show("Number of columns/rows must be at least two.", "Info", MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }
            if (GridType == "3d" && this.CorrectionFile == null)
            {
                MessageBox.Show("A correction file must be loaded to generate the correction pattern.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Builds the single-mode job here with a preview; in multi-layer or multi-zoom mode
            // the loop sets the flag again and rebuilds each job itself.
            if (_isDirty)
                generatePattern(Z, M, true);

            ResetTranformation?.Invoke();

            // The token only keeps the task from starting if already cancelled; inside, the loop
            // checks it between runs.
            Task.Factory.StartNew(() =>
            {
                try
                {


                    Task task = null;

                    // Outer loop over heights, inner loop over zooms, one confirmed run per pair:
                    // 2 layers and 3 zooms give 6 runs.
                    for (int i = 0; i < layers; i++)
                    {
                        double newZ = Z;
                        if (IsMultiLayer)
                        {
                            int layer = layersSelected[i];
                            newZ = layerToHeight(layer);
                            this._isDirty = true;
                        }

                        for (int j = 0; j < magnifications; j++)
                        {
                            double newM = M;
                            if (IsMultiMagnification)
                            {
                                int magnification = magnificationsSelected[j];
                                newM = magnificationToFactor(magnification);
                                this._isDirty = true;
                            }

                            // Waits for the previous run so runs never overlap, then stops if a
                            // scanner error has cancelled the sequence.
                            task?.Wait();
                            if (_cancellationToken.IsCancellationRequested)
                                return;

                            string magnificationMsg = Is4D ? $",  Zoom: {newM:N2} x" : "";

                            // The dialog has to run on the UI thread, hence the dispatcher; Cancel
                            // ends the whole sequence, not just this step.
                            if (Application.Current.Dispatcher.Invoke(() => System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, $"Pattern will be marked for Z: {newZ / 1000.0:N2} mm{magnificationMsg}", "Mark Calibration Pattern", MessageBoxButton.OKCancel, MessageBoxImage.Warning))
                               == MessageBoxResult.Cancel)
                            {
                                return;
                            }


                            // updateUi is false because this runs on the background thread.
                            if (_isDirty)
                                generatePattern(newZ, newM, false);

                            // Execute calibration pattern
                            var job = Job;

                            // Disables the mark button for the run; the inner finally re-enables
                            // it whether the run succeeds or fails.
                            LaserActivated?.Invoke(this, new LaserEventArgs(true));
                            // The run gets its own task; the next step waits for it at task?.Wait,
                            // while the last run is not awaited before the outer task ends.
                            task = Task.Factory.StartNew(() =>
                            {
                                try
                                {
                                    Marker.JobManager.RunAsync(job, typeof(OnHostJobExecutor)).Wait();
                                }
                                catch (Exception ex)
                                {
                                    showException(ex);
                                }
                                finally
                                {
                                    LaserActivated?.Invoke(this, new LaserEventArgs(false));
                                }
                            });
                            // Forces a rebuild for the next step, whose height or zoom may differ.
                            if (IsMultiLayer)
                                this._isDirty = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    showException(ex);
                }
            }, _cancellationToken);


        }

        /// <summary>
        /// Joins the message of the exception and every inner exception, one line each; if any
        /// exception in the chain is an ExecutionAbortedException, nothing is shown, so an abort
        /// stays silent.
        /// </summary>
        private void showException(Exception ex)
        {
            string msg = "The following error has occurred:\n";
            Exception e = ex;
            while (e != null)
            {
                if (e is ExecutionAbortedException) return;
                msg += $"\n{e.Message}";
                e = e.InnerException;
            }
            MessageBox.Show(msg, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Raises NewTable with the grid size and the checked layers and zooms in ascending index
        /// order, Reverse undoing the panels' descending order; counts are at least 1 so single
        /// mode still yields one layer and one zoom. "3d" asks for an absolute table, every other
        /// type for a marker calibration table.
        /// </summary>
        private void btnMeasure_Click(object sender, RoutedEventArgs e)
        {
            var layersSelected = this.spLayers.Children.OfType<CheckBox>().Where(item => item.IsChecked == true).Select(item => (int?)item.Tag).Reverse()
                 .ToArray();
            var magnificationsSelected = this.spMagnifications.Children.OfType<CheckBox>().Where(item => item.IsChecked == true).Select(item => (int?)item.Tag).Reverse()
            .ToArray();
            NewTable?.Invoke(this, new NewTableEventArgs(Rows, Columns, Math.Max(1, layersSelected.Length), Math.Max(1, magnificationsSelected.Length), layersSelected, magnificationsSelected, true, GridType == "3d" ? MeasurementTable.MeasurementType.Absolute : MeasurementTable.MeasurementType.MarkerCalibration, DeltaZ));
        }

        private void btnSelectAll_Click(object sender, RoutedEventArgs e)
        {
            // One handler serves both Select All buttons: btnSelectAll targets the layers, any
            // other sender the magnifications; each layer box checked here also fires its Checked
            // handler.
            var panel = (sender is Button b) && b == btnSelectAll ? spLayers : spMagnifications;
            foreach (CheckBox cb in panel.Children)
            {
                cb.IsChecked = true;
            }
        }

        private void btnDeselectAll_Click(object sender, RoutedEventArgs e)
        {
            // Same split as the Select All handler: btnDeselectAll clears the layers, any other
            // sender the magnifications.
            var panel = (sender is Button b) && b == btnDeselectAll ? spLayers : spMagnifications;
            foreach (CheckBox cb in panel.Children)
            {
                cb.IsChecked = false;
            }
        }

        /// <summary>
        /// CallerMemberName fills in the calling member's name when none is passed.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void btnAbort_Click(object sender, RoutedEventArgs e)
        {
            // Aborts through the scan controller directly; it does not cancel
            // _cancellationTokenSource.
            this.Controller.AbortExecution(false);
        }

        /// <summary>
        /// Arming turns the pointer off first, and disarming turns it back on only after the laser
        /// is disarmed, so this handler never leaves pointer and armed laser on together.
        /// </summary>
        private void tglArmLaser_Click(object sender, RoutedEventArgs e)
        {
            if (LaserArmed)
            {
                this.Controller.LaserController.EnablePointer(false);
                this.Controller.LaserController.ArmLaser(true);
            }
            else
            {
                this.Controller.LaserController.ArmLaser(false);
                this.Controller.LaserController.EnablePointer(true);

            }
        }

        /// <summary>
        /// Guards the Rows/Columns ratio lock against the two setters calling each other endlessly.
        /// </summary>
        private bool _suspendUpdate = false;

        private bool _showLayerSelection;

        /// <summary>
        /// Accepts only strings of ASCII digits, so a minus sign or decimal point is rejected; an
        /// empty string passes.
        /// </summary>
        private static bool IsTextAllowed(string text)
        {
            Regex regex = new Regex("[^0-9]+");
            return !regex.IsMatch(text);
        }

        private void PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Handled = true swallows the typed text, so attached inputs accept whole non-negative
            // numbers only.
            e.Handled = !IsTextAllowed(e.Text);
        }

        /// <summary>
        /// Works only for "3d" and a correction that does not have exactly one row. It takes Z, or
        /// in multi-layer mode the lowest checked layer's height, adds the Z offset back to undo
        /// layerToHeight's shift, and stores the reciprocal of the approximate Z conversion factor:
        /// a factor of 0.5 stores 2. OnConversionChanged then applies it.
        /// </summary>
        private void UpdateConversionFactor()
        {
            if (GridType != "3d" || _fieldCorr?.Rows == 1) return;

            double height = Z;
            if (IsMultiLayer)
            {
                int? selectedLayer = this.spLayers.Children.OfType<CheckBox>().Where(item => item.IsChecked == true).Select(item => (int?)item.Tag).LastOrDefault();
                if (selectedLayer.HasValue)
                {
                    height = layerToHeight(selectedLayer.Value);
                }
            }
            var conversionFactorZ = _fieldCorr.GetApproximateConversionFactorZ(height + _fieldCorr.OpticalParam.FieldOffset.Z);

            _conversionFactor = 1 / conversionFactorZ;
            OnConversionChanged(null, null);
        }

        /// <summary>
        /// Also a selection-changed handler. The scale is the conversion factor when the focus item
        /// is selected, otherwise LensTravel / 0xFFFFF, both times 0.001; with the default 11000
        /// and focus off that is about 1.05e-5. DeltaZ is then raised so its display is converted
        /// again with the new scale.
        /// </summary>
        private void OnConversionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The converter has to exist in the control's resources under this key.
            var converter = Resources["LtmConverter"] as ScaleConverter;
            converter.Scale = (cbiFocus.IsSelected ? _conversionFactor : LensTravel / 0xFFFFF) * 0.001;
            OnPropertyChanged(nameof(DeltaZ));
        }
    }
}
