using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using GlmSharp;
using Microsoft.Win32;
using Newtonsoft.Json;
using Prism.Events;
using Prism.Mvvm;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Device.Services;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Events;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Common.Services;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.GUI.Main.Views;
using OBNELIN.Marker.GUI.Renderer2D.Services;
using OBNELIN.Marker.GUI.Renderer2D.Views;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using slf4net;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Application = System.Windows.Application;
using Cursor = System.Windows.Input.Cursor;
using Cursors = System.Windows.Input.Cursors;

namespace OBNELIN.Marker.CamerasPlugin.Views {
    /// <summary>
    /// ClickAndTeachViewModel.
    /// </summary>
    public partial class ClickAndTeachViewModel : BindableBase {

        #region Private Methods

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
            // selected is lazy and is filtered again for each OfType call.
            var selectedElementHolders = selected.OfType<JobElementHolderViewModel>().ToList();
            var selectedLayers = selected.OfType<LayerViewModel>().ToList();
            var selectedPaths = selected.OfType<PathViewModel>().ToList();
            var selectedCommands = selected.OfType<MetafileCommandViewModel>().ToList();
            // Entries are added per item type in this order. Later loops skip pairs already
            // present, so a path selected on several levels appears once per holder.
            foreach (var vmPath in selectedPaths) {
                // The casts expect the tree path, then layer, then element holder. Any other
                // parent type throws InvalidCastException.
                var holder = (JobElementHolderViewModel)((LayerViewModel)vmPath.Parent).Parent;
                result.Add((vmPath.Item.VectorGraphicElement, holder.JobElementHolder));
            }
            foreach (var vmPath in selectedCommands) {
                var path = (PathViewModel)vmPath.Parent;
                var holder = (JobElementHolderViewModel)((LayerViewModel)path.Parent).Parent;
                var pathElement = path.Item.VectorGraphicElement;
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
            int i = 0;
            for (; i < lineCmd.Points.Count; i++) {
                lineCmd.Points[i] = Utils.TransformPoint(lineCmd.Points[i], trafo, true);
            }
            // The segment start is stored apart from Points and needs its own transformation.
            var start = Utils.TransformPoint(lineCmd.SegmentEndPointPair.Item1, trafo, true);
            // Points must not be empty. i ends at Points.Count, so Points[i - 1] is the last
            // transformed point, and it becomes the segment end.
            lineCmd.SegmentEndPointPair = (start, lineCmd.Points[i - 1]);
        }
        /// <summary>
        /// adds points to the given polyline command if the distance is small compared to the field width
        /// </summary>
        /// <param name="lineCmd"></param>
        private void AddPoints(PolyLineMetafileCommand lineCmd) {
            bool finished = false;
            var start = lineCmd.SegmentEndPointPair.Item1;
            while (!finished) {
                var pnts = new List<dvec3>(lineCmd.Points);
                // The segment start is not in Points, so it is put first to check the gap to the
                // first point as well.
                pnts.Insert(0, start);
                var prev = pnts[0];
                bool added = false;
                for (int j = 1; j < pnts.Count; j++) {
                    var pnt = pnts[j];
                    var dist = (prev - pnt).Length;
                    var f = (_camera.CorrectedWaveLengthScaleFactor.x + _camera.CorrectedWaveLengthScaleFactor.y) / 2;
                    prev = pnt;
                    // The threshold is the field height divided by the mean scale factor. Height
                    // 20 with factors 1.2 and 1.3 gives 20 / 1.25 = 16, so any gap above 16
                    // triggers a doubling.
                    if (dist > _camera.FieldHeightWorld / f) {
                        // After a doubling, the list is rebuilt and the scan restarts from the
                        // segment start until no gap exceeds the threshold.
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
            int count = 0;
            // Expected array order: view model, picked world point, tile points, isFirstImage,
            // isSelection, scanTask, keepBacgroundImage.
            var _pars = (object[])pars;
            var vm = (ClickAndTeachViewModel)_pars[0];
            vm._isTilingInProgress = true;
            var pointWrld = (dvec3)_pars[1];
            var points = (List<dvec3>)_pars[2];
            var isFirstImage = (bool)_pars[3];
            var isSelection = (bool)_pars[4];
            var scanTask = (bool)_pars[5];
            var keepBacgroundImage = (bool)_pars[6];
            var detectSelection = vm.GetUsedScanController(vm._camera);
            int oldClearingMode = vm._clearingMode;
            var streaming = vm._camera.IsStreaming;
            var edgeLength = 5.0; // mm
            dvec3? selectionPosition = null;

            // measure time
            var stop = new System.Diagnostics.Stopwatch();
            bool doStop = false;
            stop.Start();

            vm._camera.StartStreaming();

            vm._isTilingInProgress = true;
            vm._isPickingInProgress = true;
            vm._isTilingToStop = false;
            // Forced to 1 for the whole run and restored to oldClearingMode afterward.
            vm._clearingMode = 1;
            vm._isPickingEnabled = false;
            vm._eventAggregator?.GetEvent<ClickAndTeachTilingOrCalibratingEvent>().Publish(true);
            vm.MaxProgressValue = points.Count;
            Application.Current?.Dispatcher.Invoke(new Action(() => {
                vm.ProgressValue = 0;
            }));
            vm.GetFieldAndProcessTrafo(out var transFieldWrld, out var transProcessWrld, out var transFieldTotal);
            vm._savedPictureNo = 0; // start at 0 for picture file numbering
            foreach (var point in points) {
                // Only the very first tile clears, and only when the clearing mode was 0 before
                // tiling.
                var isfirst = oldClearingMode == 0 && count == 0;
                //check if the selected point is intended as the selection
                var diffx = Math.Abs(Math.Abs(point.x) - Math.Abs(pointWrld.x));
                var diffy = Math.Abs(Math.Abs(point.y) - Math.Abs(pointWrld.y));
                var detectSlctn = isSelection && diffx < edgeLength && diffy < edgeLength;
                if (detectSlctn) {
                    selectionPosition = point;
                    // Without scanTask, the selection tile is not taken in the loop. It may be
                    // taken after the loop instead.
                    if (scanTask) {
                        // this is used if a detection is needed for the selected part
                        doStop = vm.PickPictureMat(detectSelection, transProcessWrld, point, isFirstImage, detectSlctn, isfirst, scanTask, keepBacgroundImage);
                    }
                } else {
                    doStop = vm.PickPictureMat(detectSelection, transProcessWrld, point, isFirstImage, detectSlctn, isfirst, scanTask, keepBacgroundImage);
                }
                // A false result is only logged, and tiling goes on with the next point.
                if (doStop == false) {
                    vm._logger.Info(string.Concat(new string[] { "Click&Teach: PickingThread(): taking picture at (", point.x.ToString(), ", ", point.y.ToString(), ") failed! IsStreaming: ", vm._camera.IsStreaming.ToString() }));
                }
                // Checked after the picture, so the tile taken when a stop is requested still
                // completes but is not counted.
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
                // Retaken without detection and without keeping the background.
                if (vm.CheckOnInsideIntersectedField(posSel)) {
                    vm.PickPictureMat(detectSelection, transProcessWrld, selectionPosition.Value, isFirstImage, true, singlePicture, false, false);
                }
            }

            // Built once after all tiles, not per tile.
            vm._camera.TransformedScanFieldImage = vm._camera.TransformScanFieldImage();

            Application.Current?.Dispatcher.BeginInvoke(new Action(() => {
                vm.SetCanvasBackground(pointWrld.xy);
            }));

            vm._isPickingEnabled = true;
            vm._clearingMode = oldClearingMode;
            vm.IsTilingInProgress = false;
            vm._isPickingInProgress = false;
            vm._eventAggregator?.GetEvent<ClickAndTeachTilingOrCalibratingEvent>().Publish(false);

            // Streaming is stopped whether or not it was on before the run.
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
            if (_camera?.TransformedScanFieldImage != null) {
                //clear transformed image
                var width = _camera.TransformedScanFieldImage.Width;
                var height = _camera.TransformedScanFieldImage.Height;
                _camera.TransformedScanFieldImage.Dispose();
                // Same size as before, filled black. The channel count comes from
                // _numberOfChannels, not from the old image.
                _camera.TransformedScanFieldImage = new Mat(height, width, DepthType.Cv8U, _numberOfChannels);
                if (_camera.TransformedScanFieldImage.NumberOfChannels == 3) {
                    _camera.TransformedScanFieldImage.SetTo(new MCvScalar(0, 0, 0));
                } else {
                    _camera.TransformedScanFieldImage.SetTo(new MCvScalar(0));
                }
                // Without a previous scan field image, the size of the transformed image is used.
                if (_camera.ScanFieldImage != null) {
                    width = _camera.ScanFieldImage.Width;
                    height = _camera.ScanFieldImage.Height;
                    _camera.ScanFieldImage.Dispose();
                }
                _camera.ScanFieldImage = new Mat(height, width, DepthType.Cv8U, _numberOfChannels);
                if (_camera.ScanFieldImage.NumberOfChannels == 4) {
                    // Four channels get alpha 255, so the cleared background is opaque black.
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
            var initialFileName = _jobDefinitionService.ActiveJobDefinition.Label;
            var resultPath = SaveMat(_camera.ScanFieldImage, "Save workspace background", initialFileName, false);
            if (string.IsNullOrEmpty(resultPath)) {
                return;
            }
            var ext = Path.GetExtension(resultPath);
            var name = Path.GetFileNameWithoutExtension(resultPath);
            var directory = Path.GetDirectoryName(resultPath);
            // part.png gives part_transformed.png in the same folder. It is written without a
            // dialog.
            var newFileName = directory + $@"\{name}_transformed{ext}";
            SaveMat(_camera.TransformedScanFieldImage, newFileName, false);
            // Only reached when the first dialog was confirmed.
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
            var config = _markerAPI.ConfigurationManager.LoadConfiguration<GuiConfiguration>("Gui", ConfigurationLevel.User, null, true) ?? new GuiConfiguration();
            var initialDirectory = string.IsNullOrEmpty(config.LastUsedJobPath) ? "" : config.LastUsedJobPath;
            var filter = "Portable Network Graphic|*.png|";
            filter += "Bitmap|*.bmp|";
            filter += "Joint Photographic Experts Group|*.jpg|";
            filter += "Tagged Image File Format|*.tif|";
            filter += "Graphics Interchange Format|*.gif|";
            // A stored path that no longer exists falls back to an empty initial directory.
            if (!Directory.Exists(initialDirectory)) {
                initialDirectory = "";
            }
            var filePath = _dialogService.ShowSaveFileDialog(dialogTitle, initialFileName, ".png", initialDirectory, filter);
            // A cancelled dialog returns null, and nothing is written.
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
                    // The live view takes its DPI from the camera field and DownscaleFactor
                    // instead of the scan head field, with the same 25400 conversion.
                    res = (float)(_camera.FieldWidthPixel * _camera.DownscaleFactor * 2.54 * 10000 / _camera.FieldWidthWorld);
                } else {
                    // Resolution in dots per inch from pixels per world unit. 2.54 * 10000 is
                    // 25400 world units per inch, so 2000 pixels over a field of 50000 gives 1016
                    // dpi.
                    res = (float)(_camera.ScanFieldImage.Width * 2.54 * 10000 / _camera.ScanHead.FieldSize.x);
                }
                bitmap.SetResolution(res, res);
                var format = GetImageFormatFromFileName(filePath);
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
            var extension = Path.GetExtension(filePath);
            // Matching is case-sensitive. .JPG, .jpeg or any other extension is written as PNG.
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
            // Unchanged keeps the channel count and depth of the file, including alpha.
            _camera.ScanFieldImage = CvInvoke.Imread(_settings.LastUsedBackgroundFile, ImreadModes.Unchanged);
            _camera.TransformedScanFieldImage = CheckOnMaxPixelSizeAndTransformScanFieldImage();
            SetCanvasBackground(null);
        }

        /// <summary>
        /// zoom to the image 
        /// </summary>
        internal void ZoomToTiles() {
            DoZoomToTiles((PickingModeEnum)PickingMode);
        }

        /// <summary>
        /// zooms to the camera tiles,
        /// performs zoom on different cases
        /// </summary>
        /// <param name="pickingMode"></param>
        private void DoZoomToTiles(PickingModeEnum pickingMode) {
            dvec3 center = GetPointInScanfield(_camera.ScanHeadPosition, true);
            var sizeX = _camera.FieldWidthWorld;
            var sizeY = _camera.FieldHeightWorld;
            switch (pickingMode) {
                case PickingModeEnum.Size3x3:
                    // A 20 x 20 camera field zooms to 60 x 60 around the scan head position.
                    sizeX *= 3;
                    sizeY *= 3;
                    break;
                case PickingModeEnum.Size5x5:
                    sizeX *= 5;
                    sizeY *= 5;
                    break;
                case PickingModeEnum.Size10x10:
                    // Fixed sizes in world units, not multiples of the camera field.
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
                    // With nothing selected, the view stays as it is.
                    if (items.Count <= 0) {
                        return;
                    }
                    var cube = new Cuboid();
                    for (int i = 0; i < items.Count; i++) {
                        var cmp = items[i].JobElementHolder.GetBoundingBox(true);
                        if (i == 0) {
                            // Seeds the box with the first item, so the union does not start from
                            // a default cuboid.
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
            // A center of 100 with a width of 60 gives a rectangle from 70 to 130.
            var x0 = center.x - sizeX / 2D;
            var y0 = center.y - sizeY / 2D;
            var rect = new Rect(x0, y0, sizeX, sizeY);
            _eventAggregator.GetEvent<ZoomToRectangleEvent>().Publish(rect);
        }

        /// <summary>
        /// loads tiles
        /// </summary>
        private void LoadTiles() {
            var config = _markerAPI.ConfigurationManager.LoadConfiguration<GuiConfiguration>("Gui", ConfigurationLevel.User, null, true) ?? new GuiConfiguration();
            var initialDirectory = config.LastUsedJobPath;
            var initialFileName = !string.IsNullOrEmpty(_settings.LastUsedBackgroundFile) ? Path.GetFileName(_settings.LastUsedBackgroundFile) : string.Empty;
            var filter = "Portable Network Graphic|*.png|";
            filter += "Bitmap|*.bmp|";
            filter += "Joint Photographic Experts Group|*.jpg|";
            filter += "Tagged Image File Format|*.tif|";
            // Same formats as saving, except GIF.
            var filePath = _dialogService.ShowOpenFileDialog("Load workspace background", initialFileName, ".png", initialDirectory, filter, false, false).FirstOrDefault();
            if (string.IsNullOrWhiteSpace(filePath)) {
                return;
            }

            _camera.ScanFieldImage = CvInvoke.Imread(filePath, ImreadModes.Unchanged);
            _camera.TransformedScanFieldImage = CheckOnMaxPixelSizeAndTransformScanFieldImage();
            SetCanvasBackground(null);
            // The setting changes only after an image has been read.
            _settings.LastUsedBackgroundFile = filePath;
            SaveSettings();
            IsLoadLastUsedTilesEnabled = true;
        }

        /// <summary>
        /// save the Live view
        /// </summary>
        private void SaveLiveView() {
            Mat mat = _camera.TakePictureMat(_areCrossHairsChecked, _crossHairsSize * 1000, _crossHairsThickness, _crossHairsColor, 1d);
            _ = SaveMat(mat, "Save life view", "LiveView", true);
        }

        /// <summary>
        /// starts and stops preview
        /// </summary>
        private void StartStopPreview() {
            var scancontroller = GetUsedScanController(_camera);
            // Without a controller or a connected camera, the checkbox is reset and nothing
            // starts.
            if (scancontroller == null || !((BasePluginCamera)Camera).IsConnected)
            {
                IsPreviewChecked = false;
                return;
            }
            // A second call while running toggles the preview off. The states are restored in
            // ResetDataAfterPreviewIsDone, not here.
            if (_isPreviewInProgress) {
                _eventAggregator.GetEvent<TogglePreviewEvent>().Publish(true);
                IsPreviewEnabled = false;
                return;
            }
            // A preview that is already running is toggled off first, before the patched one is
            // started.
            if (_markingViewModel.PreviewToggled) {
                _eventAggregator.GetEvent<TogglePreviewEvent>().Publish(true);
            }
            // The previous states are stored before they are forced on, so the reset after preview
            // can restore them.
            _oldIsLiveViewOn = IsLiveImageChecked;
            _oldAreCrossHairsChecked = AreCrossHairsChecked;
            _oldPreviewSpeed = _markingViewModel.PreviewSlider;
            if (!IsLiveImageChecked) {
                StartStopLiveImage();
            }
            if (!AreCrossHairsChecked) {
                AreCrossHairsChecked = true;
            }
            // The slider holds the natural log of the speed in thousands. PreviewSpeed 1000 gives
            // 0, and 2718 gives about 1.
            _markingViewModel.PreviewSlider = Math.Log(PreviewSpeed / 1000.0);
            // Must run before the preview is toggled on below, so the preview starts with the
            // wavelength-corrected scale.
            PatchProcessTransformation();
            _markingViewModel.PreviewEnabled = true;
            _eventAggregator.GetEvent<TogglePreviewEvent>().Publish(true);
            _isPreviewInProgress = true;
        }

        /// <summary>
        /// patches the process transformation to the preview
        /// </summary>
        private void PatchProcessTransformation() {
            var devController = GetUsedScanController(_camera);
            if (devController == null) {
                return;
            }
            var oldProcessTrafo = devController.GetProcessTransformation();
            // The translation column of the matrix, kept for the restore after preview.
            _oldProcessTrafoOffset = oldProcessTrafo.Column3.xyz;
            dvec2 oldProcessTrafoScale = default;
            double oldRotation = default;
            Utils.GetScaleAbsRotation(oldProcessTrafo, ref oldProcessTrafoScale, ref oldRotation);
            // Only the scale is corrected; offset and rotation pass through. Scale (1, 1) with
            // factor (1.02, 0.98) becomes (1.02, 0.98, 1).
            var trafoScale = new dvec3(oldProcessTrafoScale * _camera.CorrectedWaveLengthScaleFactor, 1);
            _oldProcessTrafoScale = new dvec3(oldProcessTrafoScale, 1);
            _eventAggregator.GetEvent<SetProcessTransformationEvent>().Publish((_oldProcessTrafoOffset, trafoScale, oldRotation));
        }

        /// <summary>
        /// is executed after the preview is done.
        /// </summary>
        private void ResetDataAfterPreviewIsDone() {
            // Unchecked even when no preview was started here.
            IsPreviewChecked = false;
            if (!_isPreviewInProgress) {
                return;
            }
            if (!_oldIsLiveViewOn) {
                StartStopLiveImage();
            }
            AreCrossHairsChecked = _oldAreCrossHairsChecked;
            // Must be read before the slider is set back below, or the speed chosen during preview
            // is lost. This inverts the log scale, so a slider of 0 gives 1000.
            PreviewSpeed = Math.Exp(_markingViewModel.PreviewSlider) * 1000.0;
            SaveSettings();
            _markingViewModel.PreviewSlider = _oldPreviewSpeed;
            _isPreviewInProgress = false;
            // Sends back the offset and scale captured by PatchProcessTransformation.
            _eventAggregator.GetEvent<SetProcessTransformationEvent>().Publish((_oldProcessTrafoOffset, _oldProcessTrafoScale, _oldProcessTrafoRotation));
        }
        #endregion
    }
}
