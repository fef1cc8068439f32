using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using GlmSharp;
using Emgu.CV;
using Emgu.CV.CvEnum;
using OBNELIN.Marker.CamerasPlugin;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.GUI.Plugin.Services;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Common.Properties;
using OBNELIN.Marker.GUI.Common.Services;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.GUI.Main.Views;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.VectorGraphicElement;
using Point = System.Windows.Point;

namespace OBNELIN.Marker.ClickAndTeachPlugin
{
    /// <summary>
    /// Members the pieces of the view model call and none of them holds: the state they share, the
    /// handlers and calibration steps written from their callers, and the names under which the pieces call the
    /// older click &amp; teach's members (moved from 049 src/Views into ClickAndTeachViewModel.Tiling.cs).
    /// </summary>
    public partial class ClickAndTeachViewModel
    {
        #region Shared state

        /// <summary>The automatic calibration failed.</summary>
        private bool _autoCalibrationFailed;

        /// <summary>The automatic calibration went on without waiting for its result.</summary>
        private bool _isAutoCalibrationNotAwaited;

        /// <summary>Re-entrancy guard of the live view tick.</summary>
        private bool _isLiveViewTickRunning;

        /// <summary>The preview was switched off because another job execution took over.</summary>
        private bool _isPreviewTakenOver;

        /// <summary>Ticks the foreign preview has been seen.</summary>
        private int _stopPreviewCounter;

        /// <summary>The number of eligible cameras seen last.</summary>
        private int _lastNumberOfConnectedCameras;

        /// <summary>A rectangle tiling was asked for while another tiling ran.</summary>
        private bool _isRectangleTilingPending;

        // The camera frame before a calibration took the maximum field, restored afterwards.
        private int _oldCameraWidthPixel;
        private int _oldCameraHeightPixel;
        private bool _oldCombinePixels;

        // The centre offset before the centre calibration.
        private double _oldCenterOffsetX;
        private double _oldCenterOffsetY;

        // Wavelength calibration: upper-left corner, its camera offset and lower-right corner.
        private dvec2 _upperLeftWaveLengthCalibPointWrld;
        private dvec2 _upperLeftWaveLengthCalibRealOffsetWrld;
        private dvec2 _lowerRightWaveLengthCalibPointWrld;

        private bool _isPreviewEnabled;
        private double _jumpSpeed;
        private bool _isPreviewEndless;
        private SolidColorBrush _startGrayValueLineThumStroke;
        private bool _isNormalMode = true;
        private double _liveViewImageZoomFactor = 1d;
        private Point _liveviewCameraCenterPixel;

        #endregion

        #region Properties the view and its bindings read

        public bool GrayValueProgressionIsChecked =>
            IsNormalMode && IsGrayValueProgression && GrayValueProgressionVisibility == Visibility.Visible;

        public bool ZoomToTileIsEnabled => !IsNormalMode || ZoomAlwaysOn;

        /// <summary>Whether the focus height can be adjusted.</summary>
        public bool ZValue => _isZAdjustmentPossible;

        /// <summary>The selection the workspace click is taken for: none, manual, or a picking mode.</summary>
        internal ClickAndTeachSelection SelectionMode =>
            PickingMode == ClickAndTeachSelectionMode.None ? ClickAndTeachSelection.None
            : PickingMode == ClickAndTeachSelectionMode.TileWithRectangle ? ClickAndTeachSelection.Manual
            : ClickAndTeachSelection.Automatic;

        /// <summary>Raised for every step of a picking run (init, each tile, finished).</summary>
        public event ClickAndTeachPicking HandlePickingEvent
        {
            add => _clickAndTeachPicking += value;
            remove => _clickAndTeachPicking -= value;
        }

        #endregion

        #region Joins to the members that do the job

        private void HandleCalibrationEvent(object sender, BasePluginCamera.HandleCalibrationEventArgs e) => HandleCalibrationEventHandler(sender, e);

        private void CalibFocusEvent(object sender, EventArgs e) => CameraPropertyChanged(sender, e);

        private void UpdateFocusEvent(object sender, EventArgs e) => CameraFocusLevelChanged(sender, e);

        private void OnDeviceStatePoll(object sender, EventArgs e) => HandleUpdatePreview(sender, e);

        private void OnLaserLineDistanceSet((double, double) guideLinePositions) => UpdateCameraPositionHorizontallyAndVerticallyCalibration(guideLinePositions);

