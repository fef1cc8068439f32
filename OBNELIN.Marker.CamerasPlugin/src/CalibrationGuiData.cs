/*
 * Backs the calibration tab of a camera settings view and tells bound controls of each change
 * through PropertyChanged. Most properties go through Set, which raises the event only when the
 * value really changes; CalibrationDataSet always raises it and then rebuilds FocusLevels and the
 * top and bottom levels from the data set. Focus levels are handled in mm here and turned into
 * data-set keys by (int)(level * 1000), which truncates toward zero. ShowCameraData copies a
 * camera's current values and button states in, while SetRectificationStateColors recolours the
 * nine tile slots from the data of the selected level.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using GlmSharp;
using OBNELIN.Marker.Device.ScanHead;

namespace OBNELIN.Marker.CamerasPlugin
{
    /// <summary>
    /// The values the calibration tab of a camera settings view shows and edits: the calibration
    /// data set with its focus levels, the selected level's calibration values, the rectification
    /// points of the selected tile and the state of the calibration buttons.
    /// Focus levels are in mm; the data set keys them in µm (level * 1000).
    /// </summary>
    public class CalibrationGuiData : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The camera may be null; then the data set stays null and the pen list stays empty. Pens
        /// are listed in ascending key order, each as a coloured square, its name and "Pen n"; a
        /// missing colour falls back to black and a missing name to an empty string. The colour
        /// slots must be filled before SetRectificationStateColors runs, because that method only
        /// assigns Value on objects already in the array and would throw a NullReferenceException
        /// on an empty slot.
        /// </summary>
        public CalibrationGuiData(BasePluginCamera camera)
        {
            Camera = camera;
            CalibrationDataSet = camera?.CalibrationDataSet;
            if (camera?.Pens != null)
            {
                foreach (var pen in camera.Pens.OrderBy(p => p.Key))
                {
                    var entry = new TextBlock();
                    var color = pen.Value.Item1 ?? Colors.Black;
                    entry.Inlines.Add(new Run("\u25A0 ") { Foreground = new SolidColorBrush(color) });
                    entry.Inlines.Add(new Run((pen.Value.Item2 ?? "") + " "));
                    entry.Inlines.Add(new Run("Pen " + pen.Key));
                    PenList.Add(entry);
                }
            }
            for (int i = 0; i < RectificationStateColors.Length; i++)
            {
                RectificationStateColors[i] = new RectificationStateColor();
            }
            SetRectificationStateColors();
        }

        public BasePluginCamera Camera { get; }

        #region calibration data set and focus levels
        private BasePluginCamera.CalibrationDataSetClass _calibrationDataSet;
        /// <summary>
        /// The setter has no equality check, so assigning the same set again still raises the event
        /// and rebuilds FocusLevels. Setting null empties FocusLevels but leaves TopFocusLevel and
        /// BottomFocusLevel as they were.
        /// </summary>
        public BasePluginCamera.CalibrationDataSetClass CalibrationDataSet
        {
            get => _calibrationDataSet;
            set
            {
                _calibrationDataSet = value;
                RaisePropertyChanged(nameof(CalibrationDataSet));
                RefreshFocusLevels();
            }
        }

        /// <summary>
        /// A copy of the data set's levels in mm, in the order GetFocusLevels returns them, cleared
        /// and refilled by RefreshFocusLevels; edits made here do not reach the data set.
        /// </summary>
        public ObservableCollection<double> FocusLevels { get; } = new ObservableCollection<double>();

        private double _selectedFocusLevel;
        /// <summary>
        /// In mm; SetRectificationStateColors finds the selected level's data with the key
        /// (int)(SelectedFocusLevel * 1000).
        /// </summary>
        public double SelectedFocusLevel { get => _selectedFocusLevel; set => Set(ref _selectedFocusLevel, value, nameof(SelectedFocusLevel)); }

        private double _focusLevel;
        /// <summary>The focus level (mm) under which a new calibration set is added.</summary>
        public double FocusLevel { get => _focusLevel; set => Set(ref _focusLevel, value, nameof(FocusLevel)); }

        private double _topFocusLevel;
        /// <summary>
        /// Only updated when the data set holds at least one entry, so with an empty set it keeps
        /// the last value it had.
        /// </summary>
        public double TopFocusLevel { get => _topFocusLevel; set => Set(ref _topFocusLevel, value, nameof(TopFocusLevel)); }

        private double _bottomFocusLevel;
        public double BottomFocusLevel { get => _bottomFocusLevel; set => Set(ref _bottomFocusLevel, value, nameof(BottomFocusLevel)); }

        private double _focusBias;
        public double FocusBias { get => _focusBias; set => Set(ref _focusBias, value, nameof(FocusBias)); }

        private BaseScanHead _scanHead;
        public BaseScanHead ScanHead { get => _scanHead; set => Set(ref _scanHead, value, nameof(ScanHead)); }

        /// <summary>
        /// Prepares the data set for the scan head just chosen: unless the existing sets are to be
        /// kept, they are replaced by one empty set at focus level 0.
        /// </summary>
        public void InitializeCalibrationDataSet(BaseScanHead scanHead, bool isDictionaryToKeep)
        {
            // The scan head is stored even when there is no data set, and in that case nothing
            // else changes.
            ScanHead = scanHead;
            if (CalibrationDataSet == null)
            {
                return;
            }
            if (!isDictionaryToKeep)
            {
                // The keys are copied with ToList first, because removing entries while the
                // dictionary's own key collection is being enumerated throws an
                // InvalidOperationException.
                foreach (var focusLevel in CalibrationDataSet._dicCalibrationData.Keys.ToList())
                {
                    CalibrationDataSet.Remove(focusLevel);
                }
                // The data set is never left empty after a reset: one blank set is added under key
                // 0, so TopFocusLevel and BottomFocusLevel both become 0.
                CalibrationDataSet.Add(0, new BasePluginCamera.CalibrationData());
            }
            RefreshFocusLevels();
            // After a reset the only level left is 0, so the top level is selected; when the sets
            // are kept, the highest existing level is selected.
            SelectedFocusLevel = TopFocusLevel;
        }

        public void AddNewCalibrationData(double focusLevel, BasePluginCamera.CalibrationData calibrationData)
        {
            // The level is truncated to an integer key: 2.5 mm becomes 2500 and -2.5 mm becomes
            // -2500, while 0.0015 mm (1.5) becomes 1. Two levels that truncate to the same key
            // land on the same entry.
            CalibrationDataSet.Add((int)(focusLevel * 1000), calibrationData);
            RefreshFocusLevels();
            SelectedFocusLevel = focusLevel;
        }

        public void RemoveCalibrationData(double focusLevel)
        {
            CalibrationDataSet.Remove((int)(focusLevel * 1000));
            RefreshFocusLevels();
            // After the removal the first remaining level is selected, or 0 when none is left.
            SelectedFocusLevel = FocusLevels.FirstOrDefault();
        }

        private void RefreshFocusLevels()
        {
            FocusLevels.Clear();
            if (CalibrationDataSet == null)
            {
                return;
            }
            foreach (var level in CalibrationDataSet.GetFocusLevels())
            {
                FocusLevels.Add(level);
            }
            if (CalibrationDataSet.Count > 0)
            {
                // Both values are taken from the data set itself rather than from FocusLevels, so
                // they do not depend on the order of that list.
                TopFocusLevel = CalibrationDataSet.GetTopFocusLevel();
                BottomFocusLevel = CalibrationDataSet.GetBottomFocusLevel();
            }
        }
        #endregion

        #region calibration values
        private double _standardMeasure;
        public double StandardMeasure { get => _standardMeasure; set => Set(ref _standardMeasure, value, nameof(StandardMeasure)); }

        private double _fieldWidthWorld;
        public double FieldWidthWorld { get => _fieldWidthWorld; set => Set(ref _fieldWidthWorld, value, nameof(FieldWidthWorld)); }

        private double _fieldHeightWorld;
        public double FieldHeightWorld { get => _fieldHeightWorld; set => Set(ref _fieldHeightWorld, value, nameof(FieldHeightWorld)); }

        private double _fieldWidthWorldFromCalib;
        public double FieldWidthWorldFromCalib { get => _fieldWidthWorldFromCalib; set => Set(ref _fieldWidthWorldFromCalib, value, nameof(FieldWidthWorldFromCalib)); }

        private double _fieldHeightWorldFromCalib;
        public double FieldHeightWorldFromCalib { get => _fieldHeightWorldFromCalib; set => Set(ref _fieldHeightWorldFromCalib, value, nameof(FieldHeightWorldFromCalib)); }

        private double _centerOffsetX;
        public double CenterOffsetX { get => _centerOffsetX; set => Set(ref _centerOffsetX, value, nameof(CenterOffsetX)); }

        private double _centerOffsetY;
        public double CenterOffsetY { get => _centerOffsetY; set => Set(ref _centerOffsetY, value, nameof(CenterOffsetY)); }

        private double _upperLeftCornerX;
        public double UpperLeftCornerX { get => _upperLeftCornerX; set => Set(ref _upperLeftCornerX, value, nameof(UpperLeftCornerX)); }

        private double _upperLeftCornerY;
        public double UpperLeftCornerY { get => _upperLeftCornerY; set => Set(ref _upperLeftCornerY, value, nameof(UpperLeftCornerY)); }

        private double _lowerRightCornerX;
        public double LowerRightCornerX { get => _lowerRightCornerX; set => Set(ref _lowerRightCornerX, value, nameof(LowerRightCornerX)); }

        private double _lowerRightCornerY;
        public double LowerRightCornerY { get => _lowerRightCornerY; set => Set(ref _lowerRightCornerY, value, nameof(LowerRightCornerY)); }

        private double _waveLengthScaleFactorX = 1d;
        public double WaveLengthScaleFactorX { get => _waveLengthScaleFactorX; set => Set(ref _waveLengthScaleFactorX, value, nameof(WaveLengthScaleFactorX)); }

        private double _waveLengthScaleFactorY = 1d;
        public double WaveLengthScaleFactorY { get => _waveLengthScaleFactorY; set => Set(ref _waveLengthScaleFactorY, value, nameof(WaveLengthScaleFactorY)); }

        /// <summary>
        /// Built from the X and Y properties on each read; setting X or Y raises only their own
        /// names, never this one.
        /// </summary>
        public dvec2 WaveLengthScaleFactor => new dvec2(WaveLengthScaleFactorX, WaveLengthScaleFactorY);

        private double _pixelWidthWorld;
        public double PixelWidthWorld { get => _pixelWidthWorld; set => Set(ref _pixelWidthWorld, value, nameof(PixelWidthWorld)); }

        private double _pixelHeightWorld;
        public double PixelHeightWorld { get => _pixelHeightWorld; set => Set(ref _pixelHeightWorld, value, nameof(PixelHeightWorld)); }

        /// <summary>Shows the camera's current calibration values.</summary>
        public void ShowCameraData(BasePluginCamera camera)
        {
            // Every value is taken from the camera, and each one raises PropertyChanged only if it
            // differs from the value already shown.
            StandardMeasure = camera.StandardMeasure;
            FieldWidthWorld = camera.FieldWidthWorld;
            FieldHeightWorld = camera.FieldHeightWorld;
            FieldWidthWorldFromCalib = camera.FieldWidthWorldFromCalib;
            FieldHeightWorldFromCalib = camera.FieldHeightWorldFromCalib;
            CenterOffsetX = camera.CenterOffsetWorld.x;
            CenterOffsetY = camera.CenterOffsetWorld.y;
            UpperLeftCornerX = camera.UpperLeftCornerWorld.x;
            UpperLeftCornerY = camera.UpperLeftCornerWorld.y;
            LowerRightCornerX = camera.LowerRightCornerWorld.x;
            LowerRightCornerY = camera.LowerRightCornerWorld.y;
            WaveLengthScaleFactorX = camera.WaveLengthScaleFactor.x;
            WaveLengthScaleFactorY = camera.WaveLengthScaleFactor.y;
            PixelWidthWorld = camera.PixelWidthWorld;
            PixelHeightWorld = camera.PixelHeightWorld;
            // Button states are refreshed together with the values, so the tab reflects the
            // camera's current connection and state.
            SetButtonStates(camera);
        }
        #endregion

        #region pens
        /// <summary>One entry per pen of the camera; the last run of an entry ends with the pen number.</summary>
        public ObservableCollection<TextBlock> PenList { get; } = new ObservableCollection<TextBlock>();

        private int _penIndex;
        public int PenIndex { get => _penIndex; set => Set(ref _penIndex, value, nameof(PenIndex)); }
        #endregion

        #region modes and button states
        private bool _isAutoCalibrationMode;
        public bool IsAutoCalibrationMode { get => _isAutoCalibrationMode; set => Set(ref _isAutoCalibrationMode, value, nameof(IsAutoCalibrationMode)); }

        private bool _isManualCalibrationMode;
        public bool IsManualCalibrationMode { get => _isManualCalibrationMode; set => Set(ref _isManualCalibrationMode, value, nameof(IsManualCalibrationMode)); }

        private bool _isCalibrationEnabled;
        public bool IsCalibrationEnabled { get => _isCalibrationEnabled; set => Set(ref _isCalibrationEnabled, value, nameof(IsCalibrationEnabled)); }

        private bool _isCalibrationRunning;
        /// <summary>A calibration step is under way: only abort and finish apply.</summary>
        public bool IsCalibrationRunning { get => _isCalibrationRunning; set => Set(ref _isCalibrationRunning, value, nameof(IsCalibrationRunning)); }

        private bool _isReadingFromGuiForbidden;
        public bool IsReadingFromGuiForbidden { get => _isReadingFromGuiForbidden; set => Set(ref _isReadingFromGuiForbidden, value, nameof(IsReadingFromGuiForbidden)); }

        private bool _isCalibrationDataLoaded;
        public bool IsCalibrationDataLoaded { get => _isCalibrationDataLoaded; set => Set(ref _isCalibrationDataLoaded, value, nameof(IsCalibrationDataLoaded)); }

        private bool _isRectificationCropFactorToCalculate;
        public bool IsRectificationCropFactorToCalculate { get => _isRectificationCropFactorToCalculate; set => Set(ref _isRectificationCropFactorToCalculate, value, nameof(IsRectificationCropFactorToCalculate)); }

        private bool _isTop;
        public bool IsTop { get => _isTop; set => Set(ref _isTop, value, nameof(IsTop)); }

        /// <summary>Calibration is possible on a connected camera whose click &amp; teach is active; a running step blocks the others.</summary>
        public void SetButtonStates(BasePluginCamera camera)
        {
            // Example: a connected camera in state Idle gives enabled true and running false; any
            // other active state gives true for both; in state ClickAndTeachDeactivated both are
            // false, whether the camera is connected or not.
            IsCalibrationEnabled = camera.IsConnected && camera.CameraState != BasePluginCamera.State.ClickAndTeachDeactivated;
            IsCalibrationRunning = camera.CameraState != BasePluginCamera.State.ClickAndTeachDeactivated && camera.CameraState != BasePluginCamera.State.Idle;
        }
        #endregion

        #region rectification
        private RectificationPositionEnum _rectificationTilePosition;
        public RectificationPositionEnum RectificationTilePosition { get => _rectificationTilePosition; set => Set(ref _rectificationTilePosition, value, nameof(RectificationTilePosition)); }

        private double _pointPosMiddleX, _pointPosMiddleY, _pointPosTopLeftX, _pointPosTopLeftY, _pointPosTopRightX, _pointPosTopRightY;
        private double _pointPosBottomLeftX, _pointPosBottomLeftY, _pointPosBottomRightX, _pointPosBottomRightY;
        public double PointPosMiddleX { get => _pointPosMiddleX; set => Set(ref _pointPosMiddleX, value, nameof(PointPosMiddleX)); }
        public double PointPosMiddleY { get => _pointPosMiddleY; set => Set(ref _pointPosMiddleY, value, nameof(PointPosMiddleY)); }
        public double PointPosTopLeftX { get => _pointPosTopLeftX; set => Set(ref _pointPosTopLeftX, value, nameof(PointPosTopLeftX)); }
        public double PointPosTopLeftY { get => _pointPosTopLeftY; set => Set(ref _pointPosTopLeftY, value, nameof(PointPosTopLeftY)); }
        public double PointPosTopRightX { get => _pointPosTopRightX; set => Set(ref _pointPosTopRightX, value, nameof(PointPosTopRightX)); }
        public double PointPosTopRightY { get => _pointPosTopRightY; set => Set(ref _pointPosTopRightY, value, nameof(PointPosTopRightY)); }
        public double PointPosBottomLeftX { get => _pointPosBottomLeftX; set => Set(ref _pointPosBottomLeftX, value, nameof(PointPosBottomLeftX)); }
        public double PointPosBottomLeftY { get => _pointPosBottomLeftY; set => Set(ref _pointPosBottomLeftY, value, nameof(PointPosBottomLeftY)); }
        public double PointPosBottomRightX { get => _pointPosBottomRightX; set => Set(ref _pointPosBottomRightX, value, nameof(PointPosBottomRightX)); }
        public double PointPosBottomRightY { get => _pointPosBottomRightY; set => Set(ref _pointPosBottomRightY, value, nameof(PointPosBottomRightY)); }

        /// <summary>The colour of each of the nine rectification tiles, indexed by RectificationPositionEnum.</summary>
        public RectificationStateColor[] RectificationStateColors { get; } = new RectificationStateColor[9];

        /// <summary>
        /// Tiles of the selected focus level whose rectification points differ from the neutral
        /// ones are calibrated (green); the others are grey; the selected tile is shown in blue.
        /// </summary>
        public void SetRectificationStateColors()
        {
            BasePluginCamera.CalibrationData calibrationData = null;
            // With no data set, or no entry under the truncated key of the selected level,
            // calibrationData stays null and every tile except the selected one turns grey.
            CalibrationDataSet?._dicCalibrationData.TryGetValue((int)(SelectedFocusLevel * 1000), out calibrationData);
            for (int i = 0; i < RectificationStateColors.Length; i++)
            {
                // A tile counts as calibrated when its entry differs from a newly constructed
                // RectificationData.
                var isCalibrated = calibrationData != null && calibrationData.RectificationDataSet[i] != new BasePluginCamera.RectificationData();
                // The selected tile is checked first, so it is blue whether or not it is
                // calibrated.
                RectificationStateColors[i].Value = i == (int)RectificationTilePosition ? Brushes.CornflowerBlue
                    : isCalibrated ? Brushes.LightGreen : Brushes.LightGray;
            }
        }
        #endregion

        public void RaisePropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// Uses object.Equals on the boxed values, so writing an equal value is ignored and raises
        /// no event.
        /// </summary>
        private void Set<T>(ref T storage, T value, string propertyName)
        {
            if (Equals(storage, value))
            {
                return;
            }
            storage = value;
            RaisePropertyChanged(propertyName);
        }
    }
}
