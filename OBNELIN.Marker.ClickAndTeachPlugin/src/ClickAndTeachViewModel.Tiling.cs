/*
 * Moves the scan head mirrors to requested points, takes a camera picture at each one and gathers
 * the pictures into the camera's scan field image, then publishes pointers to that image's pixels
 * to the workspace renderer. Tile positions come from a grid around a clicked point, from the
 * bounding boxes of selected job items or from the contours of selected paths, and PickingThread
 * visits them in order while reporting progress on the UI dispatcher.
 * CalcUnifiedAndIntersectedCuboidsWrld derives canvas and tile cuboids from the workspace
 * configuration, and these limit which midpoints are kept and set the canvas size in pixels.
 * Around this sit saving and loading of the images, zooming to the tiles, a preview that patches
 * and later restores the process transformation, refocusing at a new Z and building calibration
 * jobs. Many members act differently when _isUsedByAPI or _isUsedByGUI is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using GlmSharp;
using Prism.Services.Dialogs;
using OBNELIN.Marker.CamerasPlugin;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Device.ScanHead;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Events;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Common.Properties;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.GUI.Renderer2D.Views;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using OBNELIN.Shared;
using SkiaSharp;
using Cursors = System.Windows.Input.Cursors;
using PickingModeEnum = OBNELIN.Marker.ClickAndTeachPlugin.PickingModeType;

namespace OBNELIN.Marker.ClickAndTeachPlugin
{
    /// <summary>
    /// The tiling, canvas, file, preview, focus and calibration-job members of the older click
    /// &amp; teach, moved here from 049 src/Views (out of the build): the members of this class
    /// that stood in both copies forward to them.
    /// </summary>
    public partial class ClickAndTeachViewModel
    {
        // The older copy's names of the state this class holds under its own names.
        private ref bool _isUsedByAPI => ref _isCalibrationByMarkerPluginAtMarkerSoftware;
        /// <summary>
        /// These ref properties return the backing fields themselves, so reading or assigning
        /// _isUsedByGUI, _isPreviewInProgress or _isTilingToStop reads or changes the aliased flag
        /// directly, the same way _isUsedByAPI does above.
        /// </summary>
        private ref bool _isUsedByGUI => ref _isCalibrationViaTangoPlugin;
        private ref bool _isPreviewInProgress => ref _isPreviewRunning;
        private ref bool _isTilingToStop => ref _isTilingAborted;
        /// <summary>
        /// Not stored: every read calls GetNumberOfChannels again, so Clear always builds its new
        /// images with the current channel count.
        /// </summary>
        private int _numberOfChannels => GetNumberOfChannels();

        /// <summary>
        /// Plain forwarder; every scan controller lookup in this file goes through it, and a null
        /// result is treated as "nothing to do" by the callers.
        /// </summary>
        private BaseScanController GetUsedScanController(BasePluginCamera camera) => GetScanController(camera);

        /// <summary>
        /// Forwarder used by CreateListOfSelectionTileMidpoints; a result with zero rows or zero
        /// columns makes that caller skip the item.
        /// </summary>
        private (int neededRows, int neededCols) CalcNeededRowAndColNum(double widthWrld, double heightWrld, bool isTileAll) =>
            CalculateTilingDimensions(widthWrld, heightWrld, isTileAll);

        // moved from 049 src/Views/ClickAndTeachViewModel.StateAndConstructors.cs
        List<BasePluginCamera> _sequenceOfUsedCameras = new List<BasePluginCamera>();

        /// <summary>
        /// Cleared by PickingThread while tiles are being taken and set again when it finishes.
        /// </summary>
        private bool _isPickingEnabled = true;

        /// <summary>
        /// True only between the start and the end of PickingThread's tile loop and cleanup.
        /// </summary>
        private bool _isPickingInProgress;

        /// <summary>
        /// Holds the thread StartPickingThread creates; it is replaced on each start and never
        /// joined here.
        /// </summary>
        private Thread _pickingThread;

        /// <summary>
        /// Backing field of MaxProgressValue, which PickingThread sets to the number of tile
        /// points.
        /// </summary>
        private int _maxProgressValue;

        /// <summary>
        /// Starts at 0, so the first PickPictureMat call with any nonzero downscale factor forces
        /// the scan field image to be cleared; later calls force it only when the factor changes.
        /// </summary>
        private double _lastUsedImageDownscaleFactor;

        /// <summary>
        /// This and the following three fields hold the live view, crosshair and preview slider
        /// state saved by StartStopPreview and put back by ResetDataAfterPreviewIsDone.
        /// </summary>
        private bool _oldIsLiveViewOn;

        private bool _oldAreCrossHairsChecked;

        private double _oldPreviewSpeed;

        /// <summary>
        /// Offset, scale and rotation read from the process transformation by
        /// PatchProcessTransformation, published again unchanged when the preview ends.
        /// </summary>
        private dvec3 _oldProcessTrafoOffset;

        private dvec3 _oldProcessTrafoScale;

        private double _oldProcessTrafoRotation;

        /// <summary>
        /// Running number in the saved tile file names; PickingThread resets it to 0 and
        /// PickPictureMat increments it after each saved file.
        /// </summary>
        private int _savedPictureNo;

        /// <summary>
        /// Set by StartPickingThread to whether the stream was running before it stopped the live
        /// image.
        /// </summary>
        private bool _isLiveImageToRestart;

        /// <summary>
        /// Set to true at the end of PickingThread.
        /// </summary>
        private bool _putScanFieldImageIntoLiveView;

        /// <summary>
        /// The point last requested from SetMirrorPositions, before the wavelength scale is
        /// applied; SetFocus jumps to it again.
        /// </summary>
        private dvec3 _lastWantedPointWrld = dvec3.Zero;

        /// <summary>
        /// Largest allowed width or height in pixels of the scan field image, checked by
        /// CheckOnMaxPixelSize.
        /// </summary>
        const int _maxPixelSize = 32766;

        /// <summary>
        /// Bound as the maximum of the tiling progress; SetProperty raises the change notification
        /// only when the value differs.
        /// </summary>
        public int MaxProgressValue
        {
            get { return _maxProgressValue; }
            set { SetProperty(ref _maxProgressValue, value); }
        }


        // moved from 049 src/Views/ClickAndTeachViewModel.CalibrationAndTiling.cs
        public void StartStopLiveImage()
        {
            // A disconnected camera cannot stream, so the toggle is reset to unchecked and nothing
            // else changes.
            if (!((BaseDeviceController)Camera).IsConnected)
            {
                IsLiveImageChecked = false;
                return;
            }

            // Toggles the stream: when it stops, the live view background is cleared as well, so
            // no stale frame stays visible.
            if (_camera.IsStreaming)
            {
                Camera.StopStreaming();
                LiveViewBackground = null;
                IsLiveImageChecked = false;
            }
            else
            {
                Camera.StartStreaming();
                IsLiveImageChecked = true;
            }
        }


        // moved from 049 src/Views/ClickAndTeachViewModel.TilingCalculations.cs
        private bool StartPickingThread(object parameters)
        {
            // Only one tiling run at a time; a second request is logged and refused without
            // touching the camera.
            if (_isTilingInProgress)
            {
                _logger.Warn("Click&Teach: StartPickingThread(): Tiling already running => abort.");
                return false;
            }

            // Refuses to start when the scan field image would exceed _maxPixelSize;
            // CheckOnMaxPixelSize has then already shown the warning dialog offering a smaller
            // downscale factor.
            if (!CheckOnMaxPixelSize())
            {
                return false;
            }

            // The live stream is stopped before the thread starts, and whether it was running is
            // remembered; PickingThread itself starts the stream again and stops it at the end.
            _isLiveImageToRestart = _camera.IsStreaming;
            if (_camera.IsStreaming)
            {
                StartStopLiveImage();
            }

            // PickingThread is static and receives the parameter array built by PickSeveralTiles,
            // whose first element is this view model.
            _pickingThread = new Thread(PickingThread);
            _pickingThread.Start(parameters);


            return _pickingThread != null;
        }

        /// <summary>
        /// Returns the world ranges and the pixel size of either the whole scan field or the
        /// workspace canvas; the result is true in the scan field branch and otherwise whether the
        /// camera's scan controller was found in the workspace configuration.
        /// </summary>
        private bool CalcCanvasOrScanFieldSizeInWrldAndPxl(bool isCalibration, bool useScanField, out dvec2 xRangeWrld, out dvec2 yRangeWrld, out dvec2 sizeWrld, out dvec2 sizePxl)
        {
            bool shrunkenCanvas = true;

            // API use or an explicit request uses the scan field, centred at the origin: a field
            // of 100000 by 80000 gives x from -50000 to 50000 and y from -40000 to 40000.
            if (_isUsedByAPI || useScanField)
            {
                double width = _camera.ScanHead.FieldSize.x / 2;
                double height = _camera.ScanHead.FieldSize.y / 2;
                xRangeWrld = new dvec2(-width, width);
                yRangeWrld = new dvec2(-height, height);
                sizeWrld = _camera.ScanHead.FieldSize.xy;

                // World size over world size of one pixel, times the downscale factor: 100000 / 20
                // * 0.5 gives 2500 pixels; PixelWidthWorld is used for both axes here.
                double widthPxl = sizeWrld.x / _camera.PixelWidthWorld * _camera.DownscaleFactor;
                double heightPxl = sizeWrld.y / _camera.PixelWidthWorld * _camera.DownscaleFactor;

                sizePxl = new dvec2(widthPxl, heightPxl);
            }
            else
            {
                // Null outside GUI use or when the active job names no known workspace
                // configuration; CalcUnifiedAndIntersectedCuboidsWrld then falls back to field and
                // workspace sizes.
                WorkspaceConfiguration? wrkSpcCnfg = GetWorkspaceConfiguration();

                shrunkenCanvas = CalcUnifiedAndIntersectedCuboidsWrld(wrkSpcCnfg, out Cuboid canvasCuboidWrld, out Cuboid unifiedCuboidWrld, out Cuboid? intersectedCuboidWrld, out Cuboid? tileCuboidWrld);
                xRangeWrld = new dvec2(canvasCuboidWrld.MinMinMin.x, canvasCuboidWrld.MaxMaxMax.x);
                yRangeWrld = new dvec2(canvasCuboidWrld.MinMinMin.y, canvasCuboidWrld.MaxMaxMax.y);
                sizeWrld = new dvec2(canvasCuboidWrld.SizeX, canvasCuboidWrld.SizeY);
                // CalcCanvasSizePxl is used only when the controller was found; otherwise the size
                // comes straight from this camera's pixel size and downscale factor.
                if (shrunkenCanvas)
                {
                    sizePxl = CalcCanvasSizePxl(wrkSpcCnfg, canvasCuboidWrld, isCalibration);
                }
                else
                {
                    double widthPxl = sizeWrld.x / _camera.PixelWidthWorld * _camera.DownscaleFactor;
                    double heightPxl = sizeWrld.y / _camera.PixelWidthWorld * _camera.DownscaleFactor;

                    sizePxl = new dvec2(widthPxl, heightPxl);
                }
            }

            return shrunkenCanvas;
        }

        /// <summary>
        /// Only GUI use reads a configuration: it loads the user-level list and picks the first
        /// entry whose Name equals the active job's WorkspaceConfiguration, so a missing match or
        /// API use yields null.
        /// </summary>
        private WorkspaceConfiguration? GetWorkspaceConfiguration()
        {
            WorkspaceConfiguration? wrkSpcCnfg = null;
            if (_isUsedByGUI)
            {
                JobDefinition jd = _jobDefinitionService.ActiveJobDefinition;
                wrkSpcCnfg = _markerAPI.ConfigurationManager.LoadConfiguration<List<WorkspaceConfiguration>>(nameof(WorkspaceConfiguration), ConfigurationLevel.User, null, true).FirstOrDefault(x => x.Name == jd.WorkspaceConfiguration);
            }

            return wrkSpcCnfg;
        }

        /// <summary>
        /// Computes, in world coordinates, the canvas cuboid, the union and the intersection of all
        /// enabled scan fields, and the tile cuboid that tiling is limited to; returns false when
        /// the camera's scan controller is not among the configured ones.
        /// </summary>
        private bool CalcUnifiedAndIntersectedCuboidsWrld(WorkspaceConfiguration? wrkSpcCnfg, out Cuboid canvasCuboidWrld, out Cuboid unifiedCuboidWrld, out Cuboid? intersectedCuboidWrld, out Cuboid tileCuboidWrld)
        {
            JobDefinition? jd = _isUsedByGUI ? _jobDefinitionService.ActiveJobDefinition : null;
            // Outside GUI use there is no active job, so the scan field size stands in for the
            // workspace size.
            dvec3 workspaceSize = jd == null ? _camera.ScanHead.FieldSize : jd.Workspace;
            bool success = true;
            canvasCuboidWrld = unifiedCuboidWrld = null;
            intersectedCuboidWrld = null;
            // Without a configuration only two cuboids exist, c for the workspace and f for the
            // scan field, both built from dvec3.Zero with their size.
            if (wrkSpcCnfg == null)
            {
                Cuboid c = new Cuboid(dvec3.Zero, workspaceSize);
                tileCuboidWrld = c;
                Cuboid f = new Cuboid(dvec3.Zero, _camera.ScanHead.FieldSize);
                canvasCuboidWrld = unifiedCuboidWrld = intersectedCuboidWrld = tileCuboidWrld = c;

                // The second test below runs after this one and overrides it when both hold; when
                // neither holds, every cuboid stays c.
                if (f.IsAnyCornerInCuboid(c))
                {
                    canvasCuboidWrld = unifiedCuboidWrld = intersectedCuboidWrld = f;
                    tileCuboidWrld = c;
                }
                if (c.IsAnyCornerInCuboid(f))
                {
                    canvasCuboidWrld = unifiedCuboidWrld = intersectedCuboidWrld = c;
                    tileCuboidWrld = f;
                }
            }
            else
            {
                // The tile cuboid starts as the configured workspace and is narrowed by the mode
                // switch below.
                Cuboid workspaceCuboidWrld = new Cuboid(wrkSpcCnfg.Workspace.Offset, wrkSpcCnfg.Workspace.Size);
                tileCuboidWrld = workspaceCuboidWrld;

                BaseScanController? scanController = GetUsedScanController(_camera);

                Cuboid? actScanctrlWrld = null;
                unifiedCuboidWrld = new Cuboid();
                intersectedCuboidWrld = null;

                // Each enabled controller contributes a cuboid centred on its offset with its
                // field size, for example offset (10000, 0, 0) and field 50000 wide gives x from
                // -15000 to 35000; in STANDALONE mode every offset counts as zero, so all fields
                // lie centred on the origin.
                foreach (var scSettings in wrkSpcCnfg.ScanControllers.Where(x => x.IsEnabled))
                {
                    dvec3 sfWhl = scSettings.FieldSize;
                    dvec3 wcOffst = wrkSpcCnfg.MultiHeadMode == MultiHeadMode.STANDALONE ? dvec3.Zero : scSettings.Offset;

                    dvec3 ctrlCntrWrld = wcOffst;
                    dvec3 p0 = ctrlCntrWrld - sfWhl / 2;
                    Cuboid controllerCuboidWrld = new Cuboid(p0.x, p0.y, p0.z, sfWhl.x, sfWhl.y, sfWhl.z);

                    unifiedCuboidWrld = unifiedCuboidWrld.UnionWith(controllerCuboidWrld);
                    // The first controller starts the intersection as a copy; each later one
                    // narrows it.
                    intersectedCuboidWrld = intersectedCuboidWrld == null ? new Cuboid(controllerCuboidWrld) : intersectedCuboidWrld.IntersectWith(controllerCuboidWrld);

                    // The camera's own controller is recognised by its ShortLabel matching the
                    // configured Name.
                    if (scanController != null && scanController.PluginMetadata.ShortLabel == scSettings.Name)
                    {
                        actScanctrlWrld = controllerCuboidWrld;
                    }
                }

                // No configured entry matched: the error is logged and, in GUI use, shown, but
                // only when the camera has a controller at all; the result becomes false and the
                // plain scan field stands in for the active field.
                if (actScanctrlWrld == null)
                {
                    if (scanController != null)
                    {
                        string title = GUIResources.ClickAndTeachConfigurationError;
                        string text = $"{_camera.PluginMetadata.ShortLabel}: \n{GUIResources.ClickAndTeachScanHeadNotAssignedToScanController}";
                        _logger.Error($"CalcUnifiedAndIntersectedCuboidsWrld(): {text}");

                        if (_isUsedByGUI)
                        {
                            ShowMessage(title, text);
                        }
                    }

                    success = false;
                    actScanctrlWrld = new Cuboid(dvec3.Zero, _camera.ScanHead.FieldSize);
                }

                // Default canvas for modes the switch does not handle: union of all fields and the
                // workspace, with the tile cuboid left as the whole workspace.
                canvasCuboidWrld = unifiedCuboidWrld.UnionWith(workspaceCuboidWrld);
                switch (wrkSpcCnfg.MultiHeadMode)
                {
                    // Modes ordered before JOINED: the canvas is the union of fields, and tiling
                    // is limited to where workspace, union and the camera's own field overlap.
                    case MultiHeadMode mode when mode < MultiHeadMode.JOINED:
                        canvasCuboidWrld = unifiedCuboidWrld;
                        Cuboid intersectedCuboid = unifiedCuboidWrld.IntersectWith(workspaceCuboidWrld);
                        if (unifiedCuboidWrld.IsAnyCornerInCuboid(intersectedCuboid))
                        {
                            tileCuboidWrld = intersectedCuboid.IntersectWith(actScanctrlWrld).IntersectWith(workspaceCuboidWrld);
                        }
                        if (workspaceCuboidWrld.IsAnyCornerInCuboid(unifiedCuboidWrld))
                        {
                            canvasCuboidWrld = unifiedCuboidWrld.UnionWith(intersectedCuboid);
                            tileCuboidWrld = unifiedCuboidWrld.IntersectWith(intersectedCuboid).IntersectWith(actScanctrlWrld).IntersectWith(workspaceCuboidWrld);
                        }
                        break;
                    // JOINED mode: a cuboid of workspace size is centred on the intersection of
                    // all fields, and tiling is limited to the overlap of that, the intersection,
                    // the camera's field and the workspace.
                    case MultiHeadMode.JOINED:
                        canvasCuboidWrld = unifiedCuboidWrld;
                        Cuboid intersectedTilingCuboidWrld = new Cuboid(intersectedCuboidWrld.Center, workspaceSize);
                        if (intersectedCuboidWrld.IsAnyCornerInCuboid(intersectedTilingCuboidWrld))
                        {
                            tileCuboidWrld = intersectedCuboidWrld.IntersectWith(intersectedTilingCuboidWrld).IntersectWith(actScanctrlWrld).IntersectWith(workspaceCuboidWrld);
                        }
                        if (intersectedTilingCuboidWrld.IsAnyCornerInCuboid(intersectedCuboidWrld))
                        {
                            canvasCuboidWrld = unifiedCuboidWrld.UnionWith(intersectedTilingCuboidWrld);
                            tileCuboidWrld = intersectedCuboidWrld.IntersectWith(intersectedTilingCuboidWrld).IntersectWith(actScanctrlWrld).IntersectWith(workspaceCuboidWrld);
                        }
                        break;
                }
            }

            return success;
        }

        /// <summary>
        /// Calibration fits the canvas aspect ratio to the camera frame: a 200 by 100 canvas with a
        /// 1280 by 1024 frame has ratio 2 against 1.25, so height becomes 1024 and width 2048;
        /// otherwise the world size is divided by a world size per pixel.
        /// </summary>
        private dvec2 CalcCanvasSizePxl(WorkspaceConfiguration? wrkSpcCnfg, Cuboid canvasCuboidWrld, bool isCalibration)
        {
            dvec2 sizePxl = new dvec2();
            if (isCalibration)
            {
                double aspectRatioWrld = canvasCuboidWrld.SizeX / canvasCuboidWrld.SizeY;
                double aspectRatioPxl = ((double)_camera.FieldWidthPixel / (double)_camera.FieldHeightPixel);
                if (aspectRatioWrld >= aspectRatioPxl)
                {
                    sizePxl.y = _camera.FieldHeightPixel;
                    sizePxl.x = sizePxl.y * aspectRatioWrld;
                }
                else
                {
                    sizePxl.x = _camera.FieldWidthPixel;
                    sizePxl.y = sizePxl.x / aspectRatioWrld;
                }
            }
            else
            {
                // Without a configuration, or with no camera found for its scan heads, this
                // camera's pixel size and downscale factor are used.
                if (wrkSpcCnfg == null)
                {
                    sizePxl.x = canvasCuboidWrld.SizeX / _camera.PixelWidthWorld * _camera.DownscaleFactor;
                    sizePxl.y = canvasCuboidWrld.SizeY / _camera.PixelHeightWorld * _camera.DownscaleFactor;
                }
                else
                {
                    List<BasePluginCamera> allUsedCams = GetAllCamerasUsedInWorkspace(wrkSpcCnfg);
                    if (allUsedCams.Count == 0)
                    {
                        sizePxl.x = canvasCuboidWrld.SizeX / _camera.PixelWidthWorld * _camera.DownscaleFactor;
                        sizePxl.y = canvasCuboidWrld.SizeY / _camera.PixelHeightWorld * _camera.DownscaleFactor;
                    }
                    else
                    {
                        // Uses the smallest world size per effective pixel among all cameras of
                        // the workspace, so the canvas has enough pixels for the finest camera:
                        // pixel sizes 20/0.5=40 and 15/0.5=30 give 30, and a 60000 wide canvas
                        // becomes 2000 pixels.
                        double pxlWidthDfctr = allUsedCams.Select(x => x.PixelWidthWorld / x.DownscaleFactor).ToList().Min();
                        double pxlHeightDfctr = allUsedCams.Select(x => x.PixelHeightWorld / x.DownscaleFactor).ToList().Min();

                        sizePxl.x = canvasCuboidWrld.SizeX / pxlWidthDfctr;
                        sizePxl.y = canvasCuboidWrld.SizeY / pxlHeightDfctr;
                    }
                }
            };

            return sizePxl;
        }

        /// <summary>
        /// Collects the cameras of every scan head of every enabled scan controller in the
        /// configuration; controllers not present in the device manager and heads without a camera
        /// are skipped.
        /// </summary>
        private List<BasePluginCamera> GetAllCamerasUsedInWorkspace(WorkspaceConfiguration wrkSpcCnfg)
        {
            List<BasePluginCamera> usedCamers = new List<BasePluginCamera>();
            foreach (var scSettings in wrkSpcCnfg.ScanControllers.Where(x => x.IsEnabled == true))
            {
                // Controllers are matched to configuration entries by ShortLabel; the first device
                // with that label wins.
                BaseScanController? sc = _markerAPI.DeviceManager.Devices.Where(x => x is BaseScanController).Select(x => (BaseScanController)x).ToList().FirstOrDefault(x => x.PluginMetadata.ShortLabel == scSettings.Name);
                if (sc != null)
                {
                    foreach (BaseScanHead sh in sc.ScanHeads)
                    {
                        BasePluginCamera? scanheadCam = GetScanHeadCamera(sh);
                        if (scanheadCam != null)
                        {
                            usedCamers.Add(scanheadCam);
                        }
                    }
                }
            }

            return usedCamers;
        }

        /// <summary>
        /// Returns the first connected device that is a camera whose scan head has the same
        /// ShortLabel as sh, or null when there is none or sh is null.
        /// </summary>
        private BasePluginCamera? GetScanHeadCamera(BaseScanHead sh)
        {
            return _markerAPI.DeviceManager.Devices.Where(x => x is BasePluginCamera).Select(x => (BasePluginCamera)x).ToList().
                Where(x => x.ScanHead != null && sh != null && x.ScanHead.PluginMetadata.ShortLabel == sh.PluginMetadata.ShortLabel).ToList().FirstOrDefault();
        }

        /// <summary>
        /// Converts between workspace and scan field coordinates by the scan head offset: with
        /// offset (5000, 0, 0), the point (6000, 0, 0) gives (1000, 0, 0) in the scan field and
        /// (11000, 0, 0) for inverse; in API use both frames coincide.
        /// </summary>
        private dvec3 GetPointInScanfield(dvec3 pointWrld, bool inverse)
        {
            dvec3 pointInScanfieldWrld, pointInWorkspaceWrld;
            if (_isUsedByAPI)
            {
                pointInWorkspaceWrld = pointInScanfieldWrld = pointWrld;
            }
            else
            {
                dvec3 scanHeadOfs = GetScanHeadOffsetWrld();
                pointInScanfieldWrld = pointWrld - scanHeadOfs;
                pointInWorkspaceWrld = pointWrld + scanHeadOfs;
            }

            return inverse ? pointInWorkspaceWrld : pointInScanfieldWrld;
        }

        /// <summary>
        /// Returns the Offset of the first configuration entry named like the camera's controller,
        /// enabled or not, and zero when there is no configuration, no controller or no match.
        /// </summary>
        private dvec3 GetScanHeadOffsetWrld()
        {
            WorkspaceConfiguration wrkSpcCnfg = GetWorkspaceConfiguration()!;

            dvec3 offset = dvec3.Zero;
            if (wrkSpcCnfg == null)
            {
                return offset;
            }

            BaseScanController? scanController = GetUsedScanController(_camera);
            if (scanController == null)
            {
                return offset;
            }

            foreach (var scSettings in wrkSpcCnfg.ScanControllers)
            {
                if (scSettings.Name == scanController.PluginMetadata.ShortLabel)
                {
                    offset = scSettings.Offset;
                    break;
                }
            }

            return offset;
        }

        /// <summary>
        /// Shows a read-only general dialog with one confirming action; the result callback does
        /// nothing, so this is purely informative.
        /// </summary>
        private void ShowMessage(string title, string text)
        {
            List<ConfirmationAction> actions = new List<ConfirmationAction>()
            {
                new ConfirmationAction()
                {
                    Title = GUIResources.Dashok,
                    IsInteractionEnd = true,
                    IsDefaultHandler = true,
                },
            };

            DialogParameters parameters = new DialogParameters()
                        {
                            {"InternalTitle", title},
                            {"Content", text},
                            {"ConfirmationType", ConfirmationType.ReadOnly},
                            {"Actions", actions },
                        };

            _dialogService.ShowDialog("GeneralDialog", parameters, x => { });
        }

        /// <summary>
        /// Takes one picture at the clicked point and redraws the background; a stopped live image
        /// is started for the picture and stopped again afterwards, so the stream ends as it was.
        /// </summary>
        private void PickSingleTile(dvec3 pickedPointWrld)
        {
            BaseScanController? sc = GetUsedScanController(_camera);
            if (sc == null || _camera == null)
            {
                return;
            }

            bool isLiveImageRunning = _camera.IsStreaming;

            // Only the third output, field transformation times process transformation, is used;
            // failure (no controller or no scan head) ends the pick before the camera is touched.
            if (!GetFieldAndProcessTrafo(out var processTrafo, out var fieldTrafo, out var fieldAndProcessTrafo)) return;

            // Keyboard modifiers are read only in GUI use: Shift saves the tile, Ctrl adds the
            // coordinates to its file name, as CreatePickingSettings reads them.
            bool isPictureToSave = !_isUsedByAPI && Keyboard.IsKeyDown(Key.LeftShift);
            bool areCoordinatesToAdd = !_isUsedByAPI && Keyboard.IsKeyDown(Key.LeftCtrl);

            if (!isLiveImageRunning)
            {
                StartStopLiveImage();
            }

            // The picked point gets the current Z before the mirrors move there.
            pickedPointWrld.z = ZCoordinate;
            // Arguments: out-of-field points are still picked (clamped), the tile counts as the
            // central one, and clearing is not forced.
            PickPictureMat(sc, fieldAndProcessTrafo, pickedPointWrld, false, true, false, isPictureToSave, areCoordinatesToAdd);
            // Rebuilds the transformed image from the updated scan field image; it becomes null
            // when the image is too large.
            _camera.TransformedScanFieldImage = CheckOnMaxPixelSizeAndTransformScanFieldImage();

            if (_isUsedByGUI)
            {
                SetCanvasBackground(pickedPointWrld.xy);
            }

            if (_isUsedByGUI && IsAutoZoom)
            {
                ZoomToTiles();
            }

            if (!isLiveImageRunning)
            {
                StartStopLiveImage();
            }
        }

        /// <summary>
        /// All three outputs are identity before any check, so callers that ignore the result still
        /// get usable matrices; on success the field and process transformations are also stored on
        /// the camera.
        /// </summary>
        private bool GetFieldAndProcessTrafo(out dmat4 fieldTrafo, out dmat4 processTrafo, out dmat4 fieldAndProcessTrafo)
        {
            processTrafo = fieldTrafo = fieldAndProcessTrafo = dmat4.Identity;

            BaseScanController? sc = GetUsedScanController(_camera);
            if (sc == null || _camera == null)
            {
                return false;
            }

            processTrafo = sc.GetProcessTransformation();

            if (_camera.ScanHead == null)
            {
                ShowMessage(GUIResources.ClickAndTeachConfigurationError, GUIResources.ClickAndTeachNoScanHeadAssigned);
                return false;
            }
            fieldTrafo = _camera.ScanHead.GetFieldTransformation();
            _camera.FieldTrafo = fieldTrafo;
            _camera.ProcessTrafo = processTrafo;
            // With GlmSharp's column vectors the product applies the process transformation first
            // and the field transformation second to a point.
            fieldAndProcessTrafo = fieldTrafo * processTrafo;

            return true;
        }

        private bool PickPictureMat(BaseScanController sc, dmat4 fieldAndProcessTrafo, dvec3 pickedPointWrld, bool skipOutOfField, bool isCentralTile, bool forceClear, bool isPictureToSave, bool areCoordinatesToAdd)
        {
            // The single & always runs SetMirrorPositions, so the mirrors move even for points
            // outside the field; the picture is skipped only when the point is outside and
            // skipOutOfField is set.
            if (!SetMirrorPositions(sc, fieldAndProcessTrafo, pickedPointWrld, out pickedPointWrld) & skipOutOfField)
            {
                return false;
            }

            if (_camera.DownscaleFactor != _lastUsedImageDownscaleFactor)
            {
                forceClear = true;
                _lastUsedImageDownscaleFactor = _camera.DownscaleFactor;
            }

            Mat tilePicture;
            // Clearing happens in ClearBackground mode or when forced, which includes a changed
            // downscale factor.
            bool isClearAction = ClearingMode == (int)ClearingModeType.ClearBackground || forceClear;
            // Crosshairs are drawn into the picture only in API use and only for the central tile;
            // in GUI use CreateIntPtrList sends crosshair data to the renderer instead.
            bool areCrossHairsToBeDrawn = _isUsedByAPI ? _areCrossHairsChecked && isCentralTile : false;
            // The picture is taken at the (possibly clamped) point and kept as LastTakenImage; a
            // null result means no picture and reports failure.
            _camera.LastTakenImage = tilePicture = _camera.TakePictureAndPutItIntoScanFieldImage(IsRectify, areCrossHairsToBeDrawn, _crossHairsSize, _crossHairsThickness, _crossHairsColor, pickedPointWrld, isClearAction, 0d);

            if (tilePicture == null)
            {
                return false;
            }

            // Saved tiles land in %temp%\ClickAndTeach\ as pic_0000.png, pic_0001.png and so on;
            // with coordinates added, tile 3 at (120.7, -45.2) becomes pic_0003(120,-45).png, as
            // the cast truncates.
            if (isPictureToSave)
            {
                string savePath = Environment.ExpandEnvironmentVariables(@"%temp%\ClickAndTeach\");
                string filename = $"{_savedPictureNo++:0000}";
                string pickedPoint = areCoordinatesToAdd ? $"({(int)pickedPointWrld.x},{(int)pickedPointWrld.y})" : "";
                string fileName = $@"pic_{filename}{pickedPoint}.png";
                if (!Directory.Exists(savePath))
                {
                    Directory.CreateDirectory(savePath);
                }
                string fullFileName = savePath + fileName;
                tilePicture.Save(fullFileName);
            }

            return true;
        }


        // moved from 049 src/Views/ClickAndTeachViewModel.FieldGeometry.cs
        /// <summary>
        /// jumps, if needed, to the new point in scan field wrld and
        /// sets giving point.
        /// </summary>
        /// <param name="sc"></param>
        /// <param name="trafo"></param>
        /// <param name="wantedPointWrld"></param>
        /// <param name="setPointWrld"></param>
        private bool SetMirrorPositions(BaseScanController sc, dmat4 trafo, dvec3 wantedPointWrld, out dvec3 setPointWrld)
        {
            // The point is recorded before it is scaled below, so a later SetFocus jump applies
            // the wavelength scale once, not twice.
            _lastWantedPointWrld = wantedPointWrld;
            setPointWrld = dvec3.Zero;
            if (sc == null)
            {
                ShowMessage(GUIResources.ClickAndTeachConfigurationError, GUIResources.ClickAndTeachNoScanControllerFound);
                return false;
            }
            // A running execution is aborted and given 500 ms before the new jump is sent.
            if (sc.IsExecutionInProgress())
            {
                sc.AbortExecution(true);
                System.Threading.Thread.Sleep(500);
            }
            // The wavelength correction scales x and y before the field check, for example x 10000
            // with factor 1.02 becomes 10200.
            wantedPointWrld.x *= _camera.CorrectedWaveLengthScaleFactor.x;
            wantedPointWrld.y *= _camera.CorrectedWaveLengthScaleFactor.y;
            // NaN in z means "keep the current focus height"; SetFocus passes NaN deliberately.
            wantedPointWrld.z = double.IsNaN(wantedPointWrld.z) ? _zCoordinate : wantedPointWrld.z;
            bool isInside = CheckOnInsideOfField(wantedPointWrld, sc.FieldSize, trafo, out setPointWrld);
            // The camera gets the clamped point when outside and the scaled wanted point when
            // inside, since CheckOnInsideOfField returns its input unchanged then.
            _camera.ScanHeadPosition = setPointWrld;
            // The emulator skips hardware moves but still waits JumpDelay milliseconds below.
            if (!_camera.IsEmulator)
            {
                if (isInside)
                {
                    sc.GoToXYZ(wantedPointWrld, _jumpSpeed, false);
                }
                else
                {
                    _logger.Debug("SetMirrorPositions(): wantedPointWrld: " + wantedPointWrld);
                    _logger.Debug("SetMirrorPositions():    setPointWrld: " + setPointWrld);
                    sc.GoToXYZ(setPointWrld, _jumpSpeed, false);
                }
            }
            System.Threading.Thread.Sleep((int)JumpDelay);
            return isInside;
        }

        /// <summary>
        /// checks if point pntWrld is inside of the cuboid defined by fieldSize, which transformed by
        /// a give trafo and returns set point newPntWrld and a boolean as result.
        /// </summary>
        /// <param name="pntWrld"></param>
        /// <param name="fieldSizeWrld"></param>
        /// <param name="trafo"></param>
        /// <param name="newPntWrld"></param>
        /// <returns></returns>
        private bool CheckOnInsideOfField(dvec3 pntWrld, dvec3 fieldSizeWrld, dmat4 trafo, out dvec3 newPntWrld)
        {
            // The field is centred at the origin of the transformed frame with half sizes on each
            // side; a point outside is clamped 25 units inside the x and y edges and onto the z
            // range, then mapped back with the inverse.
            newPntWrld = pntWrld;
            var inv = trafo.Inverse;
            dvec4 pntSF = trafo * new dvec4(pntWrld, 1.0);
            double xmi = -fieldSizeWrld.x / 2d, xma = fieldSizeWrld.x / 2d;
            double ymi = -fieldSizeWrld.y / 2d, yma = fieldSizeWrld.y / 2d;
            double zmi = -fieldSizeWrld.z / 2d, zma = fieldSizeWrld.z / 2d;
            double x = Math.Max(pntSF.x, xmi);
            double y = Math.Max(pntSF.y, ymi);
            double z = Math.Max(pntSF.z, zmi);
            bool isOutside = pntSF.x < xmi || pntSF.x > xma || pntSF.y < ymi || pntSF.y > yma || pntSF.z < zmi || pntSF.z > zma;
            if (isOutside)
            {
                // Example: field width 100, so x runs from -50 to 50; x 70 is outside and becomes
                // min(70, 25) = 25, then max(25, -25) = 25.
                x = Math.Min(x, xma - 25d);
                y = Math.Min(y, yma - 25d);
                z = Math.Min(z, zma);
                x = Math.Max(x, xmi + 25d);
                y = Math.Max(y, ymi + 25d);
                z = Math.Max(z, zmi);
                dvec4 pntModified = new dvec4(x, y, z, 1d);
                pntModified = inv * pntModified;
                newPntWrld = pntModified.xyz;
            }
            return !isOutside;
        }

        /// <summary>
        /// Returns null instead of a transformed image when the scan field is too large; callers
        /// store that null as the transformed image.
        /// </summary>
        private Mat CheckOnMaxPixelSizeAndTransformScanFieldImage()
        {
            if (CheckOnMaxPixelSize())
            {
                return _camera.TransformScanFieldImage();
            }
            return null;
        }

        /// <summary>
        /// Checks both edges of the scan field image in pixels against _maxPixelSize and shows the
        /// warning dialog when either exceeds it.
        /// </summary>
        private bool CheckOnMaxPixelSize()
        {
            dvec2 scanFieldPix = _camera.GetScanFieldSizePixel();
            if (scanFieldPix.x > _maxPixelSize || scanFieldPix.y > _maxPixelSize)
            {
                ShowResolutionWarningDialog(_maxPixelSize);
                return false;
            }
            return true;
        }

        /// <summary>
        /// displays a warning dialog and calculates a suitable downscale factor.
        /// </summary>
        /// <param name="maxPixelSize"></param>
        private void ShowResolutionWarningDialog(int maxPixelSize)
        {
            // Proposes the downscale factor that brings the longer edge under the limit, in
            // percent: an edge of 40000 at factor 0.5 gives 80000 at factor 1, and 32766 / 80000 *
            // 100 truncates to 40, so 0.40 gives 32000 pixels.
            dvec2 scanFieldPix = _camera.GetScanFieldSizePixel();
            int maxEdge = (int)Math.Max(scanFieldPix.x, scanFieldPix.y);
            double maxFactor = maxEdge / (double)_camera.DownscaleFactor;
            int maxDownscaleFactor = (int)((maxPixelSize / maxFactor) * 100.0);
            string content = string.Format(GUIResources.ClickAndTeachImageSizeWarningText, maxEdge, maxPixelSize, maxDownscaleFactor);
            DialogParameters param = new DialogParameters
            {
                { "InternalTitle", GUIResources.ClickAndTeachImageSizeWarningTitle },
                { "Content", content },
                { "ConfirmationType", ConfirmationType.YesNoOption } // To use Yes/No dialog
            };

            _dialogService.ShowDialog("GeneralDialog", param, x =>
            {
                // The first action (index 0) applies the proposed factor and marks the camera
                // dirty; any other choice leaves the factor unchanged.
                x.Parameters.TryGetValue("SelectedActionIndex", out int index);
                if (index == 0)
                {
                    _camera.DownscaleFactor = maxDownscaleFactor / 100.0;
                    _camera.IsDirty = true;
                }
            });
        }

        /// <summary>
        /// Sets scan field images as a background to the js renderer. A list of tuples of three consist of
        /// adress of the pixel data (image data), a tuple of an optional world coordinate of the picked
        /// position and two doubles containing cross hair size and cross hair thickness.
        /// The pieces of this class pass displayBackgroundMatImmediately too; this copy publishes at
        /// once in every case, and nothing tells what the flag holds back, so it is not read.
        /// </summary>
        internal void SetCanvasBackground(dvec2? crossPosWrld = null, bool displayBackgroundMatImmediately = true)
        {
            // The camera becomes last in the sequence before the list is built, so the list
            // follows the order in which cameras were last used.
            AddCurrentCameraToSequence();
            List<((string, int, int, int, IntPtr), (dvec3?, double, double, SKColor))> ptrList = CreateIntPtrList();
            _eventAggregator.GetEvent<SetWorkspaceBackgroundMapEvent>().Publish(ptrList);
        }

        /// <summary>
        /// Adds current camera to sequence as last element. If there is already
        /// this camera is sequence it is removed from former position and put to the end
        /// of the sequence.
        /// </summary>
        private void AddCurrentCameraToSequence()
        {
            if (_camera == null) return;
            // Removing first keeps each camera at most once in the sequence.
            if (_sequenceOfUsedCameras.Contains(_camera))
            {
                _sequenceOfUsedCameras.Remove(_camera);
            }
            _sequenceOfUsedCameras.Add(_camera);
        }

        /// <summary>
        /// Builds one entry per used camera that is connected, has a scan controller and has a
        /// transformed image: controller label, image size, channel count and data pointer, plus
        /// crosshair position, size, thickness and colour.
        /// </summary>
        private List<((string, int, int, int, IntPtr), (dvec3?, double, double, SKColor))> CreateIntPtrList()
        {
            List<((string, int, int, int, IntPtr), (dvec3?, double, double, SKColor))> ptrList =
                new List<((string, int, int, int, IntPtr), (dvec3?, double, double, SKColor))>();
            foreach (BasePluginCamera camera in _sequenceOfUsedCameras)
            {
                if (!camera.IsConnected) continue; 
                BaseScanController scanController = GetUsedScanController(camera);
                if (scanController == null) continue;
                string compLab = scanController.PluginMetadata.ShortLabel;                
                if (camera.TransformedScanFieldImage != null)
                {
                    int width = camera.TransformedScanFieldImage.Width;
                    int height = camera.TransformedScanFieldImage.Height;
                    int numChannels = camera.TransformedScanFieldImage.NumberOfChannels;
                    // The pointer refers to the Mat's own pixel memory, so the Mat must stay alive
                    // and unchanged while the receiver reads it; Clear disposes and replaces it.
                    IntPtr ptr = camera.TransformedScanFieldImage.DataPointer;
                    // The crosshair position is sent only while crosshairs are checked; null means
                    // no crosshair.
                    dvec3? pos = AreCrossHairsChecked ? camera.LastPickedPointWorld : (dvec3?)null;
                    // CrossHairsSize is multiplied by 1000 and halved, for example 2 becomes 1000;
                    // the thickness becomes world units by multiplying with one pixel's world
                    // width.
                    double crossHairsSize = CrossHairsSize * 1000.0 / 2.0;
                    double crossHairsThickness = camera.PixelWidthWorld * CrossHairsThickness;
                    // The alpha of CrossHairsColor is not passed, so the crosshair is drawn
                    // opaque.
                    SKColor color = new SKColor(CrossHairsColor.R, CrossHairsColor.G, CrossHairsColor.B);
                    ptrList.Add(((compLab, width, height, numChannels, ptr), (pos, crossHairsSize, crossHairsThickness, color)));
                }
            }
            return ptrList;
        }

        /// <summary>
        /// Builds the tile midpoints for the current PickingMode and runs PickingThread on them, on
        /// its own thread in GUI use and synchronously otherwise; keyboard modifiers are read only
        /// in GUI use.
        /// </summary>
        private void PickSeveralTiles(dvec3 pointWrld)
        {
            bool isLeftShiftDown = _isUsedByGUI ? Keyboard.IsKeyDown(Key.LeftShift) : false;
            bool isLeftCtrlDown = _isUsedByGUI ? Keyboard.IsKeyDown(Key.LeftCtrl) : false;
            bool isLeftAltDown = _isUsedByGUI ? Keyboard.IsKeyDown(Key.LeftAlt) : false;
            object[] parameters = null;
            List<dvec3> makers;
            // Modes 2 and 3 use fixed 3 by 3 and 5 by 5 grids; 4, 5 and 6 cover 10000, 25000 or
            // 50000 world units; 7 uses the selection and 8 the contours; any other value leaves
            // parameters null.
            switch (PickingMode)
            {
                case 2:
                    makers = CreateListOfTileMidpoints(pointWrld, true, 3, 3, true);
                    parameters = new object[] { this, pointWrld, makers, false, isLeftShiftDown, isLeftCtrlDown, isLeftAltDown };
                    break;
                case 3:
                    makers = CreateListOfTileMidpoints(pointWrld, true, 5, 5, true);
                    parameters = new object[] { this, pointWrld, makers, false, false, isLeftShiftDown, isLeftCtrlDown, isLeftAltDown };
                    break;
                case 4:
                case 5:
                case 6:
                    int cols;
                    int rows;
                    if (PickingMode == 4)
                    {
                        // Enough tiles to span the area: 10000 / 3000 rounds up to 4, and
                        // CreateListOfTileMidpoints then walks -2 to 2, so 5 columns are
                        // candidates.
                        cols = (int)Math.Ceiling(10000d / _camera.FieldWidthWorld);
                        rows = (int)Math.Ceiling(10000d / _camera.FieldHeightWorld);
                    }
                    else if (PickingMode == 5)
                    {
                        cols = (int)Math.Ceiling(25000d / _camera.FieldWidthWorld);
                        rows = (int)Math.Ceiling(25000d / _camera.FieldHeightWorld);
                    }
                    else
                    {
                        cols = (int)Math.Ceiling(50000d / _camera.FieldWidthWorld);
                        rows = (int)Math.Ceiling(50000d / _camera.FieldHeightWorld);
                    }
                    makers = CreateListOfTileMidpoints(pointWrld, true, rows, cols, true);
                    parameters = new object[] { this, pointWrld, makers, false, isLeftShiftDown, isLeftCtrlDown, isLeftAltDown };
                    break;
                case 7:
                    makers = CreateListOfSelectionTileMidpoints();
                    parameters = new object[] { this, pointWrld, makers, true, isLeftShiftDown, isLeftCtrlDown, isLeftAltDown };
                    break;
                case 8:
                    makers = CreateListOfContourTileMidpoints();
                    parameters = new object[] { this, pointWrld, makers, true, isLeftShiftDown, isLeftCtrlDown, isLeftAltDown };
                    break;
            }
            if (_isUsedByGUI)
            {
                StartPickingThread(parameters);
            }
            else
            {
                PickingThread(parameters);
            }
        }

        /// <summary>
        /// Lays a rows by cols grid centred on the point in scan field coordinates, one tile size
        /// apart, keeps the midpoints inside the tile cuboid and maps them back to world
        /// coordinates.
        /// </summary>
        private List<dvec3> CreateListOfTileMidpoints(dvec3 pointInSfWrld, bool useZCoordinate, int rows, int cols, bool isToTransform = true)
        {
            GetFieldAndProcessTrafo(out dmat4 fieldTrafo, out dmat4 processTrafo, out dmat4 preTrafo);
            // get scan field trafo to transform to world coordinates            
            var fieldInv = isToTransform ? preTrafo.Inverse : dmat4.Identity;
            // The centre is moved into the scan field frame with field times process
            // transformation; the grid is built there.
            dvec3 pointSF = (preTrafo * new dvec4(pointInSfWrld, 1.0)).xyz;
            dvec3 newWrld = (fieldInv * new dvec4(pointInSfWrld, 1.0)).xyz;
            List<dvec3> makers = new List<dvec3>();
            var pointInSf = pointSF;            
            double newX = pointInSf.x;
            double newY = pointInSf.y;
            // Tile spacing is the camera's field width undone by the wavelength factor and divided
            // by the overlapping factor, for example 5000 / 1.0 / 1.25 gives 4000.
            double xoffs = _camera.FieldWidthWorld / _camera.CorrectedWaveLengthScaleFactor.x / _overlappingFactor;
            double yoffs = _camera.FieldHeightWorld / _camera.CorrectedWaveLengthScaleFactor.y / _overlappingFactor;
            // Integer halves make the loop symmetric: rows 3 gives -1 to 1, but rows 4 gives -2 to
            // 2, so even counts produce one more row.
            for (int r = -(rows / 2); r <= rows / 2; r++)
            {
                for (int c = -(cols / 2); c <= cols / 2; c++)
                {
                    double curNewX = newX + c * xoffs;
                    double curNewY = newY + r * yoffs;
                    dvec3 makerInSf = new dvec3(curNewX, curNewY, 0.0);
                    if (CheckOnInsideIntersectedField(makerInSf))
                    {
                        var makerInWorld = (fieldInv * new dvec4(makerInSf, 1.0)).xyz;
                        // z is either the current focus height or the centre's z in the scan field
                        // frame.
                        makerInWorld.z = useZCoordinate ? _zCoordinate : pointInSf.z;
                        makers.Add(makerInWorld);
                    }
                }
            }
            return makers;
        }

        /// <summary>
        /// Tests whether a tile of one spacing in size, placed at the point shifted into the
        /// workspace frame, meets the tile cuboid; each call reloads the workspace configuration
        /// and recomputes all cuboids.
        /// </summary>
        private bool CheckOnInsideIntersectedField(dvec3 pointInSfWrld)
        {
            OBNELIN.Marker.Configuration.WorkspaceConfiguration workspaceConfig = GetWorkspaceConfiguration();
            // By position the fourth output is the tile cuboid, so that is what the local named
            // intersectedScanFieldRotatedCuboidWrld holds.
            CalcUnifiedAndIntersectedCuboidsWrld(workspaceConfig, out Cuboid unifiedCuboidWrld,
                out Cuboid intersectedCuboidWrld, out Cuboid scanFieldRotatedCuboidWrld, out Cuboid intersectedScanFieldRotatedCuboidWrld);
            double xscale = _camera.FieldWidthWorld / _camera.CorrectedWaveLengthScaleFactor.x / _overlappingFactor;
            double yscale = _camera.FieldHeightWorld / _camera.CorrectedWaveLengthScaleFactor.y / _overlappingFactor;
            dvec3 size = new dvec3(xscale, yscale, 0);
            Cuboid scanfieldRotatedCuboidPx = new Cuboid(GetPointInScanfield(pointInSfWrld, true), size);
            return intersectedScanFieldRotatedCuboidWrld.IsAnyCornerInCuboid(scanfieldRotatedCuboidPx);
        }

        /// <summary>
        /// Gathers grid midpoints covering the bounding box of every selected job item; API use has
        /// no selection and gets an empty list.
        /// </summary>
        private List<dvec3> CreateListOfSelectionTileMidpoints()
        {
            var result = new List<dvec3>();
            if (_isUsedByAPI) return result;
            GetFieldAndProcessTrafo(out dmat4 fieldTrafo, out dmat4 _, out dmat4 preTrafo);
            dmat4 invTra = preTrafo.Inverse;
            List<BaseSelectedJobItem> selectedItems = _jobDefinitionService.SelectedItems.OfType<BaseSelectedJobItem>().ToList();
            // Removes the scan head offset so the grid centre is expressed relative to the scan
            // head.
            dmat4 transOff = dmat4.Translate(-GetScanHeadOffsetWrld());
            dvec3 halfPictureWrld = (invTra * new dvec4(_camera.CenterOffsetWorld, 0, 1)).xyz; // halber Bildschirm!
            foreach (var item in selectedItems)
            {
                List<dvec3> tempListToExtend = new List<dvec3>();
                Cuboid bb = item.JobElementHolder.GetBoundingBox(true);
                // A copy is transformed so the item's own bounding box stays untouched for the
                // centre below.
                Cuboid intBoxWrld = new Cuboid(bb);
                intBoxWrld.Transform(invTra);
                (int rows, int cols) = CalcNeededRowAndColNum(intBoxWrld.SizeX, intBoxWrld.SizeY, false);
                // Items needing no rows or columns add no tiles.
                if (rows == 0 || cols == 0) continue;
                // The grid centre is the box centre moved by half a picture and shifted by the
                // scan head offset.
                dvec3 pickedNewPointSf = (transOff * new dvec4(bb.Center + halfPictureWrld, 1.0)).xyz;
                // useZCoordinate is false, so the midpoints keep the centre's z from the scan
                // field frame.
                tempListToExtend.AddRange(CreateListOfTileMidpoints(pickedNewPointSf, false, rows, cols));
                List<dvec3> filteredPointsWrld = FilterDestPointList(bb, preTrafo, tempListToExtend);
                result.AddRange(filteredPointsWrld);
            }
            return result;
        }

        private List<dvec3> FilterDestPointList(Cuboid boundingBox, dmat4 trafo, List<dvec3> destPointList)
        {
            return destPointList;
        }

        /// <summary>
        /// Follows the selected paths and puts a tile point where the contour has run more than one
        /// field height or turned more than 30 degrees since the last tile point; API use returns
        /// an empty list.
        /// </summary>
        private List<dvec3> CreateListOfContourTileMidpoints()
        {
            var result = new List<dvec3>();
            if (_isUsedByAPI) return result;
            List<BaseSelectedJobItem> selectedItems = _jobDefinitionService.SelectedItems.OfType<BaseSelectedJobItem>().ToList();
            var jobItemHolderViewModels = _jobItemHolderService.JobItemHolderMap.Values.Where(x => x.IsSelected);
            List<JobElementHolderViewModel> jobItemViewList  = jobItemHolderViewModels.OfType<JobElementHolderViewModel>().ToList();
            List<LayerViewModel> layerViewList = jobItemHolderViewModels.OfType<LayerViewModel>().ToList();
            List<PathViewModel> pathViewList = jobItemHolderViewModels.OfType<PathViewModel>().ToList();
            var paths = GetPathsFromSelection();
            double angle;
            dvec3 prevPoint;
            List<dvec3> points = new List<dvec3>();
            dmat4 trafo = dmat4.Translate(-GetScanHeadOffsetWrld());
            foreach ((VectorGraphicPath path, JobElementHolder holder) in paths)
            {
                // The holder's model matrix places the path in the job; the scan head offset is
                // removed after it.
                dmat4 m = holder.MarkableConfiguration.ModelMatrix;
                PolyLineMetafileCommand firstPolyLine = null;
                foreach (var command in path.Commands)
                {
                    // Every command becomes a polyline and all are appended to the first one, so
                    // each path yields one chain of points.
                    PolyLineMetafileCommand polyLine = command.CreatePolyline(500, 100);
                    if (firstPolyLine == null)
                    {
                        firstPolyLine = polyLine;
                    }
                    else
                    {
                        firstPolyLine.AddPoints(polyLine.Points);
                    }
                }                
                ApplyTransformation(firstPolyLine, trafo * m);
                // Densifies the chain before the distance and angle test below.
                AddPoints(firstPolyLine);
                points.Clear();
                // The segment start leads the point list and is itself the first tile point.
                points.Add(firstPolyLine.SegmentEndPointPair.Item1);
                points.AddRange(firstPolyLine.Points);
                prevPoint = points[0];
                angle = 0;
                result.Add(prevPoint);
                for (int i = 1; i < points.Count; i++)
                {
                    dvec3 curPoint = points[i] - prevPoint;
                    double dist = curPoint.Length;
                    double actAngle = Math.Atan2(curPoint.y, curPoint.x);
                    double tolAngle = actAngle - angle;
                    // A new tile point is the previous point, the last one before the limit was
                    // crossed: with field height 5000, points at 0, 3000 and 6000 along x add the
                    // point at 3000.
                    if (dist > _camera.FieldHeightWorld || Math.Abs(tolAngle) > 30d.ToRadians())
                    {
                        result.Add(points[i - 1]);
                        prevPoint = points[i - 1];
                        angle = actAngle;
                    }
                }
            }
            return result;
        }


        // moved from 049 src/Views/ClickAndTeachViewModel.Empty.cs
        /// <summary>
        /// gives all the VectorgraphicPath's within the selection from JobItemHolder.IsSelected.
        /// also takes into account if elements or layers are selected
        /// </summary>
        /// <returns></returns>
        private List<(VectorGraphicPath, JobElementHolder)> GetPathsFromSelection( ) {
            var result = new List<(VectorGraphicPath, JobElementHolder)>();
            var selected = _jobItemHolderService.JobItemHolderMap.Values.Where(x => {
                return x.IsSelected;
            });
            var selectedElementHolders = selected.OfType<JobElementHolderViewModel>().ToList();
            var selectedLayers = selected.OfType<LayerViewModel>().ToList();
            var selectedPaths = selected.OfType<PathViewModel>().ToList();
            var selectedCommands = selected.OfType<MetafileCommandViewModel>().ToList();
            foreach (var vmPath in selectedPaths) {
                // The casts rely on a path's parent being a layer and the layer's parent being a
                // holder; any other parent throws.
                var holder = (JobElementHolderViewModel)((LayerViewModel)vmPath.Parent).Parent;
                result.Add((vmPath.Item.VectorGraphicElement, holder.JobElementHolder));
            }
            foreach (var vmPath in selectedCommands) {
                var path = (PathViewModel)vmPath.Parent;
                var holder = (JobElementHolderViewModel)((LayerViewModel)path.Parent).Parent;
                var pathElement = path.Item.VectorGraphicElement;
                // The tuple comparison skips pairs already added, so a path selected through
                // several levels appears once, in the order paths, commands, layers, holders.
                if (!result.Contains((pathElement, holder.JobElementHolder))) {
                    result.Add((pathElement, holder.JobElementHolder));
                }
            }
            foreach (var vmLayer in selectedLayers) {
                var holder = ((JobElementHolderViewModel)vmLayer.Parent).JobElementHolder;
                foreach (var pathElement in vmLayer.Item.VectorGraphicElement.Paths) {
                    if (!result.Contains((pathElement, holder))) {
                        result.Add((pathElement, holder));
                    }
                }
            }
            foreach (var vmHolder in selectedElementHolders) {
                var holder = vmHolder.JobElementHolder;
                foreach (var vmLayer in vmHolder.Layers) {
                    foreach (var pathElement in vmLayer.Item.VectorGraphicElement.Paths) {
                        if (!result.Contains((pathElement, holder))) {
                            result.Add((pathElement, holder));
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// applies the given transformation to the given polyline
        /// </summary>
        /// <param name="lineCmd"></param>
        /// <param name="trafo"></param>
        private void ApplyTransformation(PolyLineMetafileCommand lineCmd, dmat4 trafo) {
            // Transforms every point and the segment start in place; the segment end becomes the
            // last transformed point, so Points must not be empty.
            int i = 0;
            for (; i < lineCmd.Points.Count; i++) {
                lineCmd.Points[i] = Utils.TransformPoint(lineCmd.Points[i], trafo, true);
            }
            var start = Utils.TransformPoint(lineCmd.SegmentEndPointPair.Item1, trafo, true);
            lineCmd.SegmentEndPointPair = (start, lineCmd.Points[i - 1]);
        }

        /// <summary>
        /// adds points to the given polyline command if the distance is small compared to the field width
        /// </summary>
        /// <param name="lineCmd"></param>
        private void AddPoints(PolyLineMetafileCommand lineCmd) {
            // Repeats until no gap, including the one from the segment start to the first point,
            // exceeds FieldHeightWorld divided by the mean wavelength factor; any larger gap calls
            // DoublePoints and restarts the scan.
            bool finished = false;
            var start = lineCmd.SegmentEndPointPair.Item1;
            while (!finished) {
                var pnts = new List<dvec3>(lineCmd.Points);
                pnts.Insert(0, start);
                var prev = pnts[0];
                bool added = false;
                for (int j = 1; j < pnts.Count; j++) {
                    var pnt = pnts[j];
                    var dist = (prev - pnt).Length;
                    // The mean of both factors is used, for example (1.02 + 0.98) / 2 = 1.0, so
                    // with field height 5000 the limit is 5000.
                    var f = (_camera.CorrectedWaveLengthScaleFactor.x + _camera.CorrectedWaveLengthScaleFactor.y) / 2;
                    prev = pnt;
                    if (dist > _camera.FieldHeightWorld / f) {
                        lineCmd.DoublePoints();
                        added = true;
                        break;
                    }
                }
                finished = !added;
            }
        }

        /// <summary>
        /// the thread that does the picking.
        /// </summary>
        /// <param name="pars"></param>
        private static void PickingThread(object pars) {
            // Static so it can serve as a ParameterizedThreadStart; the view model comes in as
            // element 0 of the array, followed by the clicked point, the point list and four flags
            // read at indices 3 to 6.
            int count = 0;
            var _pars = (object[])pars;
            var vm = (ClickAndTeachViewModel)_pars[0];
            vm._isTilingInProgress = true;
            var pointWrld = (dvec3)_pars[1];
            var points = (List<dvec3>)_pars[2];
            var isFirstImage = (bool)_pars[3];
            var isSelection = (bool)_pars[4];
            var scanTask = (bool)_pars[5];
            var keepBacgroundImage = (bool)_pars[6];
            // detectSelection holds the scan controller passed to every PickPictureMat call.
            var detectSelection = vm.GetUsedScanController(vm._camera);
            // The clearing mode is forced to PreserveBackground for the run, so tiles add to the
            // image, and put back at the end.
            int oldClearingMode = vm._clearingMode;
            var streaming = vm._camera.IsStreaming;
            var edgeLength = 5.0; // mm
            dvec3? selectionPosition = null;

            // measure time
            var stop = new System.Diagnostics.Stopwatch();
            bool doStop = false;
            stop.Start();

            // The stream runs for the whole loop and is stopped after it in every case.
            vm._camera.StartStreaming();

            vm._isTilingInProgress = true;
            vm._isPickingInProgress = true;
            vm._isTilingToStop = false;
            vm._clearingMode = (int)ClearingModeType.PreserveBackground;
            vm._isPickingEnabled = false;
            // Other components learn that tiling runs; the matching false is published after the
            // loop.
            vm._eventAggregator?.GetEvent<ClickAndTeachTilingOrCalibratingEvent>().Publish(true);
            vm.MaxProgressValue = points.Count;
            // Invoke waits until the UI thread has reset the progress before the first tile is
            // taken.
            Application.Current?.Dispatcher.Invoke(new Action(() => {
                vm.ProgressValue = 0;
            }));
            // The second output, the process transformation, is what PickPictureMat gets for each
            // tile.
            vm.GetFieldAndProcessTrafo(out var transFieldWrld, out var transProcessWrld, out var transFieldTotal);
            vm._savedPictureNo = 0; // start at 0 for picture file numbering
            foreach (var point in points) {
                // Only the first tile, and only when the saved clearing mode is 0, forces the
                // image to be cleared.
                var isfirst = oldClearingMode == 0 && count == 0;
                //check if the selected point is intended as the selection
                var diffx = Math.Abs(Math.Abs(point.x) - Math.Abs(pointWrld.x));
                var diffy = Math.Abs(Math.Abs(point.y) - Math.Abs(pointWrld.y));
                // A point is the selection point when it lies within edgeLength of the clicked
                // point by absolute coordinate; it is remembered, and picked in the loop only when
                // the flag at index 5 is set.
                var detectSlctn = isSelection && diffx < edgeLength && diffy < edgeLength;
                if (detectSlctn) {
                    selectionPosition = point;
                    if (scanTask) {
                        // this is used if a detection is needed for the selected part
                        doStop = vm.PickPictureMat(detectSelection, transProcessWrld, point, isFirstImage, detectSlctn, isfirst, scanTask, keepBacgroundImage);
                    }
                } else {
                    doStop = vm.PickPictureMat(detectSelection, transProcessWrld, point, isFirstImage, detectSlctn, isfirst, scanTask, keepBacgroundImage);
                }
                // A failed tile is logged with its position and streaming state, and the loop goes
                // on.
                if (doStop == false) {
                    vm._logger.Info(string.Concat(new string[] { "Click&Teach: PickingThread(): taking picture at (", point.x.ToString(), ", ", point.y.ToString(), ") failed! IsStreaming: ", vm._camera.IsStreaming.ToString() }));
                }
                // The stop flag is checked after each tile, so the current tile finishes and is
                // not counted.
                if (vm._isTilingToStop) {
                    break;
                }
                count++;
                Application.Current?.Dispatcher.Invoke(new Action(() => {
                    vm.ProgressValue = count;
                }));
            }

            if (isSelection && selectionPosition != null) {
                // Transformed tiles are created from intesections.
                // If tiles completely surround the selection, the selection might not have an matching intersection.

                // Thus we have to check if the selection is inside a tile
                bool singlePicture = points.Count == 1 ? oldClearingMode == 0 : false;
                var posSel = new dvec3(selectionPosition.Value.x, selectionPosition.Value.y, 0);
                // Retaken last so the selection tile lies on top, but only when it meets the tile
                // cuboid.
                if (vm.CheckOnInsideIntersectedField(posSel)) {
                    vm.PickPictureMat(detectSelection, transProcessWrld, selectionPosition.Value, isFirstImage, true, singlePicture, false, false);
                }
            }

            // Transforms the gathered image once, after all tiles, rather than per tile.
            vm._camera.TransformedScanFieldImage = vm._camera.TransformScanFieldImage();

            // BeginInvoke queues the redraw without waiting, so the cleanup below runs at once.
            Application.Current?.Dispatcher.BeginInvoke(new Action(() => {
                vm.SetCanvasBackground(pointWrld.xy);
            }));

            vm._isPickingEnabled = true;
            vm._clearingMode = oldClearingMode;
            vm.IsTilingInProgress = false;
            vm._isPickingInProgress = false;
            vm._eventAggregator?.GetEvent<ClickAndTeachTilingOrCalibratingEvent>().Publish(false);

            vm._camera.StopStreaming();
            vm._putScanFieldImageIntoLiveView = true;

            // measure time
            stop.Stop();

            // Show statistics
            if (vm._isUsedByGUI) {
                // show status message in Footer
                var elapsed = Math.Round(stop.ElapsedMilliseconds / (double)1000 * 10) / 10;
                var message = "Acquired " + count.ToString() + " tiles in " + elapsed.ToString() + " s.";
                var notification = new StatusBarNotification { Message = message, Type = StatusBarNotification.NotificationType.Info };
                vm._eventAggregator.GetEvent<AddNotificationEvent>().Publish(notification);
                if (vm.IsAutoZoom) {
                    Application.Current?.Dispatcher.BeginInvoke(new Action(()=> { vm.ZoomToTiles(); }));
                }
            }
        }

        /// <summary>
        /// clears the background image
        /// </summary>
        internal void Clear() {
            // Replaces both images with black ones of the same size and channel count, releasing
            // the old native memory first; the GUI background is republished even when there was
            // no image.
            if (_camera?.TransformedScanFieldImage != null) {
                //clear transformed image
                var width = _camera.TransformedScanFieldImage.Width;
                var height = _camera.TransformedScanFieldImage.Height;
                _camera.TransformedScanFieldImage.Dispose();
                _camera.TransformedScanFieldImage = new Mat(height, width, DepthType.Cv8U, _numberOfChannels);
                if (_camera.TransformedScanFieldImage.NumberOfChannels == 3) {
                    _camera.TransformedScanFieldImage.SetTo(new MCvScalar(0, 0, 0));
                } else {
                    _camera.TransformedScanFieldImage.SetTo(new MCvScalar(0));
                }
                if (_camera.ScanFieldImage != null) {
                    width = _camera.ScanFieldImage.Width;
                    height = _camera.ScanFieldImage.Height;
                    _camera.ScanFieldImage.Dispose();
                }
                // When no scan field image existed, the size of the transformed image is used for
                // it.
                _camera.ScanFieldImage = new Mat(height, width, DepthType.Cv8U, _numberOfChannels);
                // A four-channel scan field image gets alpha 255, so the cleared image is opaque
                // black.
                if (_camera.ScanFieldImage.NumberOfChannels == 4) {
                    _camera.ScanFieldImage.SetTo(new MCvScalar(0, 0, 0, 255));
                } else if (_camera.ScanFieldImage.NumberOfChannels == 3) {
                    _camera.ScanFieldImage.SetTo(new MCvScalar(0, 0, 0));
                } else {
                    _camera.ScanFieldImage.SetTo(new MCvScalar(0));
                }
                GC.Collect();
            }
            if (_isUsedByGUI) {
                SetCanvasBackground(null);
            }
        }

        /// <summary>
        /// save the tiles as a png file
        /// </summary>
        private void SaveTiles() {
            // The active job's label is the suggested file name.
            var initialFileName = _jobDefinitionService.ActiveJobDefinition.Label;
            var resultPath = SaveMat(_camera.ScanFieldImage, "Save workspace background", initialFileName, false);
            if (string.IsNullOrEmpty(resultPath)) {
                return;
            }
            var ext = Path.GetExtension(resultPath);
            var name = Path.GetFileNameWithoutExtension(resultPath);
            var directory = Path.GetDirectoryName(resultPath);
            // The transformed image is saved next to the chosen file as name_transformed with the
            // same extension, so it uses the same format.
            var newFileName = directory + $@"\{name}_transformed{ext}";
            SaveMat(_camera.TransformedScanFieldImage, newFileName, false);
            // The chosen path is stored in the settings, which LoadLastUsedTiles reads.
            _settings.LastUsedBackgroundFile = resultPath;
            IsLoadLastUsedTilesEnabled = true;
            SaveSettings();
        }

        /// <summary>
        /// open a dialog to save the input mat
        /// </summary>
        /// <param name="mat"></param>
        /// <param name="dialogTitle"></param>
        /// <param name="initialFileName"></param>
        /// <param name="isLiveView"></param>
        /// <returns></returns>
        private string SaveMat(Mat mat, string dialogTitle, string initialFileName, bool isLiveView) {
            // Starts the dialog in the last used job folder, or in none when that folder is unset
            // or no longer exists; returns null when the user cancels.
            var config = _markerAPI.ConfigurationManager.LoadConfiguration<GuiConfiguration>("Gui", ConfigurationLevel.User, null, true) ?? new GuiConfiguration();
            var initialDirectory = string.IsNullOrEmpty(config.LastUsedJobPath) ? "" : config.LastUsedJobPath;
            var filter = "Portable Network Graphic|*.png|";
            filter += "Bitmap|*.bmp|";
            filter += "Joint Photographic Experts Group|*.jpg|";
            filter += "Tagged Image File Format|*.tif|";
            filter += "Graphics Interchange Format|*.gif|";
            if (!Directory.Exists(initialDirectory)) {
                initialDirectory = "";
            }
            var filePath = _dialogService.ShowSaveFileDialog(dialogTitle, initialFileName, ".png", initialDirectory, filter);
            if (string.IsNullOrWhiteSpace(filePath)) {
                return null;
            }
            SaveMat(mat, filePath, isLiveView);
            return filePath;
        }

        /// <summary>
        /// saves a mat with correct resolution
        /// </summary>
        /// <param name="mat"></param>
        /// <param name="filePath"></param>
        /// <param name="isLiveView"></param>
        private void SaveMat(Mat mat, string filePath, bool isLiveView) {
            // create a bitmap from the image
            using (var bitmap = mat.ToBitmap()) {
                // save it to disk
                float res;
                if (isLiveView) {
                    // Resolution in dots per inch, as 2.54 * 10000 = 25400 micrometres make an
                    // inch: 5000 pixels over a field of 100000 gives 1270; the live view uses the
                    // camera frame, other images the scan field image width.
                    res = (float)(_camera.FieldWidthPixel * _camera.DownscaleFactor * 2.54 * 10000 / _camera.FieldWidthWorld);
                } else {
                    res = (float)(_camera.ScanFieldImage.Width * 2.54 * 10000 / _camera.ScanHead.FieldSize.x);
                }
                bitmap.SetResolution(res, res);
                var format = GetImageFormatFromFileName(filePath);
                // The wait cursor is shown only while the bitmap is written.
                Mouse.OverrideCursor = Cursors.Wait;
                bitmap.Save(filePath, format);
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// returns image file format by extension
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        private System.Drawing.Imaging.ImageFormat GetImageFormatFromFileName(string filePath) {
            // Extensions other than these five exact strings are written as PNG.
            var extension = Path.GetExtension(filePath);
            switch (extension) {
                case ".png":
                    return System.Drawing.Imaging.ImageFormat.Png;
                case ".jpg":
                    return System.Drawing.Imaging.ImageFormat.Jpeg;
                case ".bmp":
                    return System.Drawing.Imaging.ImageFormat.Bmp;
                case ".tif":
                    return System.Drawing.Imaging.ImageFormat.Tiff;
                case ".gif":
                    return System.Drawing.Imaging.ImageFormat.Gif;
            }
            // default type png
            return System.Drawing.Imaging.ImageFormat.Png; 
        }

        /// <summary>
        /// loads last used tiles
        /// </summary>
        private void LoadLastUsedTiles() {
            // Unchanged keeps the file's channel count and alpha; the transformed image is rebuilt
            // from it and republished without a crosshair position.
            _camera.ScanFieldImage = CvInvoke.Imread(_settings.LastUsedBackgroundFile, ImreadModes.Unchanged);
            _camera.TransformedScanFieldImage = CheckOnMaxPixelSizeAndTransformScanFieldImage();
            SetCanvasBackground(null);
        }

        /// <summary>
        /// zoom to the image 
        /// </summary>
        internal void ZoomToTiles() {
            // The int PickingMode is cast to the enum so DoZoomToTiles can switch on its names.
            DoZoomToTiles((PickingModeEnum)PickingMode);
        }

        /// <summary>
        /// zooms to the camera tiles,
        /// performs zoom on different cases
        /// </summary>
        /// <param name="pickingMode"></param>
        private void DoZoomToTiles(PickingModeEnum pickingMode) {
            // The centre is the scan head position moved into the workspace frame; the zoom size
            // starts as one camera field.
            dvec3 center = GetPointInScanfield(_camera.ScanHeadPosition, true);
            var sizeX = _camera.FieldWidthWorld;
            var sizeY = _camera.FieldHeightWorld;
            switch (pickingMode) {
                case PickingModeEnum.Size3x3:
                    sizeX *= 3;
                    sizeY *= 3;
                    break;
                case PickingModeEnum.Size5x5:
                    sizeX *= 5;
                    sizeY *= 5;
                    break;
                case PickingModeEnum.Size10x10:
                    sizeX = sizeY = 10000;
                    break;
                case PickingModeEnum.Size25x25:
                    sizeX = sizeY = 25000;
                    break;
                case PickingModeEnum.Size50x50:
                    sizeX = sizeY = 50000;
                    break;
                case PickingModeEnum.Selection:
                case PickingModeEnum.Contour:
                    // first check if the point is eiter a layer, element or path 
                    var items = _jobDefinitionService.SelectedItems.OfType<BaseSelectedJobItem>().ToList();
                    // Without selected items there is nothing to zoom to and no event is
                    // published.
                    if (items.Count <= 0) {
                        return;
                    }
                    var cube = new Cuboid();
                    for (int i = 0; i < items.Count; i++) {
                        var cmp = items[i].JobElementHolder.GetBoundingBox(true);
                        // The first box is copied in, and each box, the first included, is united
                        // into the cube.
                        if (i == 0) {
                            cube.CopyFrom(cmp);
                        }
                        cube = cube.UnionWith(cmp);
                    }
                    center = cube.Center;
                    sizeX = cube.SizeX;
                    sizeY = cube.SizeY;
                    break;
                default:
                    break;
            }
            // The rectangle is placed so its centre is the chosen centre.
            var x0 = center.x - sizeX / 2D;
            var y0 = center.y - sizeY / 2D;
            var rect = new Rect(x0, y0, sizeX, sizeY);
            _eventAggregator.GetEvent<ZoomToRectangleEvent>().Publish(rect);
        }

        /// <summary>
        /// loads tiles
        /// </summary>
        private void LoadTiles() {
            // Offers the last used job folder and the last background file name; a cancelled
            // dialog returns before anything changes.
            var config = _markerAPI.ConfigurationManager.LoadConfiguration<GuiConfiguration>("Gui", ConfigurationLevel.User, null, true) ?? new GuiConfiguration();
            var initialDirectory = config.LastUsedJobPath;
            var initialFileName = !string.IsNullOrEmpty(_settings.LastUsedBackgroundFile) ? Path.GetFileName(_settings.LastUsedBackgroundFile) : string.Empty;
            var filter = "Portable Network Graphic|*.png|";
            filter += "Bitmap|*.bmp|";
            filter += "Joint Photographic Experts Group|*.jpg|";
            filter += "Tagged Image File Format|*.tif|";
            var filePath = _dialogService.ShowOpenFileDialog("Load workspace background", initialFileName, ".png", initialDirectory, filter, false, false).FirstOrDefault();
            if (string.IsNullOrWhiteSpace(filePath)) {
                return;
            }

            // The loaded file becomes the scan field image and its path is saved for
            // LoadLastUsedTiles, which the enabled flag then allows.
            _camera.ScanFieldImage = CvInvoke.Imread(filePath, ImreadModes.Unchanged);
            _camera.TransformedScanFieldImage = CheckOnMaxPixelSizeAndTransformScanFieldImage();
            SetCanvasBackground(null);
            _settings.LastUsedBackgroundFile = filePath;
            SaveSettings();
            IsLoadLastUsedTilesEnabled = true;
        }

        /// <summary>
        /// save the Live view
        /// </summary>
        private void SaveLiveView() {
            // The crosshair size is multiplied by 1000 for the picture; isLiveView set to true
            // makes SaveMat use the camera frame resolution.
            Mat mat = _camera.TakePictureMat(IsRectify, _areCrossHairsChecked, _crossHairsSize * 1000, _crossHairsThickness, _crossHairsColor, 1d);
            _ = SaveMat(mat, "Save life view", "LiveView", true);
        }

        /// <summary>
        /// starts and stops preview
        /// </summary>
        private void StartStopPreview() {
            // Without a controller or a connected camera the toggle is reset and nothing starts.
            var scancontroller = GetUsedScanController(_camera);
            if (scancontroller == null || !((BasePluginCamera)Camera).IsConnected)
            {
                IsPreviewChecked = false;
                return;
            }
            // A second press while a preview runs publishes the toggle again and disables the
            // button; the saved state is put back later in ResetDataAfterPreviewIsDone.
            if (_isPreviewInProgress) {
                _eventAggregator.GetEvent<TogglePreviewEvent>().Publish(true);
                IsPreviewEnabled = false;
                return;
            }
            // A preview already toggled on in the marking view model is toggled before this one
            // starts.
            if (_markingViewModel.PreviewToggled) {
                _eventAggregator.GetEvent<TogglePreviewEvent>().Publish(true);
            }
            // Live view, crosshairs and slider are saved before they are changed, for
            // ResetDataAfterPreviewIsDone.
            _oldIsLiveViewOn = IsLiveImageChecked;
            _oldAreCrossHairsChecked = AreCrossHairsChecked;
            _oldPreviewSpeed = _markingViewModel.PreviewSlider;
            if (!IsLiveImageChecked) {
                StartStopLiveImage();
            }
            if (!AreCrossHairsChecked) {
                AreCrossHairsChecked = true;
            }
            // The slider holds the natural logarithm of speed over 1000: 1000 gives 0 and about
            // 2718 gives 1.
            _markingViewModel.PreviewSlider = Math.Log(PreviewSpeed / 1000.0);
            PatchProcessTransformation();
            _eventAggregator.GetEvent<TogglePreviewEvent>().Publish(true);
            _isPreviewInProgress = true;
        }

        /// <summary>
        /// patches the process transformation to the preview
        /// </summary>
        private void PatchProcessTransformation() {
            // Publishes the current process transformation with its scale multiplied by the
            // wavelength factor, and keeps the unscaled values for the restore.
            var devController = GetUsedScanController(_camera);
            if (devController == null) {
                return;
            }
            var oldProcessTrafo = devController.GetProcessTransformation();
            _oldProcessTrafoOffset = oldProcessTrafo.Column3.xyz;
            dvec2 oldProcessTrafoScale = default;
            double oldRotation = default;
            Utils.GetScaleAbsRotation(oldProcessTrafo, out oldProcessTrafoScale, out oldRotation);
            // Example: scale (1, 1) with factor (1.02, 0.98) is published as (1.02, 0.98, 1), with
            // offset and rotation unchanged.
            var trafoScale = new dvec3(oldProcessTrafoScale * _camera.CorrectedWaveLengthScaleFactor, 1);
            _oldProcessTrafoScale = new dvec3(oldProcessTrafoScale, 1);
            _oldProcessTrafoRotation = oldRotation;
            _eventAggregator.GetEvent<SetProcessTransformationEvent>().Publish((_oldProcessTrafoOffset, trafoScale, oldRotation));
        }

        /// <summary>
        /// is executed after the preview is done.
        /// </summary>
        private void ResetDataAfterPreviewIsDone() {
            // The toggle is always unchecked, but state is restored only when StartStopPreview had
            // started a preview.
            IsPreviewChecked = false;
            if (!_isPreviewInProgress) {
                return;
            }
            // Live view was switched on by StartStopPreview only if it was off, so it is switched
            // off only in that case.
            if (!_oldIsLiveViewOn) {
                StartStopLiveImage();
            }
            AreCrossHairsChecked = _oldAreCrossHairsChecked;
            // The slider value at the end of the preview is turned back into a speed and saved, so
            // changes made during the preview are kept: slider 0 gives 1000.
            PreviewSpeed = Math.Exp(_markingViewModel.PreviewSlider) * 1000.0;
            SaveSettings();
            // The marking view model's slider gets the value it had before the preview.
            _markingViewModel.PreviewSlider = _oldPreviewSpeed;
            _isPreviewInProgress = false;
            // Sends back the offset, scale and rotation captured by PatchProcessTransformation.
            _eventAggregator.GetEvent<SetProcessTransformationEvent>().Publish((_oldProcessTrafoOffset, _oldProcessTrafoScale, _oldProcessTrafoRotation));
        }

        // moved from 049 src/Views/ClickAndTeachViewModel.EventsPollingAndLiveView.cs
        private bool SetFocus()
        {
            // Re-aims the mirrors at the last requested point after the calibrations are
            // interpolated for the current Z; returns false when the controller, camera, scan head
            // or transformations are missing.
            var scanController = GetUsedScanController(_camera);

            if (scanController == null|| _camera == null || _camera.ScanHead == null)
            {
                return false;
            }

            // Calc trafos
            if (!GetFieldAndProcessTrafo(out dmat4 fieldTrafo, out dmat4 processTrafo, out dmat4 scanTrafo))
                return false;

            // Calc output position
            _camera.InterpolateCalibrations(_zCoordinate);

            // NaN makes SetMirrorPositions take the current _zCoordinate for the new focus.
            _lastWantedPointWrld.z = double.NaN;
            SetMirrorPositions(scanController, scanTrafo, _lastWantedPointWrld, out dvec3 beamPos);

            return true;
        }

        // moved from 049 src/Views/ClickAndTeachViewModel.ManualCalibrationJob.cs
        private void CreateManualOrAutoCalibrationJob(bool isRectificationJob)
        {
            // Puts the camera in Idle, builds a calibration job in the temp folder and opens it;
            // any open job with the same label is closed first without saving.
            _camera.CameraState = BasePluginCamera.State.Idle;

            BaseScanController scanController = GetUsedScanController(_camera);
            if (scanController == null)
            {
                return;
            }

            string jobName = "OBROTOR" + "_CalibrationJob";
            string jobFilename = jobName + ".rg";
            _camera.IsDirty = true;
            // inform GUI and close the job if its already open, we want to create a new one
            foreach (JobDefinition jd in _jobDefinitionService.Jobs)
            {
                if (jd.Label == jobName)
                {
                    // just open a new one overwriting the old one
                    _eventAggregator.GetEvent<CloseJobEvent>().Publish((jd, false));
                    break;
                }
            }

            // The workspace comes from the job's configuration when there is one, otherwise from
            // the scan head field size.
            JobDefinition jobDef = _markerAPI.JobManager.CreateNewJob(jobName);
            var ws = _markerAPI.ConfigurationManager.LoadConfiguration<List<WorkspaceConfiguration>>(nameof(WorkspaceConfiguration), ConfigurationLevel.User).FirstOrDefault(x =>  x.Name == jobDef.WorkspaceConfiguration);

            if ( ws == null )
            {
                jobDef.Workspace = _camera.ScanHead.FieldSize;
            }
            else
            {
                jobDef.Workspace = ws.Workspace.Size;
                jobDef.WorkspaceOffset = ws.Workspace.Offset;
            }

            // The camera's scan controller is the only controller added to the job.
            scanController = GetUsedScanController(_camera);
            jobDef.ScanControllers.Add(scanController);

            // On failure nothing is saved or opened. AreWSCSufficient has already shown its
            // message.
            if (_camera.IsAutoCalibration && !isRectificationJob)
            {
                if (!CreateAutoCalibrationJob(jobDef))
                {
                    return;
                }
            }
            else
            {
                // The manual job (limits, scale and wavelength crosses) or the rectification pattern.
                if (!AddForeignWorkspaceLimits(isRectificationJob, jobDef))
                {
                    return;
                }
            }

            // The job is saved to the temp folder and opened through OpenJobEvent.
            string fullPath = System.Environment.ExpandEnvironmentVariables(@"%temp%\") + @"\" + jobFilename;
            _markerAPI.JobManager.SaveJob(jobDef, fullPath);

            _eventAggregator.GetEvent<OpenJobEvent>().Publish(fullPath);
        }

        /// <summary>
        /// Fills the job with crosses: one at the centre, a row along the x axis and one at each
        /// calibration corner; returns false, adding nothing, when AreWSCSufficient rejects the
        /// workspace.
        /// </summary>
        private bool CreateAutoCalibrationJob(JobDefinition jobDef)
        {
            WorkspaceConfiguration ws = GetWorkspaceConfiguration();

            // get BlackSquareSizeWrld and PatternDistanceWrld
            dvec3 offsetWrld = GetScanHeadOffsetWrld();
            // By position the last output is the tile cuboid, which the local named
            // wsUnionFieldCuboidWrld holds and which bounds the corners below.
            CalcUnifiedAndIntersectedCuboidsWrld(ws, out _, out _, out var wsIsFieldIntersectCuboidWrld, out var wsUnionFieldCuboidWrld);

            dvec3 minSize = new dvec3(_camera.StandardMeasure, _camera.StandardMeasure, 0d);
            if (!AreWSCSufficient(minSize, offsetWrld, wsUnionFieldCuboidWrld))
            {
                return false;
            }

            TilingMark(
                _camera.StandardMeasure,
                _testPatternFieldPortion,
                out double blackSquareSizeWrld,
                out double patternDistanceWrld,
                out dvec2 upperLeftCorner,
                out dvec2 lowerRightCorner);

            AddCross(
                jobDef,
                blackSquareSizeWrld,
                0,
                0,
                true);

            // across the workspace
            // rightward loop
            double xPosWrld = patternDistanceWrld;
            // Crosses at every pattern distance strictly inside plus and minus StandardMeasure:
            // 10000 with distance 3000 gives 3000, 6000 and 9000 and their negatives, seven
            // crosses with the centre.
            while (xPosWrld < _camera.StandardMeasure)
            {
                AddCross(
                    jobDef,
                    blackSquareSizeWrld,
                    xPosWrld,
                    0,
                    false);
                xPosWrld = xPosWrld + patternDistanceWrld;
            }

            // leftward loop
            xPosWrld = -patternDistanceWrld;
            while (xPosWrld > -_camera.StandardMeasure)
            {
                AddCross(
                    jobDef,
                    blackSquareSizeWrld,
                    xPosWrld,
                    0,
                    false);
                xPosWrld = xPosWrld - patternDistanceWrld;
            }

            _logger.Debug("Click&Teach: CreateAutoCalibrationJob(): create the wave length crosses ...");

            // Top left corner
            // Make sure pattern is completely contained
            // this would be the minimum if we keep square sides symmetrical around the center
            var mtWsUnionFieldCuboidWrld = new Cuboid(wsUnionFieldCuboidWrld);
            mtWsUnionFieldCuboidWrld.Scale(new dvec3(.95,.95,.95));
            // A corner outside the tile cuboid scaled by 0.95 is reset to _testPatternFieldPortion
            // of that cuboid around its centre: centre 0, size 100000 and portion 0.8 give
            // (-40000, 40000) before the scan head offset is removed.
            if (!mtWsUnionFieldCuboidWrld.Contains(new dvec3(_camera.UpperLeftCornerWorld, 0) + offsetWrld))
            {
                double initialX = wsUnionFieldCuboidWrld.CenterX - wsUnionFieldCuboidWrld.SizeX * _testPatternFieldPortion / 2;
                double initialY = wsUnionFieldCuboidWrld.CenterY + wsUnionFieldCuboidWrld.SizeY * _testPatternFieldPortion / 2;
                _camera.UpperLeftCornerWorld = new dvec2(initialX, initialY) - offsetWrld.xy;
            }

            // Bottom right corner
            if (!mtWsUnionFieldCuboidWrld.Contains(new dvec3(_camera.LowerRightCornerWorld, 0) + offsetWrld))
            {
                double initialX = wsUnionFieldCuboidWrld.CenterX + wsUnionFieldCuboidWrld.SizeX * _testPatternFieldPortion / 2;
                double initialY = wsUnionFieldCuboidWrld.CenterY - wsUnionFieldCuboidWrld.SizeY * _testPatternFieldPortion / 2;
                _camera.LowerRightCornerWorld = new dvec2(initialX, initialY) - offsetWrld.xy;
            }

            AddCross(
                jobDef,
                blackSquareSizeWrld,
                _camera.UpperLeftCornerWorld.x,
                _camera.UpperLeftCornerWorld.y,
                false);

            AddCross(
                jobDef,
                blackSquareSizeWrld,
                _camera.LowerRightCornerWorld.x,
                _camera.LowerRightCornerWorld.y,
                false);

            // All crosses are collected into the job's metafiles, and the camera is marked dirty.
            AccumulateTilingMetafilesInJob(jobDef);
            _camera.IsDirty = true;
            return true;
        }
    }
}