        private void OnCenterCalibrationGuideLinesSet((double, double) guideLinePositions) => UpdateCameraPositionCenterCalibration(guideLinePositions);

        private void OnWaveLengthCalibrationGuideLinesSet(dvec2 middlePosition) => UpdateCameraPositionLaserWaveLength(middlePosition);

        private void UpdatePensForCamera(BasePluginCamera camera) => OnJobChanged(camera);

        /// <summary>The scan controller the camera's scan head belongs to.</summary>
        private BaseScanController ActiveCamera(BasePluginCamera camera) => GetScanController(camera);

        private void StopCalibration(bool isToReset, bool isToClear) => AbortCalibration(isToReset, isToClear);

        private void ResetCameraFieldSize() => Camera?.ResetCameraFieldSize(true);

        private void MoveFocus() => TryApplyZCoordinate();

        private bool TryGetScanGalvoCalibData(out dmat4 fieldTrafo, out dmat4 processTrafo, out dmat4 laserHeadToWorld) =>
            GetDeviceCoordinateSystems(out fieldTrafo, out processTrafo, out laserHeadToWorld);

        // Members that stand in the older click & teach too: its code, moved into ClickAndTeachViewModel.Tiling.cs.
        private bool GetDeviceCoordinateSystems(out dmat4 fieldTrafo, out dmat4 processTrafo, out dmat4 deviceTrafo) =>
            GetFieldAndProcessTrafo(out fieldTrafo, out processTrafo, out deviceTrafo);

        private bool CalculateTilingParameters(BaseScanController scanController, dmat4 trafo, dvec3 position, out dvec3 devicePosition) =>
            SetMirrorPositions(scanController, trafo, position, out devicePosition);

        private bool TryGetCornersScanfield(bool includeVenierInScanfield, bool useScanField, out dvec2 boundariesX,
            out dvec2 boundariesY, out dvec2 scanfieldSize, out dvec2 sizePixel) =>
            CalcCanvasOrScanFieldSizeInWrldAndPxl(includeVenierInScanfield, useScanField, out boundariesX, out boundariesY, out scanfieldSize, out sizePixel);

        private bool CheckIfWorkspaceMeetsCAndTRequirements(WorkspaceConfiguration workspace, out Cuboid canvasCuboidWrld,
            out Cuboid unifiedCuboidWrld, out Cuboid intersectedCuboidWrld, out Cuboid tileCuboidWrld) =>
            CalcUnifiedAndIntersectedCuboidsWrld(workspace, out canvasCuboidWrld, out unifiedCuboidWrld, out intersectedCuboidWrld, out tileCuboidWrld);

        private List<dvec3> GenerateWorldLinePattern(dvec3 centerPointWrld, bool useZCoordinate, int rows, int cols, bool isToTransform) =>
            CreateListOfTileMidpoints(centerPointWrld, useZCoordinate, rows, cols, isToTransform);

        /// <summary>Tiles around the clicked point (in the scan field) as the picking mode says: one tile, a block, the selection or the contour.</summary>
        private void TryTilePartialScanField(dvec3 pickedPointWrld)
        {
            if (EnumPickingMode == PickingModeType.Size1x1)
            {
                PickSingleTile(pickedPointWrld);
            }
            else
            {
                PickSeveralTiles(pickedPointWrld);
            }
        }

        private void OnSaveTiles() => SaveTiles();

        private void OnSaveLive() => SaveLiveView();

        private void OnLoadLastUsedTiles() => LoadLastUsedTiles();

        private void OnLoadTiles() => LoadTiles();

        private void OnPreview() => StartStopPreview();

        private void StopPreview() => ResetDataAfterPreviewIsDone();

        private bool TryApplyZCoordinate() => SetFocus();

