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
    /// Members the pieces of the view model call and none of them holds: the state they share under
    /// short names (joined to the readable fields that carry the same value), and the handlers,
    /// tiling, calibration and file steps written from their callers (several ported from the older
    /// click &amp; teach in 049 src/Views, which is out of the build).
    /// </summary>
    public partial class ClickAndTeachViewModel
    {
        #region Shared state under short names

        private IDeviceManager he => _deviceManager;
        private JobDefinitionService hg => _jobDefinitionService;
        private ObrotorDialogService hi => _dialogService;
        private MarkingViewModel hk => _markingViewModel;

        /// <summary>The clearing mode, saved and forced to 1 (no clearing) while the automatic calibration tiles.</summary>
        private ref int hp => ref _clearingMode;

        // The calibration phases: resolution, centre, wavelength upper left and lower right,
        // rectification, automatic calibration. IsCalibrationInProgress reads them.
        private ref bool ig => ref _calibrationPhase1Active;
        private ref bool ih => ref _calibrationPhase2Active;
        private ref bool ii => ref _calibrationPhase3Active;
        private ref bool ij => ref _calibrationPhase4Active;
        private ref bool ik => ref _calibrationPhase5Active;
        private ref bool ie => ref _calibrationPhase6Active;

        /// <summary>The automatic calibration failed.</summary>
        private bool kh;

        /// <summary>The automatic calibration went on without waiting for its result.</summary>
        private bool kv;

        /// <summary>Re-entrancy guard of the live view tick.</summary>
        private bool lw;

        /// <summary>Tile all is held back while a preview runs.</summary>
        private ref bool kp => ref _isPreviewRunning;

        /// <summary>The preview was switched off because another job execution took over.</summary>
        private bool kq;

        /// <summary>Ticks the foreign preview has been seen.</summary>
        private int kr;

        /// <summary>The number of eligible cameras seen last.</summary>
        private int ir;

        /// <summary>A rectangle tiling was asked for while another tiling ran.</summary>
        private bool im;

        // The camera frame before a calibration took the maximum field, restored afterwards.
        private int jg;
        private int jh;
        private bool ji;

        // The centre offset before the centre calibration.
        private double je;
        private double jf;

        // Wavelength calibration: upper-left corner, its camera offset and lower-right corner.
        private dvec2 kc;
        private dvec2 kd;
        private dvec2 ke;

        /// <summary>The height the calibration marks and tiles are taken at.</summary>
        private ref double lb => ref _hatchZoffset;

        /// <summary>The rectangle TileRectangle tiles (SetTilingRect, TileRoi and the workspace selection set it).</summary>
        private ref dvec3 kt => ref _tilingUpperLeftCorner;
        private ref dvec3 ku => ref _tilingLowerRightCorner;

        /// <summary>Built by the GUI's constructor: the tiling panel is updated and runs without waiting.</summary>
        private ref bool kw => ref _isCalibrationViaTangoPlugin;

        /// <summary>Modifier keys are read (BlockKeyCheck stores the inverse of its argument).</summary>
        private ref bool kx => ref _isKeyCheckBlockedForValueCalibration;

        private bool kj;
        private double iy;
        private ref double ja => ref _overlappingFactor;
        private ref double jb => ref _crossHairsSize;
        private ref double jc => ref _crossHairsThickness;
        private ref Color jd => ref _crossHairsColor;
        private ref bool lz => ref _crossHairsWithCircle;
        private ref double kn => ref _previewSpeed;
        private bool ko;
        private SolidColorBrush ma;
        private bool mm = true;
        private double mn = 1d;
        private Point nf;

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

        private void A(BaseScanController scanController, dmat4 trafo, dvec3 position, out dvec3 devicePosition) =>
            CalculateTilingParameters(scanController, trafo, position, out devicePosition);

        private void StopCalibration(bool isToReset, bool isToClear) => AbortCalibration(isToReset, isToClear);

        private void ResetCameraFieldSize() => Camera?.ResetCameraFieldSize(true);

        private void MoveFocus() => TryApplyZCoordinate();

        private bool TryGetScanGalvoCalibData(out dmat4 fieldTrafo, out dmat4 processTrafo, out dmat4 laserHeadToWorld) =>
            GetDeviceCoordinateSystems(out fieldTrafo, out processTrafo, out laserHeadToWorld);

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

        private void MenuToggledAbort() => hf?.GetEvent<AbortButtonPressedEvent>().Publish();

        private void PublishAbortBehaviourOfRendering(string message, StatusBarNotification.NotificationType notificationType) =>
            ShowMessage(message, notificationType);

        #endregion

        #region Coordinates

        /// <summary>
        /// The scan head's field transformation, the scan controller's process transformation and
        /// both together (field after process); they are kept on the camera too. False without scan
        /// controller or scan head (the out values stay identity).
        /// </summary>
        private bool GetDeviceCoordinateSystems(out dmat4 fieldTrafo, out dmat4 processTrafo, out dmat4 deviceTrafo)
        {
            fieldTrafo = processTrafo = deviceTrafo = dmat4.Identity;
            BaseScanController scanController = GetScanController(Camera);
            if (scanController == null || Camera == null)
            {
                return false;
            }
            if (Camera.ScanHead == null)
            {
                ShowMessage(GUIResources.ClickAndTeachConfigurationError, GUIResources.ClickAndTeachNoScanHeadAssigned);
                return false;
            }
            processTrafo = scanController.GetProcessTransformation();
            fieldTrafo = Camera.ScanHead.GetFieldTransformation();
            Camera.FieldTrafo = fieldTrafo;
            Camera.ProcessTrafo = processTrafo;
            deviceTrafo = fieldTrafo * processTrafo;
            return true;
        }

        /// <summary>
        /// Moves the mirrors to the position (wavelength-scaled; z NaN takes the focus height): inside
        /// the field the point itself, outside the nearest point 25 units inside the border. The
        /// camera follows the head position; the emulator is not jumped. Waits JumpDelay ms.
        /// </summary>
        private bool CalculateTilingParameters(BaseScanController scanController, dmat4 trafo, dvec3 position, out dvec3 devicePosition)
        {
            devicePosition = dvec3.Zero;
            if (scanController == null)
            {
                ShowMessage(GUIResources.ClickAndTeachConfigurationError, GUIResources.ClickAndTeachNoScanControllerFound);
                return false;
            }
            if (!Camera.IsEmulator && scanController.IsExecutionInProgress())
            {
                scanController.AbortExecution(true);
                System.Threading.Thread.Sleep(500);
            }
            position.x *= Camera.CorrectedWaveLengthScaleFactor.x;
            position.y *= Camera.CorrectedWaveLengthScaleFactor.y;
            position.z = double.IsNaN(position.z) ? ZCoordinate : position.z;

            dvec3 fieldSize = scanController.FieldSize;
            dvec4 pointInField = trafo * new dvec4(position, 1.0);
            bool isInside = Math.Abs(pointInField.x) <= fieldSize.x / 2 && Math.Abs(pointInField.y) <= fieldSize.y / 2
                            && Math.Abs(pointInField.z) <= fieldSize.z / 2;
            devicePosition = position;
            if (!isInside)
            {
                double x = Math.Max(Math.Min(pointInField.x, fieldSize.x / 2 - 25d), -fieldSize.x / 2 + 25d);
                double y = Math.Max(Math.Min(pointInField.y, fieldSize.y / 2 - 25d), -fieldSize.y / 2 + 25d);
                double z = Math.Max(Math.Min(pointInField.z, fieldSize.z / 2), -fieldSize.z / 2);
                devicePosition = (trafo.Inverse * new dvec4(x, y, z, 1d)).xyz;
            }
            Camera.ScanHeadPosition = devicePosition;
            if (!Camera.IsEmulator)
            {
                scanController.GoToXYZ(devicePosition, JumpSpeed, false);
            }
            System.Threading.Thread.Sleep((int)JumpDelay);
            return isInside;
        }

        /// <summary>
        /// The range that can be tiled: the scan head field around the origin without a workspace
        /// configuration (or when the scan field is asked for), else the canvas of the workspace and
        /// the scan controller fields. The pixel size is that range at the camera's pixel size and
        /// downscale factor.
        /// </summary>
        private bool TryGetCornersScanfield(bool includeVenierInScanfield, bool useScanField, out dvec2 boundariesX,
            out dvec2 boundariesY, out dvec2 scanfieldSize, out dvec2 sizePixel)
        {
            boundariesX = boundariesY = scanfieldSize = sizePixel = dvec2.Zero;
            if (Camera?.ScanHead == null)
            {
                return false;
            }
            bool success = true;
            WorkspaceConfiguration workspaceConfiguration = kw ? GetCurrentWorkspaceConfiguration() : null;
            if (useScanField || workspaceConfiguration == null)
            {
                dvec2 half = Camera.ScanHead.FieldSize.xy / 2;
                boundariesX = new dvec2(-half.x, half.x);
                boundariesY = new dvec2(-half.y, half.y);
                scanfieldSize = Camera.ScanHead.FieldSize.xy;
            }
            else
            {
                success = CheckIfWorkspaceMeetsCAndTRequirements(workspaceConfiguration, out Cuboid canvas, out _, out _, out _);
                boundariesX = new dvec2(canvas.MinMinMin.x, canvas.MaxMaxMax.x);
                boundariesY = new dvec2(canvas.MinMinMin.y, canvas.MaxMaxMax.y);
                scanfieldSize = new dvec2(canvas.SizeX, canvas.SizeY);
            }
            sizePixel = scanfieldSize / Camera.PixelWidthWorld * Camera.DownscaleFactor;
            return success;
        }

        /// <summary>
        /// The canvas (controller fields with the workspace), the union of the enabled scan
        /// controller fields, their intersection and the region the camera may tile. False when the
        /// camera's scan controller has no enabled field in the configuration (its own field at the
        /// origin is used then).
        /// </summary>
        private bool CheckIfWorkspaceMeetsCAndTRequirements(WorkspaceConfiguration workspace, out Cuboid canvasCuboidWrld,
            out Cuboid unifiedCuboidWrld, out Cuboid intersectedCuboidWrld, out Cuboid tileCuboidWrld)
        {
            dvec3 scanFieldSize = Camera.ScanHead.FieldSize;
            if (workspace == null)
            {
                canvasCuboidWrld = unifiedCuboidWrld = intersectedCuboidWrld = tileCuboidWrld = new Cuboid(dvec3.Zero, scanFieldSize);
                return true;
            }
            bool success = true;
            Cuboid workspaceCuboidWrld = new Cuboid(workspace.Workspace.Offset, workspace.Workspace.Size);
            BaseScanController scanController = GetScanController(Camera);
            Cuboid ownFieldWrld = null;
            unifiedCuboidWrld = new Cuboid();
            intersectedCuboidWrld = null;
            foreach (var scSettings in workspace.ScanControllers.Where(x => x.IsEnabled))
            {
                dvec3 offset = workspace.MultiHeadMode == MultiHeadMode.STANDALONE ? dvec3.Zero : scSettings.Offset;
                dvec3 p0 = offset - scSettings.FieldSize / 2;
                Cuboid controllerCuboidWrld = new Cuboid(p0.x, p0.y, p0.z, scSettings.FieldSize.x, scSettings.FieldSize.y, scSettings.FieldSize.z);
                unifiedCuboidWrld = unifiedCuboidWrld.UnionWith(controllerCuboidWrld);
                intersectedCuboidWrld = intersectedCuboidWrld == null ? new Cuboid(controllerCuboidWrld) : intersectedCuboidWrld.IntersectWith(controllerCuboidWrld);
                if (scanController != null && scanController.PluginMetadata.ShortLabel == scSettings.Name)
                {
                    ownFieldWrld = controllerCuboidWrld;
                }
            }
            if (ownFieldWrld == null)
            {
                if (scanController != null)
                {
                    ShowMessage(GUIResources.ClickAndTeachConfigurationError,
                        Camera.PluginMetadata.ShortLabel + ": \n" + GUIResources.ClickAndTeachScanHeadNotAssignedToScanController);
                }
                success = false;
                ownFieldWrld = new Cuboid(dvec3.Zero, scanFieldSize);
            }
            intersectedCuboidWrld ??= new Cuboid(ownFieldWrld);
            canvasCuboidWrld = unifiedCuboidWrld.UnionWith(workspaceCuboidWrld);
            tileCuboidWrld = workspaceCuboidWrld;
            if (workspaceCuboidWrld.IsAnyCornerInCuboid(ownFieldWrld) || ownFieldWrld.IsAnyCornerInCuboid(workspaceCuboidWrld))
            {
                tileCuboidWrld = ownFieldWrld.IntersectWith(workspaceCuboidWrld);
            }
            return success;
        }

        /// <summary>
        /// The tile centres of a rows x cols block around the point (odd counts; an even one gets one
        /// more), one camera field apart divided by the wavelength factor and the overlapping factor.
        /// Computed in the scan field and taken back to the world (transform), at the focus height.
        /// </summary>
        private List<dvec3> GenerateWorldLinePattern(dvec3 centerPointWrld, bool useZCoordinate, int rows, int cols, bool isToTransform)
        {
            GetDeviceCoordinateSystems(out _, out _, out dmat4 deviceTrafo);
            dmat4 fieldInverse = isToTransform ? deviceTrafo.Inverse : dmat4.Identity;
            dvec3 centerInField = (deviceTrafo * new dvec4(centerPointWrld, 1.0)).xyz;
            double stepX = Camera.FieldWidthWorld / Camera.CorrectedWaveLengthScaleFactor.x / OverlappingFactor;
            double stepY = Camera.FieldHeightWorld / Camera.CorrectedWaveLengthScaleFactor.y / OverlappingFactor;
            var points = new List<dvec3>();
            for (int r = -(rows / 2); r <= rows / 2; r++)
            {
                for (int c = -(cols / 2); c <= cols / 2; c++)
                {
                    var pointInField = new dvec3(centerInField.x + c * stepX, centerInField.y + r * stepY, 0.0);
                    dvec3 pointWrld = (fieldInverse * new dvec4(pointInField, 1.0)).xyz;
                    pointWrld.z = useZCoordinate ? ZCoordinate : centerInField.z;
                    points.Add(pointWrld);
                }
            }
            return points;
        }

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
            if (scanController == null || settings.PointList == null)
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
            hf?.GetEvent<ClickAndTeachTilingOrCalibratingEvent>().Publish(true);
            GetDeviceCoordinateSystems(out _, out _, out dmat4 deviceTrafo);
            int total = settings.PointList.Count;
            settings.RaisePickingEvent(this, new ClickAndTeachPickingEventArg { Type = ClickAndTeachPickingEventArg.Types.Init, TotalTiles = total, CenterPoint = settings.CenterPointWorld });
            int count = 0;
            try
            {
                foreach (dvec3 point in settings.PointList)
                {
                    bool isInside = CalculateTilingParameters(scanController, deviceTrafo, point, out dvec3 devicePosition);
                    if (isInside || !settings.IsOutOfFieldToSkip)
                    {
                        bool isToClear = count == 0 && (EnumClearingMode == ClearingModeType.ClearBackground || isFirstImage);
                        // The centre tile (within a world unit of the centre point) gets the cross hairs.
                        dvec2 offCentre = point.xy - settings.CenterPointWorld.xy;
                        bool isCentral = total == 1 || (Math.Abs(offCentre.x) < 1d && Math.Abs(offCentre.y) < 1d);
                        Mat tile = Camera.TakePictureAndPutItIntoScanFieldImage(IsRectify, AreCrossHairsChecked && isCentral, CrossHairsSize,
                            CrossHairsThickness, CrossHairsColor, devicePosition, isToClear);
                        if (tile != null && settings.ArePicturesToSave)
                        {
                            string directory = Path.Combine(Path.GetTempPath(), nameof(ClickAndTeach));
                            Directory.CreateDirectory(directory);
                            string coordinates = settings.AreCoordinatesToAdd ? $"({(int)point.x},{(int)point.y})" : string.Empty;
                            tile.Save(Path.Combine(directory, $"pic_{count:0000}{coordinates}.png"));
                        }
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
                    Camera.TransformedScanFieldImage = Camera.TransformScanFieldImage();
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
                hf?.GetEvent<ClickAndTeachTilingOrCalibratingEvent>().Publish(false);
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

        /// <summary>Tiles the block of the picking mode around the clicked point (in the scan field).</summary>
        private void TryTilePartialScanField(dvec3 pickedPointWrld)
        {
            int rows, cols;
            switch (EnumPickingMode)
            {
                case PickingModeType.Size3x3:
                    rows = cols = 3;
                    break;
                case PickingModeType.Size5x5:
                    rows = cols = 5;
                    break;
                case PickingModeType.Size10x10:
                case PickingModeType.Size25x25:
                case PickingModeType.Size50x50:
                    double size = EnumPickingMode == PickingModeType.Size10x10 ? 10000d : EnumPickingMode == PickingModeType.Size25x25 ? 25000d : 50000d;
                    cols = (int)Math.Ceiling(size / Camera.FieldWidthWorld);
                    rows = (int)Math.Ceiling(size / Camera.FieldHeightWorld);
                    break;
                default:
                    rows = cols = 1;
                    break;
            }
            List<dvec3> points = GenerateWorldLinePattern(pickedPointWrld, true, rows, cols, true);
            ClickAndTeachPickingSettings pickingSettings = CreatePickingSettings(points, !kw, kw && kx);
            pickingSettings.CenterPointWorld = pickedPointWrld;
            pickingSettings.UpdateCTPanel = kw;
            ClickAndTeach_Picking(pickingSettings);
        }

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

        private void OnSaveTiles()
        {
            if (Camera?.ScanFieldImage == null)
            {
                return;
            }
            string path = SaveMatWithDialog(Camera.ScanFieldImage, hg?.ActiveJobDefinition?.Label ?? string.Empty);
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            if (Camera.TransformedScanFieldImage != null)
            {
                string transformed = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path) + "_transformed" + Path.GetExtension(path));
                Camera.TransformedScanFieldImage.Save(transformed);
            }
            _settings.LastUsedBackgroundFile = path;
            IsLoadLastUsedTilesEnabled = true;
            SaveSettings();
        }

        private void OnSaveLive()
        {
            Mat mat = PerformAnyImageChanges(IsRectify, AreCrossHairsChecked, CrossHairsSize * 1000, CrossHairsThickness, CrossHairsColor, 1d);
            if (mat != null)
            {
                SaveMatWithDialog(mat, nameof(LiveViewImage));
            }
        }

        private void OnLoadLastUsedTiles() => LoadTilesFrom(_settings?.LastUsedBackgroundFile);

        private void OnLoadTiles()
        {
            string initialFileName = string.IsNullOrEmpty(_settings?.LastUsedBackgroundFile) ? string.Empty : Path.GetFileName(_settings.LastUsedBackgroundFile);
            string filePath = hi.ShowOpenFileDialog(string.Empty, initialFileName, ImageFileExtension, string.Empty, ImageFileFilter, false, false)?.FirstOrDefault();
            if (string.IsNullOrWhiteSpace(filePath) || !LoadTilesFrom(filePath))
            {
                return;
            }
            _settings.LastUsedBackgroundFile = filePath;
            SaveSettings();
            IsLoadLastUsedTilesEnabled = true;
        }

        private const string ImageFileExtension = ".png";
        private const string ImageFileFilter = "PNG|*.png|BMP|*.bmp|JPG|*.jpg|TIF|*.tif";

        /// <summary>Reads a saved scan field image as the camera's background and shows it.</summary>
        private bool LoadTilesFrom(string filePath)
        {
            if (Camera == null || string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                return false;
            }
            Camera.ScanFieldImage = CvInvoke.Imread(filePath, ImreadModes.Unchanged);
            Camera.TransformedScanFieldImage = Camera.TransformScanFieldImage();
            SetCanvasBackground(null);
            return true;
        }

        /// <summary>Asks for a file name and writes the picture there; null when the dialog is cancelled.</summary>
        private string SaveMatWithDialog(Mat mat, string initialFileName)
        {
            string filePath = hi.ShowSaveFileDialog(string.Empty, initialFileName, ImageFileExtension, string.Empty, ImageFileFilter);
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return null;
            }
            mat.Save(filePath);
            return filePath;
        }

        #endregion

        #region Preview

        /// <summary>
        /// Starts the job's preview with the live image and cross hairs on (at PreviewSpeed), or stops
        /// the one it started.
        /// </summary>
        private void OnPreview()
        {
            if (_isPreviewing)
            {
                StopPreview();
                return;
            }
            if (GetScanController(Camera) == null || !Camera.IsConnected)
            {
                IsPreviewChecked = false;
                return;
            }
            if (hk.PreviewToggled)
            {
                hf.GetEvent<TogglePreviewEvent>().Publish(true);
            }
            _wasLiveImageCheckedBeforePreview = IsLiveImageChecked;
            _wereCrossHairsCheckedBeforePreview = AreCrossHairsChecked;
            IsLiveImageChecked = true;
            AreCrossHairsChecked = true;
            hk.PreviewSlider = Math.Log(PreviewSpeed / 1000.0);
            kq = false;
            kr = 0;
            _isPreviewing = true;
            _stopwatchForPreview.Restart();
            hf.GetEvent<TogglePreviewEvent>().Publish(true);
        }

        private bool _wasLiveImageCheckedBeforePreview;
        private bool _wereCrossHairsCheckedBeforePreview;

        /// <summary>Ends the preview this view model started and restores the live image and cross hairs.</summary>
        private void StopPreview()
        {
            IsPreviewChecked = false;
            if (!_isPreviewing)
            {
                return;
            }
            _isPreviewing = false;
            _stopwatchForPreview.Stop();
            if (hk.PreviewToggled)
            {
                hf.GetEvent<TogglePreviewEvent>().Publish(true);
            }
            AreCrossHairsChecked = _wereCrossHairsCheckedBeforePreview;
            IsLiveImageChecked = _wasLiveImageCheckedBeforePreview;
        }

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

        /// <summary>Moves the focus to ZCoordinate: the calibrations are interpolated at that height and the mirrors set to the last picked point there.</summary>
        private bool TryApplyZCoordinate()
        {
            BaseScanController scanController = GetScanController(Camera);
            if (scanController == null || Camera?.ScanHead == null)
            {
                return false;
            }
            if (!GetDeviceCoordinateSystems(out _, out _, out dmat4 deviceTrafo))
            {
                return false;
            }
            Camera.InterpolateCalibrations(_zCoordinate);
            dvec3 point = GetPointInScanfield(Camera.LastPickedPointWorld ?? dvec3.Zero, false);
            point.z = double.NaN;
            CalculateTilingParameters(scanController, deviceTrafo, point, out _);
            return true;
        }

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
        /// Ends a calibration: the camera frame taken before it is set again (isToReset), every
        /// phase that was running is reported as not finished, and the background is cleared
        /// (isToClear).
        /// </summary>
        private void AbortCalibration(bool isToReset, bool isToClear)
        {
            if (isToReset && Camera != null && jg > 0 && jh > 0)
            {
                Camera.SetCameraFieldSize(jg, jh, ji ? 2 : 1);
            }
            if (hf != null)
            {
                SetCalibrationFinished();
            }
            ig = ih = ii = ij = ik = ie = false;
            if (isToClear)
            {
                Clear();
            }
            if (Camera != null)
            {
                Camera.CameraState = BasePluginCamera.State.Idle;
                Camera.IsDirty = true;
            }
        }

        /// <summary>The automatic calibration failed: the GUI tells the user.</summary>
        private void ExecuteCalibration()
        {
            if (kw)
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
            if (kw)
            {
                Application.Current?.Dispatcher?.BeginInvoke(new Action(DoAutoCalibrationConfirmation));
            }
        }

        /// <summary>
        /// Makes a calibration job for the camera's scan controller in the active workspace: the
        /// workspace limits, or the filled rectification pattern, at the camera's pen; it is saved
        /// in the temporary folder and opened.
        /// </summary>
        private void CreateCalibrationJob(bool isRectificationJob)
        {
            Camera.CameraState = BasePluginCamera.State.Idle;
            BaseScanController scanController = GetScanController(Camera);
            if (scanController == null)
            {
                return;
            }
            Camera.IsDirty = true;
            string jobName = nameof(ClickAndTeach) + "_CalibrationJob";
            foreach (JobDefinition jd in hg.Jobs.Where(x => x.Label == jobName).Take(1).ToList())
            {
                hf.GetEvent<CloseJobEvent>().Publish((jd, false));
            }
            JobDefinition jobDef = _markerAPI.JobManager.CreateNewJob(jobName);
            WorkspaceConfiguration ws = _markerAPI.ConfigurationManager
                .LoadConfiguration<List<WorkspaceConfiguration>>(nameof(WorkspaceConfiguration), ConfigurationLevel.User, null, true)
                ?.FirstOrDefault(x => x.Name == jobDef.WorkspaceConfiguration);
            if (ws == null)
            {
                jobDef.Workspace = Camera.ScanHead.FieldSize;
            }
            else
            {
                jobDef.Workspace = ws.Workspace.Size;
                jobDef.WorkspaceOffset = ws.Workspace.Offset;
            }
            jobDef.ScanControllers.Add(scanController);
            if (!AddForeignWorkspaceLimits(isRectificationJob, jobDef))
            {
                return;
            }
            string fullPath = Path.Combine(Path.GetTempPath(), jobName + ".rg");
            _markerAPI.JobManager.SaveJob(jobDef, fullPath);
            hf.GetEvent<OpenJobEvent>().Publish(fullPath);
        }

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
