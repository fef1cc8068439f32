using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using GlmSharp;
using Microsoft.WindowsAPICodePack.Dialogs;
using Newtonsoft.Json;
using Prism;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using OBNELIN.Marker.CamerasPlugin.Commands.CalibrateCamera;
using OBNELIN.Marker.CamerasPlugin.Views.ClickAndTeach;
using OBNELIN.Marker.CamerasPlugin.Views.FieldCalibration;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.Camera;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Device.ScanHead;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Controls.FileDialog;
using OBNELIN.Marker.GUI.Common.Events;
using OBNELIN.Marker.GUI.Common.Events.Enums;
using OBNELIN.Marker.GUI.Common.Events.ViewController;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Common.Interfaces;
using OBNELIN.Marker.GUI.Common.Properties;
using OBNELIN.Marker.GUI.Common.Services;
using OBNELIN.Marker.GUI.Common.Services.Settings;
using OBNELIN.Marker.GUI.Common.Utils;
using OBNELIN.Marker.GUI.Common.Views;
using OBNELIN.Marker.GUI.Common.Views.RegionNames;
using OBNELIN.Marker.GUI.Renderer2D.Events;
using OBNELIN.Marker.GUI.Renderer2D.Interfaces;
using OBNELIN.Marker.GUI.Renderer2D.Services;
using OBNELIN.Marker.GUI.StatusBar;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.Renderer2D.Events.EventArgs;
using OBNELIN.Marker.Plugin.Renderer2D.Services;
using OBNELIN.Marker.Plugin.Toolbar;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Shared;
using SkiaSharp;
using slf4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;

using SkiaSharp.Views.WPF;
using Telerik.Windows.Controls;

namespace OBNELIN.Marker.CamerasPlugin.Views
{
    public partial class ClickAndTeachViewModel : BindableBase
    {
        #region Calculations



        private (int neededRows, int neededCols) CalcNeededRowAndColNum(double widthWrld, double heightWrld, bool isTileAll)
        {
            // Without a scan controller or camera the grid is empty. GetUsedScanController has
            // already shown a dialog by the time it returns null here.
            if (GetUsedScanController(_camera) == null || _camera == null)
            {
                return (0, 0);
            }

            dmat4 fieldAndProcessTrafo, processTrafo, fieldTrafo;
            GetFieldAndProcessTrafo(out processTrafo, out fieldTrafo, out fieldAndProcessTrafo);

            dvec2 galvoWldSize = new dvec2();
            double galvoWldRtt = 0;
            Utils.GetScaleAbsRotation(fieldAndProcessTrafo, ref galvoWldSize, ref galvoWldRtt);
            double rottAngle = -galvoWldRtt;

            double corrFctrX = isTileAll ? 1d : _camera.CorrectedWaveLengthScaleFactor.x;
            double corrFctrY = isTileAll ? 1d : _camera.CorrectedWaveLengthScaleFactor.y;

            // Each extent is scaled by the field and process transformation, the overlap factor
            // and, except when tiling everything, the camera's wavelength correction. Example:
            // width 10, scale 1, overlap 1.2 and correction 1 give 12.
            double widthNeededWithOvl = widthWrld * galvoWldSize.x * _overlappingFactor * corrFctrX;
            double heightNeededWithOvl = heightWrld * galvoWldSize.y * _overlappingFactor * corrFctrY;
            double fieldWidthWorld = _camera.FieldWidthWorld;
            double fieldHeightWorld = _camera.FieldHeightWorld;

            // The absolute sine grows the needed extent so that a rotated area is still covered.
            // Example: 12 wide at 30° becomes 12 + 12 × 0.5 = 18, and over a field 5 wide that is
            // Ceiling(3.6) = 4 columns.
            double sinRotAngle = Math.Abs(Math.Sin(rottAngle));
            // At exactly a quarter turn, where |sin| is 1, no extra extent is added.
            bool isRotation = sinRotAngle < 1;

            double widthExpanded = widthNeededWithOvl + (isRotation ? (widthNeededWithOvl * sinRotAngle) : 0);
            int neededRows = (int)Math.Ceiling((heightNeededWithOvl + (isRotation ? (heightNeededWithOvl * sinRotAngle) : 0)) / fieldHeightWorld);
            int neededCols = (int)Math.Ceiling((widthExpanded) / fieldWidthWorld);

            // Even counts are raised by one so that the grid always has a middle row and column.
            // Example: 4 columns become 5.
            int neededRowsUnpair = neededRows % 2 == 0 ? neededRows + 1 : neededRows;
            int neededColsUnpair = neededCols % 2 == 0 ? neededCols + 1 : neededCols;

            return (neededRowsUnpair, neededColsUnpair);
        }