        /// <summary>A job finished: the background is cleared or shown again.</summary>
        private void RefreshCanvasBackground((JobDefinition Job, BaseScanController Laser) finished)
        {
            Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
            {
                if (ClearWorkspaceBackgroundAfterExecution)
                {
                    Clear();
                }
                else
                {
                    SetCanvasBackground();
                }
            }));
        }

        private void MenuToggledAbort() => _eventAggregator?.GetEvent<AbortButtonPressedEvent>().Publish();

        private void PublishAbortBehaviourOfRendering(string message, StatusBarNotification.NotificationType notificationType) =>
            ShowMessage(message, notificationType);

        #endregion

        #region Coordinates

        private List<dvec3> TilePoint(dvec3 centerPointWrld, bool useZCoordinate, int rows, int cols, bool isToTransform) =>
            GenerateWorldLinePattern(centerPointWrld, useZCoordinate, rows, cols, isToTransform);

        /// <summary>The centre (moved by the camera offset into the scan field), width and height of a selection rectangle.</summary>
        private (dvec3, double, double) GetCenterSizeXYBySelectionrectangleStartEndPoint(dvec3 start, dvec3 end) =>
            GetCurrentVisibleRectangle(start, end);

        /// <summary>The part of the world the camera sees: its field around the scan head position; null without camera or scan head.</summary>
        private Cuboid GetCurrentVisibleRectangle(BasePluginCamera camera)
        {
            if (camera?.ScanHead == null)
            {
                return null;
            }
            return new Cuboid(camera.ScanHeadPosition, new dvec3(camera.FieldWidthWorld, camera.FieldHeightWorld, 0));
        }

        /// <summary>The camera field in the world and in pixels.</summary>
        private void CalculateCameraFieldSize(out dvec3 cameraFieldSizeWorld, out dvec2 cameraFieldSizePixel)
        {
            cameraFieldSizeWorld = new dvec3(Camera.FieldWidthWorld, Camera.FieldHeightWorld, 0);
            cameraFieldSizePixel = new dvec2(Camera.FieldWidthPixel, Camera.FieldHeightPixel);
        }

        /// <summary>A calibration mark given as a ratio of the camera field, in world coordinates (convertToSec: around the field centre).</summary>
        private dvec2 GetCalibrationMarkPosition(dvec2 markRatio, bool convertToSec)
        {
            CalculateCameraFieldSize(out dvec3 cameraFieldSizeWorld, out _);
            dvec2 position = new dvec2(markRatio.x * cameraFieldSizeWorld.x, markRatio.y * cameraFieldSizeWorld.y);
            return convertToSec ? position - cameraFieldSizeWorld.xy / 2 + GetScanHeadOffsetWorld().xy : position;
        }

        /// <summary>The scan head offset and the workspace origin of the active workspace (zero without one).</summary>
        private void GetWorkspaceOffsets(out dvec3 scanHeadOffset, out dvec3 workspaceOrigin)
        {
            scanHeadOffset = GetScanHeadOffsetWorld();
            workspaceOrigin = GetCurrentWorkspaceConfiguration()?.Workspace.Offset ?? dvec3.Zero;
        }

        /// <summary>The laser head to world transformation, the translation back from the scan head offset and the head's rotation.</summary>
        private void SetUpMatrices(out dmat4 mpos, out dmat4 mneg, out dmat4 mrot)
        {
            TryGetScanGalvoCalibData(out _, out _, out mpos);
            mneg = dmat4.Translate(-GetScanHeadOffsetWorld());
            Utils.GetScaleAbsRotation(mpos, out _, out double rotation);
            mrot = dmat4.RotateZ(rotation);
        }

        /// <summary>The camera's scan field, the workspace, the workspace within the field and the workspace beyond it.</summary>
        private void MeasureAndSetMargins(WorkspaceConfiguration workspaceConfiguration, out Cuboid fov, out Cuboid wsc, out Cuboid marginWsc, out Cuboid foreignWsc)
        {
            fov = new Cuboid(GetScanHeadOffsetWorld(), Camera.ScanHead.FieldSize);
            wsc = workspaceConfiguration == null ? new Cuboid(fov) : new Cuboid(workspaceConfiguration.Workspace.Offset, workspaceConfiguration.Workspace.Size);
            marginWsc = wsc.IsAnyCornerInCuboid(fov) || fov.IsAnyCornerInCuboid(wsc) ? wsc.IntersectWith(fov) : new Cuboid(fov);
            foreignWsc = wsc;
        }

        #endregion

        #region Picture

        /// <summary>The camera picture with the requested rectification and cross hairs, turned by the live view rotation.</summary>
        private Mat PerformAnyImageChanges(bool isRectify, bool isCrossHairs, double crossHairsSize, double crossHairsThickness, Color crossHairsColor, double scale)
        {
            Mat mat = Camera.TakePictureMat(isRectify, isCrossHairs, crossHairsSize, crossHairsThickness, crossHairsColor, scale);
            return mat == null || ImageProcessingRotation == BasePluginCamera.Rotation.None ? mat : mat.Rotate(ImageProcessingRotation);
        }

        /// <summary>
        /// Takes the tiles of a picking run: moves to each point, puts its picture into the scan
        /// field image (only the first of a clearing run clears it), reports each tile, and
        /// finally transforms the image and shows it as the workspace background.
        /// </summary>
        private void ExecutePictureTiling(ClickAndTeachPickingSettings settings, bool isFirstImage)
        {
            BaseScanController scanController = GetScanController(Camera);
            if (scanController == null || settings.PointList == null || !CheckOnMaxPixelSize())
            {
                return;
            }
            IsTilingInProgress = true;
            _isTilingAborted = false;
            bool wasStreaming = Camera.IsStreaming;
            if (!wasStreaming)
            {
                Camera.StartStreaming();
            }
            _eventAggregator?.GetEvent<ClickAndTeachTilingOrCalibratingEvent>().Publish(true);
            GetDeviceCoordinateSystems(out _, out _, out dmat4 deviceTrafo);
            int total = settings.PointList.Count;
            _savedPictureNo = 0;
            settings.RaisePickingEvent(this, new ClickAndTeachPickingEventArg { Type = ClickAndTeachPickingEventArg.Types.Init, TotalTiles = total, CenterPoint = settings.CenterPointWorld });
            int count = 0;
            try
            {
                foreach (dvec3 point in settings.PointList)
                {
                    bool isToClear = count == 0 && (EnumClearingMode == ClearingModeType.ClearBackground || isFirstImage);
                    // The centre tile (within a world unit of the centre point) is the central one.
                    dvec2 offCentre = point.xy - settings.CenterPointWorld.xy;
                    bool isCentral = total == 1 || (Math.Abs(offCentre.x) < 1d && Math.Abs(offCentre.y) < 1d);
                    // The older click & teach's step: jump, clear on a new downscale factor, take the tile, save it on request.
                    if (PickPictureMat(scanController, deviceTrafo, point, settings.IsOutOfFieldToSkip, isCentral, isToClear,
                        settings.ArePicturesToSave, settings.AreCoordinatesToAdd))
                    {
                        Mat tile = Camera.LastTakenImage;
                        settings.RaisePickingEvent(this, new ClickAndTeachPickingEventArg
                        {
                            Type = isCentral ? ClickAndTeachPickingEventArg.Types.CenterPicked : ClickAndTeachPickingEventArg.Types.Picked,
                            CenterPoint = point, Image = tile, TotalTiles = total, CurrentTile = count + 1
                        });
                    }
                    count++;
                    int progress = count;
                    Application.Current?.Dispatcher?.BeginInvoke(new Action(() => ProgressValue = progress));
                    if (_isTilingAborted || _cameraChangedDuringTiling)
                    {
                        break;
                    }
                }
                if (Camera.ScanFieldImage != null)
                {
                    Camera.TransformedScanFieldImage = CheckOnMaxPixelSizeAndTransformScanFieldImage();
                }
            }
            finally
            {
                _cameraChangedDuringTiling = false;
                if (!wasStreaming)
                {
                    Camera.StopStreaming();
                }
                IsTilingInProgress = false;
                _eventAggregator?.GetEvent<ClickAndTeachTilingOrCalibratingEvent>().Publish(false);
            }
            if (settings.UpdateCTPanel && Application.Current != null)
            {
                Application.Current.Dispatcher?.BeginInvoke(new Action(() =>
                {
                    SetCanvasBackground(settings.CenterPointWorld.xy);
                    if (IsAutoZoom)
                    {
                        ZoomToTiles();
                    }
                }));
            }
            settings.RaisePickingEvent(this, new ClickAndTeachPickingEventArg { Type = ClickAndTeachPickingEventArg.Types.Finished, TotalTiles = total, CurrentTile = count, CenterPoint = settings.CenterPointWorld });
        }

        /// <summary>Hands a step of the picking run to the subscribers of HandlePickingEvent.</summary>
        private void OnModelPickingEvent(object sender, ClickAndTeachPickingEventArg e) => _clickAndTeachPicking?.Invoke(sender, e);

        /// <summary>The job is shown, i.e. no calibration hides it to show its picture (ChangeJobVisibilityEvent).</summary>
        private bool IsJobElementVisible() => !IsCalibrationInProgress;

        /// <summary>Whether a live view can be shown: a connected camera with a scan head.</summary>
        private bool IsLiveViewStatePossible() => Camera != null && Camera.ScanHead != null && Camera.IsConnected;

        /// <summary>Sets the camera to live view (calibrated or not) when it may stream, else to idle.</summary>
        private void UpdateCameraStateWithLvCheck(bool isLiveViewOn, bool isToMarkDirty)
        {
            Camera.CameraState = !isLiveViewOn || !IsLiveViewStatePossible() ? BasePluginCamera.State.Idle
                : Camera.IsCalibrated ? BasePluginCamera.State.Enabled : BasePluginCamera.State.LiveWithoutCalibration;
            if (isToMarkDirty)
            {
                Camera.IsDirty = true;
            }
        }

        #endregion

        #region Commands

        private void OnStartStopTileAll()
        {
            if (IsTilingInProgress)
            {
                AbortTiling();
                return;
            }
            System.Threading.Tasks.Task.Run(() => OthogonalByFiveStepApproach());
        }

        #endregion

        #region Preview

        private void TurnOffPreview() => StopPreview();

        /// <summary>Runs the preview again (on the newly selected camera).</summary>
        private void RestartPreview()
        {
            StopPreview();
            IsPreviewChecked = true;
            OnPreview();
        }

        #endregion

        #region Focus and jump

        /// <summary>
        /// What the jumps between tiles depend on for the selected camera and the job: the tile pitch
        /// (the camera field over the wavelength and overlapping factors) and the focus range.
        /// </summary>
        private void SetJumpDistanceDeterminants(JobDefinition jobDefinition)
        {
            if (Camera?.ScanHead == null)
            {
                return;
            }
            _jumpDistance = Camera.FieldWidthWorld / Camera.CorrectedWaveLengthScaleFactor.x / OverlappingFactor;
            HandleRefreshJobSettings(jobDefinition ?? _activeJobDefinition);
        }

        private void OnLiveViewRotationChanged(int previousRotation)
        {
            if (previousRotation != LiveViewRotation && Camera != null)
            {
                Camera.IsDirty = true;
            }
        }

        #endregion

        #region Calibration

        // The automatic calibration's stages are the measuring steps of this view model.
        private bool CalibrateWithTiling(int templateSizePixel, bool isInverted, bool arePicturesToSave) =>
            TestFieldCalculation(templateSizePixel, isInverted, arePicturesToSave);

        private bool FindBestFocusForCamera(int templateSizePixel, bool isInverted, bool arePicturesToSave) =>
            wavelengthScaleFactorCalculation(templateSizePixel, isInverted, arePicturesToSave);

        private Mat GetDrawnTilingMat(int width, bool inv) => GetCrossHairs(width, inv);

        private List<dvec2> GetCalibrationPoints(dvec3 origin, dvec3 nullpunktPx, Mat matrix, bool refine, string saveCrossMarks) =>
            CalcImage(origin, nullpunktPx, matrix, refine, saveCrossMarks);

        /// <summary>
        /// Ends a calibration: ApplyLocalCameraChanges (the older click &amp; teach's AbortCalibration)
        /// sets the camera frame taken before it again (isToReset) and reports every running phase as
        /// aborted; the background is cleared (isToClear).
        /// </summary>
        private void AbortCalibration(bool isToReset, bool isToClear)
        {
            ApplyLocalCameraChanges(isToReset);
            if (isToClear)
            {
                Clear();
            }
        }

        /// <summary>The automatic calibration failed: the GUI tells the user.</summary>
        private void ExecuteCalibration()
        {
            if (_isCalibrationViaTangoPlugin)
            {
                Application.Current?.Dispatcher?.BeginInvoke(new Action(DoAutoCalibrationFailedConfirmation));
            }
        }

        /// <summary>The measured field becomes the camera's calibration; the GUI confirms it.</summary>
        private void SaveCalibrationResults()
        {
            Camera.FieldWidthWorldFromCalib = Camera.FieldWidthWorld;
            Camera.FieldHeightWorldFromCalib = Camera.FieldHeightWorld;
            Camera.IsDirty = true;
            if (_isCalibrationViaTangoPlugin)
            {
                Application.Current?.Dispatcher?.BeginInvoke(new Action(DoAutoCalibrationConfirmation));
            }
        }

        /// <summary>The calibration job (the older click &amp; teach's builder, in ClickAndTeachViewModel.Tiling.cs).</summary>
        private void CreateCalibrationJob(bool isRectificationJob) => CreateManualOrAutoCalibrationJob(isRectificationJob);

        /// <summary>
        /// The rectification marks to sense: their scan field positions (z 0), the same points in the
        /// world, and the field plane points sensing goes through. False without marks.
        /// </summary>
        private bool GetPointsToSenseInFieldAndWorld(out List<dvec3> pointsField, out List<dvec3> pointsWorld, out List<dvec3> sensedPointsFieldPlane)
        {
            GetDeviceCoordinateSystems(out _, out _, out dmat4 deviceTrafo);
            pointsField = Camera.GetRectificationCalibrationTilePositions()?.Select(p => new dvec3(p, 0)).ToList() ?? new List<dvec3>();
            dmat4 inverse = deviceTrafo.Inverse;
            pointsWorld = pointsField.Select(p => (inverse * new dvec4(p, 1)).xyz).ToList();
            sensedPointsFieldPlane = pointsField.ToList();
            return pointsField.Count > 0;
        }

        /// <summary>
        /// Moves to each field plane point at the sensing point's height (NaN: the focus height) and
        /// takes the camera's picture there; gives the device position reached last.
        /// </summary>
        private bool SenseFieldToWorld(BaseScanController controller, List<dvec3> sensedPointsFieldPlane, dvec3 sensingPoint, out dvec3 lastDevicePosition)
        {
            lastDevicePosition = dvec3.Zero;
            bool allInside = true;
            foreach (dvec3 point in sensedPointsFieldPlane)
            {
                allInside &= CalculateTilingParameters(controller, dmat4.Identity, new dvec3(point.xy, sensingPoint.z), out lastDevicePosition);
                Camera.LastTakenImage = PerformAnyImageChanges(IsRectify, false, CrossHairsSize, CrossHairsThickness, CrossHairsColor, 1);
            }
            return allInside;
        }

        /// <summary>Hands the scan controller's current process transformation (offset, scale, rotation) to its listeners.</summary>
        private void InitializeProcessingTrafoValues()
        {
            BaseScanController scanController = Camera == null ? null : GetScanController(Camera);
            if (scanController == null)
            {
                return;
            }
            dmat4 processTrafo = scanController.GetProcessTransformation();
            Utils.GetScaleAbsRotation(processTrafo, out dvec2 scale, out double rotation);
            ApplyProcessTrafo((processTrafo.Column3.xyz, new dvec3(scale, 1), rotation));
        }

        #endregion

        #region Gray value line

        private void UpdateGrayValueProgression(bool isGrayValueProgression)
        {
            bool isShown = isGrayValueProgression && IsNormalMode;
            GrayValueProgressionHeight = isShown ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
            GrayValueProgressionVisibility = isShown ? Visibility.Visible : Visibility.Collapsed;
            RaisePropertyChanged(nameof(GrayValueProgressionLineVisibility));
        }

        /// <summary>The point kept inside the live view image.</summary>
        internal System.Drawing.Point CheckOnInsideLiveViewImage(System.Drawing.Point point)
        {
            Rect rect = LiveViewImageRect;
            int x = (int)Math.Max(rect.Left, Math.Min(rect.Right, point.X));
            int y = (int)Math.Max(rect.Top, Math.Min(rect.Bottom, point.Y));
            return new System.Drawing.Point(x, y);
        }

        /// <summary>The moved end of the gray value line as a ratio of the live view image.</summary>
        internal void CalcGrayValueProgressionLineRatio(bool isStartThumb)
        {
            Rect rect = LiveViewImageRect;
            if (rect.Width <= 0 || rect.Height <= 0)
            {
                return;
            }
            var point = isStartThumb ? GrayValueLineStartPosition : GrayValueLineEndPosition;
            var ratio = new dvec2((point.X - rect.Left) / rect.Width, (point.Y - rect.Top) / rect.Height);
            if (isStartThumb)
            {
                GrayValueLineStartPositionRatio = ratio;
            }
            else
            {
                GrayValueLineEndPositionRatio = ratio;
            }
        }

        #endregion
    }

    /// <summary>How a workspace click selects what is tiled.</summary>
    internal enum ClickAndTeachSelection
    {
        None,
        Manual,
        Automatic
    }

    /// <summary>Files the click &amp; teach keeps by default.</summary>
    internal static class DateiResourceManager
    {
        /// <summary>The last used workspace background (in the temporary folder).</summary>
        internal static string DefaultBackgroundFilePath =>
            Path.Combine(Path.GetTempPath(), nameof(ClickAndTeach), "LastUsedBackground.png");
    }
}