        #endregion

        #region Tiling

        private bool StartPickingThread(object parameters)
        {
            // Only one tiling run is allowed at a time.
            if (_isTilingInProgress)
            {
                _logger.Warn("Click&Teach: StartPickingThread(): Tiling already running => abort.");
                return false;
            }

            if (!CheckOnMaxPixelSize())
            {
                return false;
            }

            // Live streaming is stopped before the picking thread starts and is remembered for a
            // later restart.
            _isLiveImageToRestart = _camera.IsStreaming;
            if (_camera.IsStreaming)
            {
                StartStopLiveImage();
            }

            _pickingThread = new Thread(PickingThread);
            _pickingThread.Start(parameters);


            return _pickingThread != null;
        }

        internal void OnMouseClicked(dvec3 pickedPointWrld)
        {
            // These checks come before the size calculation, which dereferences ScanHead.
            if (_camera == null || _camera.ScanHead == null || PickingMode == 9
                || PickingMode == (int)Tiling.PickingMode.PickingDeactivated || _isTilingInProgress)
            {
                return;
            }

            if (!CalcCanvasOrScanFieldSizeInWrldAndPxl(false, false, out var xRangeWrld, out var yRangeWrld, out var sizeWrld, out var sizePxl))
            { return; }

            // The range test is done in world coordinates, before the shift into the scan field.
            bool isExcluded = pickedPointWrld.x < xRangeWrld.x || pickedPointWrld.x > xRangeWrld.y;
            isExcluded |= pickedPointWrld.y < yRangeWrld.x || pickedPointWrld.y > yRangeWrld.y;

            if (PickingMode == (int)Tiling.PickingMode.PickingDeactivated || !_camera.IsConnected
                || IsCalibrationInProgress || isExcluded || _camera == null || !_isPickingEnabled || !_camera.IsCalibrated)
            {
                return;
            }

            // The world point is stored before GetPointInScanfield shifts it.
            Camera.LastPickedPointWorld = pickedPointWrld;
            pickedPointWrld = GetPointInScanfield(pickedPointWrld, false);

            if (PickingMode == (int)Tiling.PickingMode.SingleTile)
            {
                PickSingleTile(pickedPointWrld);
            }
            else
            {
                PickSeveralTiles(pickedPointWrld);
            }
        }

        #region Calculation of canvas and scanfield size

        /// <summary>
        /// The API and scan-field path always returns true and is centred on the origin. The
        /// workspace path returns the success of the cuboid calculation, which OnMouseClicked
        /// treats as a reason to ignore the click.
        /// </summary>
        private bool CalcCanvasOrScanFieldSizeInWrldAndPxl(bool isCalibration, bool useScanField, out dvec2 xRangeWrld, out dvec2 yRangeWrld, out dvec2 sizeWrld, out dvec2 sizePxl)
        {
            bool shrunkenCanvas = true;

            if (_isUsedByAPI || useScanField)
            {
                double width = _camera.ScanHead.FieldSize.x / 2;
                double height = _camera.ScanHead.FieldSize.y / 2;
                xRangeWrld = new dvec2(-width, width);
                yRangeWrld = new dvec2(-height, height);
                sizeWrld = _camera.ScanHead.FieldSize.xy;

                // Downscale multiplies the pixel count. Example: field 100, pixel width 0.05 and
                // downscale 0.5 give 1000 px.
                double widthPxl = sizeWrld.x / _camera.PixelWidthWorld * _camera.DownscaleFactor;
                double heightPxl = sizeWrld.y / _camera.PixelWidthWorld * _camera.DownscaleFactor;

                sizePxl = new dvec2(widthPxl, heightPxl);
            }
            else
            {
                WorkspaceConfiguration? wrkSpcCnfg = GetWorkspaceConfiguration();

                shrunkenCanvas = CalcUnifiedAndIntersectedCuboidsWrld(wrkSpcCnfg, out Cuboid canvasCuboidWrld, out Cuboid unifiedCuboidWrld, out Cuboid? intersectedCuboidWrld, out Cuboid? tileCuboidWrld);
                xRangeWrld = new dvec2(canvasCuboidWrld.MinMinMin.x, canvasCuboidWrld.MaxMaxMax.x);
                yRangeWrld = new dvec2(canvasCuboidWrld.MinMinMin.y, canvasCuboidWrld.MaxMaxMax.y);
                sizeWrld = new dvec2(canvasCuboidWrld.SizeX, canvasCuboidWrld.SizeY);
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

        private WorkspaceConfiguration? GetWorkspaceConfiguration()
        {
            WorkspaceConfiguration? wrkSpcCnfg = null;
            if (_isUsedByGUI)
            {
                JobDefinition jd = _jobDefinitionService.ActiveJobDefinition;
                // Matches the active job's workspace configuration by name. The result is null
                // outside the GUI or when no name matches.
                wrkSpcCnfg = _markerAPI.ConfigurationManager.LoadConfiguration<List<WorkspaceConfiguration>>(nameof(WorkspaceConfiguration), ConfigurationLevel.User, null, true).FirstOrDefault(x => x.Name == jd.WorkspaceConfiguration);
            }

            return wrkSpcCnfg;
        }

        /// <summary>
        /// Returns false when the camera's scan head is not matched to an enabled controller in the
        /// configuration. The out cuboids are still filled, from fallback values.
        /// </summary>
        private bool CalcUnifiedAndIntersectedCuboidsWrld(WorkspaceConfiguration? wrkSpcCnfg, out Cuboid canvasCuboidWrld, out Cuboid unifiedCuboidWrld, out Cuboid? intersectedCuboidWrld, out Cuboid tileCuboidWrld)
        {
            JobDefinition? jd = _isUsedByGUI ? _jobDefinitionService.ActiveJobDefinition : null;
            dvec3 workspaceSize = jd == null ? _camera.ScanHead.FieldSize : jd.Workspace;
            bool success = true;
            canvasCuboidWrld = unifiedCuboidWrld = null;
            intersectedCuboidWrld = null;
            // Without a configuration, c is the job workspace (or the scan field outside the GUI)
            // and f is the scan field. When each has a corner inside the other, the later check
            // wins, so c becomes the canvas and f the tile region.
            if (wrkSpcCnfg == null)
            {
                Cuboid c = new Cuboid(dvec3.Zero, workspaceSize);
                tileCuboidWrld = c;
                Cuboid f = new Cuboid(dvec3.Zero, _camera.ScanHead.FieldSize);
                canvasCuboidWrld = unifiedCuboidWrld = intersectedCuboidWrld = tileCuboidWrld = c;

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
                Cuboid workspaceCuboidWrld = new Cuboid(wrkSpcCnfg.Workspace.Offset, wrkSpcCnfg.Workspace.Size);
                tileCuboidWrld = workspaceCuboidWrld;

                BaseScanController? scanController = GetUsedScanController(_camera);

                Cuboid? actScanctrlWrld = null;
                unifiedCuboidWrld = new Cuboid();
                intersectedCuboidWrld = null;

                foreach (var scSettings in wrkSpcCnfg.ScanControllers.Where(x => x.IsEnabled))
                {
                    dvec3 sfWhl = scSettings.FieldSize;
                    // In STANDALONE mode controller offsets are ignored, so every field sits at
                    // the origin.
                    dvec3 wcOffst = wrkSpcCnfg.MultiHeadMode == MultiHeadMode.STANDALONE ? dvec3.Zero : scSettings.Offset;

                    dvec3 ctrlCntrWrld = wcOffst;
                    // The controller cuboid is centred on its offset. Example: offset (100,0,0)
                    // with field (200,200,50) starts at (0,-100,-25).
                    dvec3 p0 = ctrlCntrWrld - sfWhl / 2;
                    Cuboid controllerCuboidWrld = new Cuboid(p0.x, p0.y, p0.z, sfWhl.x, sfWhl.y, sfWhl.z);

                    unifiedCuboidWrld = unifiedCuboidWrld.UnionWith(controllerCuboidWrld);
                    // The first enabled controller seeds the intersection, and each later one can
                    // only shrink it.
                    intersectedCuboidWrld = intersectedCuboidWrld == null ? new Cuboid(controllerCuboidWrld) : intersectedCuboidWrld.IntersectWith(controllerCuboidWrld);

                    // Controllers are matched to settings by ShortLabel against the settings name.
                    if (scanController != null && scanController.PluginMetadata.ShortLabel == scSettings.Name)
                    {
                        actScanctrlWrld = controllerCuboidWrld;
                    }
                }

                // A scan head with no matching enabled controller falls back to its own field at
                // the origin so the intersections below still have a cuboid. The dialog appears
                // only when a controller exists, because the no-controller case was already
                // reported.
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

                // For modes above JOINED, the canvas is the controller fields together with the
                // workspace.
                canvasCuboidWrld = unifiedCuboidWrld.UnionWith(workspaceCuboidWrld);
                switch (wrkSpcCnfg.MultiHeadMode)
                {
                    // When both checks hold, the second overrides the canvas and tile region set
                    // by the first.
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
                    case MultiHeadMode.JOINED:
                        canvasCuboidWrld = unifiedCuboidWrld;
                        // JOINED tiles over a job-workspace-sized area centred on the region that
                        // all the fields share.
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
        /// For calibration, the canvas keeps the world aspect ratio and matches one camera field
        /// dimension. Example: canvas 200×100 has ratio 2, camera 1000×800 has ratio 1.25, so y =
        /// 800 and x = 1600.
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
                if (wrkSpcCnfg == null)
                {
                    sizePxl.x = canvasCuboidWrld.SizeX / _camera.PixelWidthWorld * _camera.DownscaleFactor;
                    sizePxl.y = canvasCuboidWrld.SizeY / _camera.PixelHeightWorld * _camera.DownscaleFactor;
                }
                else
                {
                    List<BasePluginCamera> allUsedCams = GetAllCamerasUsedInWorkspace(wrkSpcCnfg);
                    // Guards the Min below, which throws on an empty sequence.
                    if (allUsedCams.Count == 0)
                    {
                        sizePxl.x = canvasCuboidWrld.SizeX / _camera.PixelWidthWorld * _camera.DownscaleFactor;
                        sizePxl.y = canvasCuboidWrld.SizeY / _camera.PixelHeightWorld * _camera.DownscaleFactor;
                    }
                    else
                    {
                        // The smallest world size per effective pixel across all cameras gives the
                        // largest canvas, so the finest camera sets the resolution.
                        double pxlWidthDfctr = allUsedCams.Select(x => x.PixelWidthWorld / x.DownscaleFactor).ToList().Min();
                        double pxlHeightDfctr = allUsedCams.Select(x => x.PixelHeightWorld / x.DownscaleFactor).ToList().Min();

                        sizePxl.x = canvasCuboidWrld.SizeX / pxlWidthDfctr;
                        sizePxl.y = canvasCuboidWrld.SizeY / pxlHeightDfctr;
                    }
                }
            };

            return sizePxl;
        }

        private List<BasePluginCamera> GetAllCamerasUsedInWorkspace(WorkspaceConfiguration wrkSpcCnfg)
        {
            List<BasePluginCamera> usedCamers = new List<BasePluginCamera>();
            foreach (var scSettings in wrkSpcCnfg.ScanControllers.Where(x => x.IsEnabled == true))
            {
                // Controllers named in the configuration but absent from the device list are
                // skipped.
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

        private BasePluginCamera? GetScanHeadCamera(BaseScanHead sh)
        {
            // Cameras are matched to the head by ShortLabel, and the first match wins.
            return _markerAPI.DeviceManager.Devices.Where(x => x is BasePluginCamera).Select(x => (BasePluginCamera)x).ToList().
                Where(x => x.ScanHead != null && sh != null && x.ScanHead.PluginMetadata.ShortLabel == sh.PluginMetadata.ShortLabel).ToList().FirstOrDefault();
        }

        private void CreateCanvasIfNecessary(bool isCalibration)
        {
        }

        #endregion

        /// <summary>
        /// inverse adds the head offset back. API use applies no shift.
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

        private dvec3 GetScanHeadOffsetWrld()
        {
            // A null configuration (non-GUI, or no name match) yields a zero offset.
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

            // Disabled controllers are included here, and the first name match is used.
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
        /// Scan heads are matched by reference. The dialog is shown whenever no controller holds
        /// the head, but a null camera returns without one.
        /// </summary>
        private BaseScanController? GetUsedScanController(BasePluginCamera camera)
        {
            if (camera == null)
            {
                return null;
            }

            BaseScanHead sh = camera.ScanHead;
            foreach (var sc in _markerAPI.DeviceManager.Devices.Where(x => x is BaseScanController).Select(x => (BaseScanController)x).ToList())
            {
                foreach (var scanHead in sc.ScanHeads)
                {
                    if (scanHead == sh)
                    {
                        return sc;
                    }
                }
            }

            string title = GUIResources.ClickAndTeachConfigurationError;
            string text = $"{camera.PluginMetadata.ShortLabel}: \n{GUIResources.ClickAndTeachNoScanControllerFound}";

            ShowMessage(title, text);

            return null;
        }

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

            // The dialog result is ignored.
            _dialogService.ShowDialog("GeneralDialog", parameters, x => { });
        }

        private void PickSingleTile(dvec3 pickedPointWrld)
        {
            BaseScanController? sc = GetUsedScanController(_camera);
            if (sc == null || _camera == null)
            {
                return;
            }

            // A single pick starts the live image when it is off and stops it again afterwards.
            bool isLiveImageRunning = _camera.IsStreaming;

            if (!GetFieldAndProcessTrafo(out var processTrafo, out var fieldTrafo, out var fieldAndProcessTrafo)) return;

            // Keyboard modifiers are read only in GUI use.
            bool skipSafetyCheck = !_isUsedByAPI && Keyboard.IsKeyDown(Key.LeftShift);
            bool isPictureToSave = !_isUsedByAPI && Keyboard.IsKeyDown(Key.LeftCtrl);

            if (!isLiveImageRunning)
            {
                StartStopLiveImage();
            }

            // The picked height is always replaced by ZCoordinate.
            pickedPointWrld.z = ZCoordinate;
            PickPictureMat(sc, fieldAndProcessTrafo, pickedPointWrld, false, true, false, skipSafetyCheck, isPictureToSave);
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
        /// When it returns false, the out values keep the identity matrix or only partial results.
        /// The transformations are also stored on the camera.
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
            // The field transformation is multiplied on the left of the process transformation.
            fieldAndProcessTrafo = fieldTrafo * processTrafo;

            return true;
        }

        private bool PickPictureMat(BaseScanController sc, dmat4 fieldAndProcessTrafo, dvec3 pickedPointWrld, bool skipOutOfField, bool isCentralTile, bool forceClear, bool isPictureToSave, bool areCoordinatesToAdd)
        {
            // The single & makes SetMirrorPositions run every time. A failed positioning aborts
            // the pick only when skipOutOfField is set.
            if (!SetMirrorPositions(sc, fieldAndProcessTrafo, pickedPointWrld, out pickedPointWrld) & skipOutOfField)
            {
                return false;
            }

            // A change of downscale factor forces one clear and is then remembered, so tiles at
            // the new factor are not merged into an image built at the previous one.
            if (_camera.DownscaleFactor != _lastUsedImageDownscaleFactor)
            {
                forceClear = true;
                _lastUsedImageDownscaleFactor = _camera.DownscaleFactor;
            }

            Mat tilePicture;
            bool isClearAction = ClearingMode == (int)Tiling.ClearingMode.NoClearing || forceClear;
            // Crosshairs are drawn only in API use and only on the central tile.
            bool areCrossHairsToBeDrawn = _isUsedByAPI ? _areCrossHairsChecked && isCentralTile : false;
            tilePicture = _camera.TakePictureAndPutItIntoScanFieldImage(areCrossHairsToBeDrawn, _crossHairsSize, _crossHairsThickness, _crossHairsColor, pickedPointWrld, isClearAction, 0d);

            if (tilePicture == null)
            {
                return false;
            }

            if (isPictureToSave)
            {
                // Each saved tile gets the next four-digit number, with the truncated picked
                // coordinates appended on request. Example: pic_0007(120,-35).png.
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
        #endregion
    }
}
