/*
 * Drives the click and teach camera view: a periodic tick refreshes the camera list, the enabled
 * states of the live view, tiling and preview buttons, and the live picture, while camera
 * calibration commands start capture-based calibration steps. HandleUpdatePreview runs the tick;
 * it calls UpdateCamerasList first, so the Camera checks after it see any camera switch made on
 * that tick. Every calibration step first captures one picture through CreateScanJobAndExecute.
 * That method moves the scan head, grabs a frame and places it on the canvas, after which the step
 * publishes its guide lines. Each step sets an in-progress flag, and SetCalibrationFinished clears
 * every set flag and reports its finished event. Shared state is kept in fields such as _camera,
 * the in-progress flags and the saved pixel sizes.
 */
using GlmSharp;
using OBNELIN.Marker.ClickAndTeachPlugin.JobElements;
using Prism.Events;
using Prism.Mvvm;
using OBNELIN.Marker.CamerasPlugin;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.Camera;
using OBNELIN.Marker.GUI.Common.Properties;
using OBNELIN.Marker.GUI.Common.Services;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.GUI.Main.Views;
using OBNELIN.Marker.VectorGraphicElement;
using Telerik.Windows.Controls;

using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Plugin;

using slf4net;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Rect = System.Windows.Rect;

namespace OBNELIN.Marker.ClickAndTeachPlugin
{
    /// <summary>
    /// ViewModel for the click and teach plugin.
    /// </summary>
    public partial class ClickAndTeachViewModel : BindableBase, IClickAndTeachSelectionModeChanged
    {
        internal void EnableOrDisableExecutionButton(bool isToEnable)
        {
            // Other views subscribed to this event enable or disable their execution button; this
            // method only publishes the flag.
            _eventAggregator.GetEvent<EnableOrDisableExecutionButtonEvent>().Publish(isToEnable);
        }

        internal void AbortJob()
        {
            // BeginInvoke queues MenuToggledAbort on the UI dispatcher and returns at once, so the
            // abort has not run yet when this method returns. If the dispatcher is null, nothing
            // is queued.
            Application.Current.Dispatcher?.BeginInvoke(new Action(MenuToggledAbort));
        }

        /// <summary>
        /// Checks whether the active workspace meets the click and teach requirements.
        /// </summary>
        internal bool CheckWorkspaceOnScanController()
        {
            // The four cuboids from the requirement check are discarded; only the pass or fail
            // result is returned.
            WorkspaceConfiguration workspace = GetActiveWorkspace();
            return CheckIfWorkspaceMeetsCAndTRequirements(workspace,
                out Cuboid _, out Cuboid _, out Cuboid _, out Cuboid _);
        }

        /// <summary>
        /// Routes each calibration command raised by a camera plugin to its step. The commands that
        /// carry extra data cast the event args to a derived type, so they need a sender that
        /// passes that derived args type. Unlisted commands fall to default and are ignored.
        /// </summary>
        private void HandleCalibrationEventHandler(object sender, BasePluginCamera.HandleCalibrationEventArgs e)
        {
            switch (e.Command)
            {
                // The emulator's settings show its source picture as the background.
                case BasePluginCamera.CalibrationCommands.ShowEmulatorSourceImage:
                // ShowEmulatorSourceImage has no case body of its own and runs the same
                // StartTiling path as TileAll.
                case BasePluginCamera.CalibrationCommands.TileAll:
                    StartTiling();
                    break;
                case BasePluginCamera.CalibrationCommands.ResolutionCalibration:
                    StartResolutionCalibration();
                    break;
                case BasePluginCamera.CalibrationCommands.CenterCalibration:
                    StartCenterCalibration();
                    break;
                case BasePluginCamera.CalibrationCommands.WaveLengthCalibration:
                    StartWaveLengthCalibration(((BasePluginCamera.HandleWavelengthCalibrationEventArgs)e).IsPartOne);
                    break;
                case BasePluginCamera.CalibrationCommands.AbortCalibration:
                    AbortCalibration(true, true);
                    break;
                case BasePluginCamera.CalibrationCommands.CalibrationFinished:
                    SetCalibrationFinished();
                    break;
                case BasePluginCamera.CalibrationCommands.CreateCalibrationJob:
                    CreateCalibrationJob(((BasePluginCamera.CreateJobCalibrationEventArgs)e).IsRectificationJob);
                    break;
                case BasePluginCamera.CalibrationCommands.StartAutoCalibration:
                    StartAutoCalibration(null, false);
                    break;
                case BasePluginCamera.CalibrationCommands.RestoreCalibrationState:
                    RestoreCalibrationState();
                    break;
                case BasePluginCamera.CalibrationCommands.StartRectificationCalibration:
                    StartRectificationCalibration(((BasePluginCamera.HandleRectificationCalibrationEventArgs)e).RectificationTilePosition);
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// Runs on every preview timer tick. The order matters: the camera list is refreshed first,
        /// then the button states are set, the live view is restarted or updated, and last the
        /// automatic calibration result is handled.
        /// </summary>
        private void HandleUpdatePreview(object sender, EventArgs e)
        {
            // Re-entry guard. A tick that arrives while the previous one is still running is
            // dropped, not queued.
            if (_isLiveViewTickRunning)
            {
                return;
            }

            _isLiveViewTickRunning = true;

            try
            {
                // update cameras count
                UpdateCamerasList();

                //Updates live-view only if camera was set and add check if camera shouldn't switch.
                if (Camera == null)
                {
                    // With no camera, every camera-dependent control is disabled and a pending
                    // live view restart is cancelled, so that no restart fires once a camera
                    // appears later.
                    this.IsLiveImageEnabled = false;
                    this.IsLiveImageChecked = false;
                    LiveViewBackground = null;
                    this.IsTileAllEnabled = false;
                    this.IsTilingChecked = false;
                    this.IsResetCameraFieldSizeEnabled = false;
                    this.IsPreviewEnabled = false;
                    _isLiveImageToRestart = false;
                    return;
                }

                // Live view needs an assigned scan head, a connected camera and no tiling in
                // progress. Tile-all also needs a calibrated camera and neither _isAutoCalibrationInProgress nor _isPreviewRunning set.
                this.IsLiveImageEnabled = Camera.ScanHead != null && Camera.IsConnected && !IsTilingInProgress;
                this.IsTileAllEnabled = Camera.ScanHead != null && Camera.IsConnected && Camera.IsCalibrated &&
                                  !_isAutoCalibrationInProgress && !_isPreviewRunning;
                // The reset button is only offered while the camera field size is reduced.
                this.IsResetCameraFieldSizeEnabled = Camera.IsCameraFieldSizeReduced;
                this.IsSaveTilesEnabled = Camera.ScanFieldImage != null && !IsTilingInProgress && !_isAutoCalibrationInProgress;
                this.IsSaveLiveEnabled = IsLiveImageChecked && !IsTilingInProgress && !_isAutoCalibrationInProgress;
                // moved from 049 src/Views/ClickAndTeachViewModel.EventsPollingAndLiveView.cs (PollCameraState): the preview and
                // tiling buttons here, the live image restarted after a tiling run below
                if (!_isPreviewInProgress)
                {
                    // While a preview is in progress, its button state is frozen, so that tile-all
                    // conditions changing mid-preview do not toggle it.
                    IsPreviewEnabled = IsTileAllEnabled;
                }
                IsTilingChecked = IsTilingInProgress;

                // the preview is being switched off if somebody else entered a job execution mode
                if (_markingViewModel.PreviewToggled && !IsPreviewEndless && _stopPreviewCounter++ > 5)
                {
                    // The counter only advances on ticks where another mode has the preview
                    // toggled and the preview is not endless, and the comparison uses the value
                    // before the increment. Counter values 0 to 5 fail and 6 passes, so the
                    // preview is turned off on the seventh such tick. After that the counter
                    // restarts at zero.
                    TurnOffPreview();
                    _isPreviewTakenOver = true;
                    _stopPreviewCounter = 0;
                }

                // Tiling is stopped and live view was within tiling stopped, start live view again
                if (!_isTilingInProgress && !_camera.IsStreaming && _isLiveImageToRestart)
                {
                    // The flag is cleared before StartStopLiveImage runs, so the restart happens
                    // only once, even if the camera does not start streaming on this tick.
                    _isLiveImageToRestart = false;
                    StartStopLiveImage();
                }

                // If after tiling the result has to be copied into live view instead live view is started again
                if (_putScanFieldImageIntoLiveView)
                {
                    _putScanFieldImageIntoLiveView = false;
                    // The finished tiled image is shown once in place of a restarted live view. It
                    // is passed with isAlignmentLine set, so it is only resized, not rotated or
                    // overlaid.
                    UpdateLiveViewImage(_camera.ScanFieldImage, true);
                }
                // During tiling the growing scan field image is shown instead of single camera
                // frames (unrotated, without cross hairs).
                else if (_camera.IsStreaming && _isTilingInProgress)
                {
                    UpdateLiveViewImage(_camera.ScanFieldImage, true);
                }
                else if (Camera.IsStreaming && IsLiveImageChecked && !_isAutoCalibrationInProgress && Camera.ScanHead != null)
                {
                    // Live frames are only processed when streaming, live view is checked, no
                    // automatic calibration is running and a scan head is assigned. Rectification
                    // follows the IsRectify toggle.
                    var mat = PerformAnyImageChanges(IsRectify, false, CrossHairsSize,
                        CrossHairsThickness, CrossHairsColor, 0);

                    if (Camera.HasScanHeadLensMounted && IsRectify)
                    {
                        // Cropping is applied only to rectified frames from a camera with a scan
                        // head lens mounted.
                        mat = Camera.CropPicture(mat);
                    }

                    UpdateLiveViewImage(mat, false);
                }

                // moved from 049 PollCameraState: the automatic calibration thread's result is
                // reported (and stored) on the tick after it ends.
                if (_autoCalibrationFailed)
                {
                    // The failed and succeeded flags are read on each tick, so a result from the
                    // automatic calibration thread is handled on the UI tick rather than on that
                    // thread.
                    ExecuteCalibration();
                }

                if (_autoCalibrationSucceeded)
                {
                    SaveCalibrationResults();
                }
            }
            catch (Exception ex)
            {
                // Any exception in the tick is logged as a warning and swallowed, and the finally
                // block still clears the guard, so the next tick runs normally.
                _logger?.Warn(ex, Resources.InView_ClickAndTeach_Warning1);
            }
            finally
            {
                // Clearing the guard here keeps ticks from being blocked for good after an early
                // return or an exception.
                _isLiveViewTickRunning = false;
            }
        }
        /// <summary>
        /// Returns true only when the number of connected cameras changed. Replacing one camera
        /// with another at the same count does not rebuild the list. The return value is not used
        /// by HandleUpdatePreview.
        /// </summary>
        private bool UpdateCamerasList()
        {
            // Only eligible plugin cameras are listed. The list is rebuilt only when their number
            // differs from the count stored in _lastNumberOfConnectedCameras.
            var cams = _deviceManager.Devices.OfType<BasePluginCamera>().Where(x => x.IsConnected).ToArray();
            var camCount = cams.Length;
            var hasCamsCountChanged = camCount != _lastNumberOfConnectedCameras;
            var isSelectedCameraInList = false;

            // visibleCamera tracks the camera that is showing after any reselection below. The
            // settings-dialog switch at the end compares against it, not against a stale
            // selection.
            BasePluginCamera visibleCamera = _camera;

            if (hasCamsCountChanged)
            {
                foreach (var cam in cams)
                {
                    // check if currently selected camera is also in list
                    if (Camera == cam)
                    {
                        isSelectedCameraInList = true;
                    }
                    else // set state of all cam's  to calibrated
                    {
                        // Only cameras other than the selected one are reset to Calibrated; the
                        // selected camera keeps its current state.
                        cam.CameraState = BasePluginCamera.State.Calibrated;
                    }

                    if (cam.Pens == null)
                    {
                        // Pens are only created for cameras that have none yet. Cameras already
                        // carrying pens keep them across list rebuilds.
                        UpdatePensForCamera(cam);
                    }
                }

                // update the UI with changes
                Cameras = new ObservableCollection<BasePluginCamera>(cams);

                // if selected camera is not in list, then take first camera instead or null if list is empty
                if (!isSelectedCameraInList)
                {
                    // If the list is empty, Camera becomes null. The next tick then takes the null
                    // branch in HandleUpdatePreview and disables the controls.
                    Camera = Cameras.FirstOrDefault();
                    visibleCamera = Camera;

                    if (Camera != null)
                    {
                        Camera.CameraState = BasePluginCamera.State.Enabled;
                    }
                }

                // The stored count is updated only on change, so the rebuild runs once per change
                // in count.
                _lastNumberOfConnectedCameras = camCount;
            }

            // switch camera if user clicked "open settings" of another camera
            var anotherCamera = cams.FirstOrDefault(x => x.IsSettingsDialogOpen && x != visibleCamera);
            // If several other cameras have their settings dialog open, the first in device order
            // is chosen. This switch is checked on every call, not only when the count changed.
            if (anotherCamera != null)
            {
                Camera = anotherCamera;
            }

            return hasCamsCountChanged;
        }

        /// <summary>
        /// Two display modes. With isAlignmentLine set, the mat is only scaled to the live view
        /// size; this mode is used for tiled scan field images. Otherwise brightness and contrast,
        /// color conversion, rotation, the alignment line, the gray value line, the cross hairs and
        /// the preview callback are all applied. A null mat leaves the current image unchanged.
        /// </summary>
        private void UpdateLiveViewImage(Mat newEmguMat, bool isAlignmentLine)
        {
            if (newEmguMat == null)
            {
                return;
            }

            // Size of the image as displayed in the view. It is used for on-screen overlay
            // coordinates, not the pixel size of the mat.
            var LiveViewRect = LiveViewImageRect.Size;

            try
            {
                var newCopyEmgu = newEmguMat;
                if (isAlignmentLine)
                {
                    // The using declarations dispose the scaled copy and the clone at the end of
                    // this block, after the bitmap source has been created from the scaled copy.
                    using var newCopyEmgu2 = new Mat();
                    var size = newCopyEmgu.ResizeTo(LiveViewWidth, LiveViewHeight);
                    using (var clone = newCopyEmgu.Clone())
                        CvInvoke.Resize(clone, newCopyEmgu2, size, 0, 0, Inter.Linear);
                    LiveViewImage = BasePluginCamera.CreateBitmapSourceFromMat(newCopyEmgu2);
                }
                else
                { 
                    // Each step may replace newCopyEmgu. The final result is disposed after the
                    // bitmap source is made, and the mat passed in is not disposed in this branch.
                    newCopyEmgu = BasePluginCamera.AdjustBrightnessContrast(newCopyEmgu, Brightness, Contrast);
                    newCopyEmgu = newCopyEmgu.ToColor();

                    if (LiveViewRotation != (int)BasePluginCamera.Rotation.None)
                    { 
                        BasePluginCamera.RotateStep90(newCopyEmgu, (BasePluginCamera.Rotation)LiveViewRotation);
                    }

                    // Calculate position of 1st alignment line of endless preview
                    double percentage = (100 - AlignmentLinePosition);
                    // The alignment line position counts from the bottom and is offset by the
                    // empty band above a letterboxed image. Example: AlignmentLinePosition 30,
                    // displayed height 400 and LiveViewHeight 500 give viewSpace 50 and a line at
                    // Y 50 + 400 × 70 / 100 = 330.
                    double viewSpace = (LiveViewHeight - LiveViewRect.Height) / 2;
                    // The overlay positions are only updated once the displayed image has a size;
                    // before layout they keep their previous values.
                    if (LiveViewRect.Width != 0 && LiveViewRect.Height != 0)
                    {
                        AlignmentLineP1X = 0;
                        AlignmentLineP2X = LiveViewWidth;
                        AlignmentLineP1Y = viewSpace + ((LiveViewRect.Height * percentage) / 100);
                        AlignmentLineP2Y = viewSpace + ((LiveViewRect.Height * percentage) / 100);


                        if (IsGrayValueProgression)
                        { 
                            var zoomFactor = LiveViewImageZoomFactor / 100;
                            CreateAndShowLineProgressionData(newCopyEmgu, zoomFactor);

                            // The start and end ratios map onto the displayed image and are
                            // shifted by its top-left corner. The thumbs are offset by half their
                            // size so that they sit centered on the line ends. Example: width 400,
                            // ratio x 0.25 and Left 10 give X 110, and with a thumb size of 10 the
                            // thumb X is 105.
                            var tmpGrayValue_X = (int)((LiveViewRect.Width * GrayValueLineStartPositionRatio.x) + LiveViewImageRect.Left);
                            var tmpGrayValue_Y = (int)((LiveViewRect.Height * GrayValueLineStartPositionRatio.y) + LiveViewImageRect.Top);
                            GrayValueLineStartPosition = new System.Drawing.Point(tmpGrayValue_X, tmpGrayValue_Y);
                            StartThumbPos = new System.Drawing.Point
                                (tmpGrayValue_X - GrayValueLineThumbSize / 2, tmpGrayValue_Y - GrayValueLineThumbSize / 2);

                            tmpGrayValue_X = (int)((LiveViewRect.Width * GrayValueLineEndPositionRatio.x) + LiveViewImageRect.Left);
                            tmpGrayValue_Y = (int)((LiveViewRect.Height * GrayValueLineEndPositionRatio.y) + LiveViewImageRect.Top);
                            GrayValueLineEndPosition = new System.Drawing.Point(tmpGrayValue_X, tmpGrayValue_Y);
                            EndThumbPos = new System.Drawing.Point
                                (tmpGrayValue_X - GrayValueLineThumbSize / 2, tmpGrayValue_Y - GrayValueLineThumbSize / 2);
                        }
                    }

                    // The center is computed on the already rotated mat, so the cross hairs and
                    // the preview point match the displayed orientation.
                    LiveviewCameraCenterPixel = FieldImageCenterPixel(newCopyEmgu);

                    // Draw cross hairs
                    if (IsLiveImageChecked && CrossHairsVisibility == Visibility.Visible) 
                    { 
                        DrawCrosshairsOnFrame(ref newCopyEmgu, LiveviewCameraCenterPixel);
                    }

                    LiveViewImage = BasePluginCamera.CreateBitmapSourceFromMat(newCopyEmgu);
                    newCopyEmgu.Dispose();

                    if (IsPreviewChecked)
                    { 
                        // The preview is fed the same center pixel that the cross hairs are drawn
                        // at.
                        _updatePreviewPoint?.Invoke(LiveviewCameraCenterPixel);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Warn(e, Resources.InView_ClickAndTeach_Warning6);
            }
        }

        /// <summary>
        /// Draws the cross hairs in the Mat.
        /// </summary>
        /// <param name="imageMat"></param>
        /// <param name="centerPixel"></param>
        private void DrawCrosshairsOnFrame(ref Mat imageMat, Point centerPixel)
        {
            // The cross hair size is scaled by 1000 and then converted by the camera to a pixel
            // length. The circle uses half of that as its radius, so it passes through the ends of
            // the cross arms.
            var markSizePixel = Camera.ConvertWorldLengthToPixelLength(CrossHairsSize * 1000);
            imageMat.DrawCross(centerPixel, (int)markSizePixel, CrossHairsColor.ToScalar(), thickness: (int)CrossHairsThickness);

            if (CrossHairsWithCircle)
            {
                imageMat.DrawCircle(centerPixel, (int)(markSizePixel / 2), CrossHairsColor.ToScalar(), (int)CrossHairsThickness);
            }
        }

        /// <summary>
        /// Holds the center pixel from the last live frame, which is shared by the cross hairs and
        /// the preview callback.
        /// </summary>
        private Point LiveviewCameraCenterPixel
        {
            get => _liveviewCameraCenterPixel;
            set => _liveviewCameraCenterPixel = value;
        }

        /// <summary>
        /// Gets the center of the camera picture in pixels.
        /// </summary>
        /// <param name="imageMat">Mat to analyze or null to work on camera resolutions instead</param>
        /// <returns>Center of camera in pixels</returns>
        internal Point FieldImageCenterPixel(Mat imageMat)
        {
            // For a 90 or 270 degree rotation, the camera's own center lookup works on the
            // unrotated width and height. The result is then rotated back into the displayed
            // frame.
            var hasRotation = LiveViewRotation == (int)BasePluginCamera.Rotation.Rotate90 ||
                              LiveViewRotation == (int)BasePluginCamera.Rotation.Rotate270;

            // get width and height of camera picture
            var matSize = new Size(Camera.FieldWidthPixel * Camera.DownscaleFactor,
                Camera.FieldHeightPixel * Camera.DownscaleFactor);

            // if imageMat was specified then use this instead, function will work with MCT-Cameras
            if (imageMat != null)
            {
                matSize = new Size(imageMat.Width, imageMat.Height);
            }

            // measure opposite of rotation in pixels
            var imageWidth = hasRotation ? matSize.Height : matSize.Width;
            var imageHeight = hasRotation ? matSize.Width : matSize.Height;

            var imageSpaceRect = new Rect(0, 0, imageWidth, imageHeight);

            // display position of camera's offset inside the field (upper left corner is zeroed)
            var fieldImageCenterInPixel = Camera.FieldImageCenterInPixel(imageSpaceRect);

            // coordinates of camera's offset relative to the center of the field (1st approach)
            var fieldImageCenterPixelX = fieldImageCenterInPixel.X - imageWidth / 2.0;
            // The offset from the image middle is taken with Y pointing up, so the sign flips in
            // the rotation cases act as plain 2D rotations.
            var fieldImageCenterPixelY = imageHeight / 2.0 - fieldImageCenterInPixel.Y;

            // correction of rotation (specific camera mounting)
            switch ((BasePluginCamera.Rotation)LiveViewRotation)
            {
                case BasePluginCamera.Rotation.Rotate90:
                    (fieldImageCenterPixelX, fieldImageCenterPixelY) = (fieldImageCenterPixelY, -fieldImageCenterPixelX);
                    break;
                case BasePluginCamera.Rotation.Rotate180:
                    (fieldImageCenterPixelX, fieldImageCenterPixelY) = (-fieldImageCenterPixelX, -fieldImageCenterPixelY);
                    break;
                case BasePluginCamera.Rotation.Rotate270:
                    (fieldImageCenterPixelX, fieldImageCenterPixelY) = (-fieldImageCenterPixelY, fieldImageCenterPixelX);
                    break;
            }

            // The integer casts make the halves use integer division; a width of 641 gives 320.
            // Example with no rotation: a 640x480 mat and a camera center of (400, 200) give
            // offsets (80, 40) and return (400, 200). With Rotate90, a 640x480 mat and a center of
            // (300, 320) in the swapped 480x640 space give offsets (60, 0), rotated to (0, -60),
            // and return (320, 300).
            return new Point(
                fieldImageCenterPixelX + (int)matSize.Width / 2,
                (int)matSize.Height / 2 - fieldImageCenterPixelY);
        }


        /// <summary>
        /// Create and display Line Graph
        /// </summary>
        /// <param name="imageMat"></param>
        /// <param name="zoomFactor"></param>
        private void CreateAndShowLineProgressionData(Mat imageMat, double zoomFactor)
        {
            // The frame is first rescaled by the zoom factor, so that the sampled line uses the
            // same pixel density as the zoomed display.
            System.Drawing.Size matSizeIncZoom = new(imageMat.Width, imageMat.Height);
            matSizeIncZoom.Width = (int)(matSizeIncZoom.Width * zoomFactor);
            matSizeIncZoom.Height = (int)(matSizeIncZoom.Height * zoomFactor);
            using Mat newRescaleMat = new();

            try
            {
                CvInvoke.Resize(imageMat, newRescaleMat, matSizeIncZoom, 0, 0, Inter.Linear);

                // Create and display gray value progression line
                int cols = newRescaleMat.Width;     //scaled mat columns
                int rows = newRescaleMat.Height;    //scaled mat rows

                // The same start and end ratios used for the on-screen thumbs are applied to the
                // rescaled mat, so the sampled line matches the line the user drew.
                var lineP1 = (int)(cols * GrayValueLineStartPositionRatio.x);
                var lineP2 = (int)(rows * GrayValueLineStartPositionRatio.y);
                var lineP3 = (int)(cols * GrayValueLineEndPositionRatio.x);
                var lineP4 = (int)(rows * GrayValueLineEndPositionRatio.y);

                System.Drawing.Point lineStart = new(lineP1, lineP2);
                System.Drawing.Point lineEnd = new(lineP3, lineP4);
                // The iterator walks the pixels from start to end with 8-connectivity. line.Count
                // is the number of pixels, and it sets both the number of graph points and the
                // graph width.
                LineIterator line = new(newRescaleMat, lineStart, lineEnd, 8, false);

                System.Drawing.Point[] points = new System.Drawing.Point[line.Count];

                for (int i = 0; i < line.Count; ++i)
                {
                    // Data is read before MoveNext, so each iteration samples the current pixel,
                    // beginning with the start point.
                    Array subVector = line.Data;            //byte array of rgb values [b, g, r, b, g, r...]
                    double gray = 0;

                    for (int j = 0; j < subVector.Length; ++j)
                    {
                        gray += (byte)subVector.GetValue(j);
                    }

                    // Example: channel values 30, 60 and 90 average to 60, which is plotted at row
                    // 255 − 60 = 195. Brighter pixels are plotted nearer the top of the graph.
                    gray = gray / subVector.Length;         //get average of all rgb

                    if (gray == 255)
                    {
                        // A fully white pixel is clamped to 254, so the plotted row is at least 1
                        // instead of 0.
                        gray = 254;
                    }

                    gray = 255 - gray;

                    points[i] = new System.Drawing.Point(i, (int)gray);
                    line.MoveNext();
                }

                using Mat polyLineMat = new(255, line.Count, DepthType.Cv8U, 1);
                // The graph is a single-channel image 255 rows high, drawn as a black polyline on
                // white, with one column per sampled pixel.
                polyLineMat.SetTo(new MCvScalar(255));
                CvInvoke.Polylines(polyLineMat, points, false, new MCvScalar(0), thickness: 1);
                ImageBrush rescaleAndGraphImage = new(BasePluginCamera.CreateBitmapSourceFromMat(polyLineMat));
                GrayValueProgressionBackground = rescaleAndGraphImage;
            }
            catch (Exception)
            {
                // Any failure, such as an empty rescaled mat from a zero zoom factor, leaves the
                // previous graph background in place.
                return;
            }
        }

        #region local var aka variables

        /// <summary>
        /// The canvas part runs only for an emulator camera that has a scan controller. For other
        /// cameras, the method just sets the camera state back to Enabled.
        /// </summary>
        private void StartTiling()
        {
            if (Camera.IsEmulator && GetScanControllerByCamera(Camera) != null)
            {
                Camera.TransformedScanFieldImage?.Dispose();
                // The tiled image is stored on _camera rather than on Camera, because _camera supplies the
                // final image.
                _camera.TransformedScanFieldImage = Camera.BigPictureMat.Clone();                // use this _camera for taking the final image!
                // The source picture is centered into the freshly cloned canvas. The canvas is
                // then shown as the background and zoomed to the scan head field.
                BasePluginCamera.PutPictureCenteredInCanvas(Camera.BigPictureMat, Camera.TransformedScanFieldImage, out GlmSharp.dvec2 _, out GlmSharp.dvec2 _);
                SetCanvasBackground(displayBackgroundMatImmediately: false);
                Rect zoomToRectangle = ZoomToRect();
                _eventAggregator.GetEvent<ZoomToRectangleEvent>().Publish(zoomToRectangle);
            }

            Camera.CameraState = BasePluginCamera.State.Enabled;
        }

        /// <summary>
        /// Captures one picture at the field origin at focus height, without the process
        /// transformation, then aborts the calibration and re-enables the camera. The capture
        /// result is not checked.
        /// </summary>
        private void RestoreCalibrationState()
        {
            var pos = new dvec3(0, 0, Camera.FocusLevel);
            CreateScanJobAndExecute(pos, false, false, out var isStreaming);
            AbortCalibration(true, false);
            Camera.CameraState = BasePluginCamera.State.Enabled;
        }

        /// <summary>
        /// After a picture is captured, two vertical guide lines are published. The dvec2 carries
        /// the X positions of the first and second line, not an X/Y point.
        /// </summary>
        private void StartResolutionCalibration()
        {
            if (GetScanControllerByCamera(Camera) == null)
            {
                AbortCalibration(false, true);
                return;
            }

            var pos = new dvec3(0, 0, Camera.FocusLevel);
            // _isResolutionCalibrationInProgress is set only after a successful capture, so SetCalibrationFinished reports
            // resolution only when the picture exists.
            if (!CreateScanJobAndExecute(pos, false, false, out var isStreaming))
            {
                return;
            }

            _isResolutionCalibrationInProgress = true;
            GlmSharp.dvec2 lineX = GetGuideLinePosX(new dvec2(Camera.LeftFieldWidthCalibrationMarkRatio, 0));
            double fieldSizeX = Camera.ScanHead.FieldSize.x;

            // in the workspace if length  of middle x line is taken and length of new fieldsize middle x line
            double massstabswandel = Camera.FieldWidthWorld == 0 ? 1.0 : (Camera.StandardMeasure / Camera.FieldWidthWorld);
            double newLength = (fieldSizeX * massstabswandel);

            double newStartPosXProv = lineX.x + newLength;

            //limit workspace.
            dvec3 offset = GetScanHeadOffsetWorld();
            double minOffsetX = offset.x - Camera.ScanHead.FieldSize.x / 2.0;
            double maxOffsetX = offset.x + Camera.ScanHead.FieldSize.x / 2.0;
            // Both lines are kept inside the scan head field around its offset. A first line
            // outside the field snaps to the left edge, and a second line outside the field or NaN
            // snaps to the right edge. With offset 0 and field 100, the 95 above becomes 50.
            if (lineX.x < minOffsetX || lineX.x > maxOffsetX)
            {
                lineX.x = minOffsetX;
            }
            if (double.IsNaN(newStartPosXProv) || newStartPosXProv < minOffsetX || newStartPosXProv > maxOffsetX)
            {
                newStartPosXProv = maxOffsetX;
            }
            var startPoints = new dvec2(lineX.x, newStartPosXProv);
            _eventAggregator.GetEvent<CreateOrDeleteResolutionCalibrationGuideLinesEvent>().Publish(startPoints);
        }

        /// <summary>
        /// Shared capture step for all calibrations. It validates the setup, sets the camera to its
        /// maximum field size, computes tiling parameters for the target position, grabs one
        /// processed frame and places it centered on a square canvas, then shows it zoomed to the
        /// field. It returns false after calling AbortCalibration on any failed check. The out
        /// value reports whether the camera was already streaming on entry.
        /// </summary>
        private bool CreateScanJobAndExecute(dvec3 position, bool transformByProcessTrafo, bool emulatorUseFieldTrafo, out bool isStreamingCancelled)
        {
            isStreamingCancelled = Camera.IsStreaming;

            // The emulator's transformations are saved because they are set to identity for the
            // capture and must be restored afterwards.
            var oldFieldTrafo = Camera.FieldTrafo;          //needed for emulator
            var oldProcessTrafo = Camera.ProcessTrafo;      //needed for emulator

            // get the correct scan controller belonging to the selected optics (specific to this camera)
            var scanController = GetScanControllerByCamera(Camera);
            if (scanController == null || Camera == null)
            {
                AbortCalibration(true, true);
                return false;
            }

            // if the scan controller is not used in the job showing an error and stopping the execution
            if (!_jobDefinitionService.ActiveJobDefinition.ScanControllers.Contains(scanController))
            {
                var title = GUIResources.ClickAndTeachConfigurationError;
                var message = Camera.PluginMetadata.ShortLabel + Resources.InView_ClickAndTeach_GeeTee +
                              GUIResources.ClickAndTeachScanControllerNotUsedInJob;

                AbortCalibration(true, true);
                ShowMessage(title, message);
                return false;
            }
            // get coordinates of device
            if (!GetDeviceCoordinateSystems(out dmat4 fieldTrafo, out dmat4 processTrafo, out dmat4 deviceTrafo))
            {
                AbortCalibration(true, true);
                return false;
            }

            // value sent back to rectification plugin to create a bigger picture afterwards
            _oldCameraWidthPixel = Camera.FieldWidthPixel;
            _oldCameraHeightPixel = Camera.FieldHeightPixel;

            //if CombinePixels is set to true the smallest FieldSize for the tiling is bigger (double)
            _oldCombinePixels = Camera.IsCombinePixels;
            // With pixel combining on, the requested maximum is doubled in each direction.
            int mcfMaximumWidth = _oldCombinePixels ? (Camera.FieldWidthMaxPixel * 2) : Camera.FieldWidthMaxPixel;
            int mcfMaximumHeight = _oldCombinePixels ? (Camera.FieldHeightMaxPixel * 2) : Camera.FieldHeightMaxPixel;

            // Set field size and set the calibration to standard
            if (!Camera.SetCameraFieldSize(mcfMaximumWidth, mcfMaximumHeight, 1))
            {
                string message2 = string.Format(GUIResources.ClickAndTeachCameraFieldSizeCouldNotBeSet, mcfMaximumWidth, mcfMaximumHeight);
                AbortCalibration(true, true);
                ShowMessage(GUIResources.ClickAndTeachConfigurationError, message2);
                return false;
            }

            dvec3 posUsed = position;
            if (transformByProcessTrafo)
            {
                // The target is mapped back through the inverse device transformation, while the
                // requested height is kept. Example: a device translation of (5, 0, 0) turns (10,
                // 0, 3) into (5, 0, 3).
                dvec4 posVecMinus = deviceTrafo.Inverse * new dvec4(position, 1.0);
                posUsed = posVecMinus.xyz;
            }
            // if individual transformation is false it stays as it is
            posUsed.z = position.z;

            // Publishes that tiling or calibration has begun. The matching false is published by
            // SetCalibrationFinished.
            _eventAggregator.GetEvent<ClickAndTeachTilingOrCalibratingEvent>().Publish(true);

            // calculate final picture, opencv shall calculate its nearest int itself
            if (Camera.IsEmulator)
            {
                Camera.ProcessTrafo = Camera.FieldTrafo = dmat4.Identity;
                // The emulator computes its tiling with identity transformations and the
                // untransformed position, and ignores posUsed.
                CalculateTilingParameters(scanController, dmat4.Identity, position, out GlmSharp.dvec3 _);
            }
            else
            {
                CalculateTilingParameters(scanController, deviceTrafo, posUsed, out GlmSharp.dvec3 _);
            }

            // make sure the camera is streaming frames
            var cameraStreamingHasBeenHandledHere = false;
            if (!Camera.IsStreaming)
            {
                // Streaming is only started here if it was off, and it is stopped again below only
                // in that case. A live view that was already streaming is left running.
                Camera.StartStreaming();
                cameraStreamingHasBeenHandledHere = true;
            }

            // get the final picture
            var mat = PerformAnyImageChanges(emulatorUseFieldTrafo, false, CrossHairsSize,
                CrossHairsThickness, CrossHairsColor,
                1);

            // switch off coordinate transformations for emulator (so that the normal calibration can be restored)
            if (Camera.IsEmulator)
            {
                Camera.FieldTrafo = oldFieldTrafo;
                Camera.ProcessTrafo = oldProcessTrafo;
            }

            var biggestSize = Math.Max(Camera.FieldWidthMaxPixel, Camera.FieldHeightMaxPixel);
            _camera.TransformedScanFieldImage?.Dispose();
            // The canvas is square, with a side equal to the larger maximum field dimension, so a
            // rotated or non-square frame fits once centered.
            _camera.TransformedScanFieldImage = new Mat(biggestSize, biggestSize, DepthType.Cv8U, Camera.NumberOfChannels);

            if (cameraStreamingHasBeenHandledHere)
            {
                Camera.StopStreaming();
            }

            BasePluginCamera.PutPictureCenteredInCanvas(mat, _camera.TransformedScanFieldImage, out GlmSharp.dvec2 _, out GlmSharp.dvec2 _);
            SetCanvasBackground(displayBackgroundMatImmediately: false);
            Rect zoomToRectangle = ZoomToRect();

            // The job drawing is hidden while the calibration picture is shown.
            // SetCalibrationFinished shows it again.
            _eventAggregator.GetEvent<ChangeJobVisibilityEvent>().Publish(false);
            _eventAggregator.GetEvent<ZoomToRectangleEvent>().Publish(zoomToRectangle);
            return true;
        }

        /// <summary>
        /// Returns the scan head field as a world rectangle centered on the scan head offset.
        /// Example: offset (10, 20) and field 100x80 give (−40, −20, 100, 80). With no scan head,
        /// the size is zero.
        /// </summary>
        private Rect ZoomToRect()
        {
            dvec3 pos = GetScanHeadOffsetWorld();
            double rectWidth = Camera.ScanHead?.FieldSize.x ?? 0;
            double rectHeight = Camera.ScanHead?.FieldSize.y ?? 0;

            var rectX = pos.x - (rectWidth / 2);
            var rectY = pos.y - (rectHeight / 2);

            return new Rect(rectX, rectY, rectWidth, rectHeight);
        }

        private dvec2 GetGuideLinePosX(dvec2 calibrationMarkRatio)
        {
            Rect rect = ZoomToRect();
            // The ratio is measured from the rectangle's top-left corner. Example: ratio x 0.1 on
            // the rectangle above gives −40 + 10 = −30.
            double x = rect.X + rect.Width * calibrationMarkRatio.x;
            double y = rect.Y + rect.Height * calibrationMarkRatio.y;

            return new dvec2(x, y);
        }

        /// <summary>
        /// The scan controller is looked up for _camera here, while the capture itself uses Camera.
        /// The picture is taken through the process transformation.
        /// </summary>
        private void StartCenterCalibration()
        {
            if (GetScanControllerByCamera(_camera) == null)
            {
                AbortCalibration(false, true);
                return;
            }

            var pos = new dvec3(0, 0, Camera.FocusLevel);
            if (!CreateScanJobAndExecute(pos, true, false, out var isStreaming))
            {
                return;
            }

            _isCenterCalibrationInProgress = true;
            // The center offset is saved before the guide cross is published, so the values in
            // place at the start of this calibration are kept.
            _oldCenterOffsetX = Camera.CenterOffsetWorld.x;
            _oldCenterOffsetY = Camera.CenterOffsetWorld.y;

            //Calculation of position matrix depending on plugin position        
            dvec2 previewPos = GetScanHeadOffsetWorld().xy;

            // scale for full field size
            double FullFieldWidth = Camera.ScanHead.FieldSize.x;
            // The full field height is derived from the width using the camera's pixel aspect
            // ratio. Example: a width of 100 at 640x480 gives 75.
            double FullFieldHeight = FullFieldWidth * Camera.FieldHeightPixel / Camera.FieldWidthPixel;

            //scale found center for full field size
            double RelToFieldX = Camera.CenterOffsetWorld.x / Camera.FieldWidthWorld;
            // The camera center offset is expressed as a fraction of the camera's world field and
            // then scaled up to the full scan head field. Example: an offset X of 2 in a 20-wide
            // field gives 0.1, which places the cross 10 right of the preview position in a
            // 100-wide field.
            double RelToFieldY = Camera.CenterOffsetWorld.y / Camera.FieldHeightWorld;

            //cross position rel to Fullfieldsize (of current optic setting)
            double posXProv = FullFieldWidth * RelToFieldX + previewPos.x;
            double posYProv = FullFieldHeight * RelToFieldY + previewPos.y;
            dvec2 crossCenter = new(posXProv, posYProv);

            _eventAggregator.GetEvent<CreateOrDeleteCenterCalibrationGuideLinesEvent>().
                             Publish((true, Camera.FieldWidthWorld, Camera.FieldHeightWorld, crossCenter));
        }

        /// <summary>
        /// Part one targets the upper-left corner and part two the lower-right corner, each shifted
        /// by the center offset at focus height. The in-progress flag is set before the capture, so
        /// SetCalibrationFinished reports it even if the capture fails.
        /// </summary>
        private void StartWaveLengthCalibration(bool isPartOne)
        {
            // do nothing if no scan controller belongs to the camera
            if (GetScanControllerByCamera(_camera) == null)
            {
                AbortCalibration(false, true);
                return;
            }

            dvec3 pos;
            dvec2 markPosInPixel;

            if (isPartOne)
            {
                _isWaveLengthCalibration1InProgress = true;
                pos = new dvec3(Camera.UpperLeftCornerWorld + Camera.CenterOffsetWorld, Camera.FocusLevel);
                markPosInPixel = CalculateCalibrationMarkPositionInPixel(Camera.UpperLeftCornerCalibrationMarkRatio);
            }
            else
            {
                _isWaveLengthCalibration2InProgress = true;
                pos = new dvec3(Camera.LowerRightCornerWorld + Camera.CenterOffsetWorld, Camera.FocusLevel);
                markPosInPixel = CalculateCalibrationMarkPositionInPixel(Camera.LowerRightCornerCalibrationMarkRatio);
            }

            dvec2 WaveLengthFactor_temp = Camera.WaveLengthScaleFactor;

            // The capture runs with a neutral wavelength scale factor. The saved factor is
            // restored right after the capture, whether or not it succeeded.
            Camera.WaveLengthScaleFactor = new dvec2(1d, 1d);
            // The extra shift is the center offset minus the field transformation's translation in
            // X and Y, with no Z component.
            dvec3 posForWavelength = new dvec3(Camera.CenterOffsetWorld - Camera.FieldTrafo.Column3.xy, 0);

            bool isExecuted = CreateScanJobAndExecute(pos + posForWavelength, true, true, out var isStreaming);

            Camera.WaveLengthScaleFactor = WaveLengthFactor_temp;

            if (!isExecuted)
                return;

            // pass the position of the cross to the caller
            _eventAggregator.GetEvent<CreateOrDeleteWaveLengthCalibrationGuideLinesEvent>().Publish(markPosInPixel);
        }

        /// <summary>
        /// Calculates the screen position in pixels for the calibration mark.
        /// </summary>
        /// <param name="calibrationMarkRatio">The original position.</param>
        /// <returns>The new position.</returns>
        private dvec2 CalculateCalibrationMarkPositionInPixel(dvec2 calibrationMarkRatio)
        {
            // The ratio is scaled by the field size and added to the scan head offset, so it is
            // measured from the field center, unlike GetGuideLinePosX, which measures from the
            // corner. Example: ratio (−0.4, 0.4), field 100x80 and offset (10, 20) give (−30, 52),
            // in the same units as the workspace rectangle.
            var centerOffsetWorld = GetScanHeadOffsetWorld();

            var workspaceRect = ZoomToRect();

            var markX = calibrationMarkRatio.x * workspaceRect.Width;
            var markY = calibrationMarkRatio.y * workspaceRect.Height;

            return new dvec2(markX, markY) + centerOffsetWorld.xy;
        }

        private void StartRectificationCalibration(RectificationPositionEnum position)
        {
            if (GetScanControllerByCamera(_camera) == null)
            {
                AbortCalibration(false, true);
                return;
            }

            // The flag is set before the capture, so a later SetCalibrationFinished reports this
            // calibration even if the capture fails.
            _isRectificationCalibrationInProgress = true;

            dvec3 pos;
            var listTilePos = Camera.GetRectificationCalibrationTilePositions();
            // The enum value indexes the tile position list, with _hatchZoffset as the height.
            pos = new dvec3(listTilePos[(int)position], _hatchZoffset);

            // The camera center offset is added to the tile position before the capture, with Z
            // left unchanged.
            dvec3 posAdditionalOffset = new(Camera.CenterOffsetWorld, 0); //to get the correct position of the opticvision measured!
            if (!CreateScanJobAndExecute(pos + posAdditionalOffset, true, false, out var isStreaming))
                return;

            // Publishing again hides the job even though the capture step already did so.
            _eventAggregator.GetEvent<ChangeJobVisibilityEvent>().Publish(false);

            // The five mark positions are published in a fixed order: middle, then the four
            // corners.
            dvec2 middlePos = GetCalibrationMarkPosition(Camera.pointPosMiddle, true);
            dvec2 topLeftPos = GetCalibrationMarkPosition(Camera.pointPosTopLeft, true);
            dvec2 topRightPos = GetCalibrationMarkPosition(Camera.pointPosTopRight, true);
            dvec2 bottomLeftPos = GetCalibrationMarkPosition(Camera.pointPosBottomLeft, true);
            dvec2 bottomRightPos = GetCalibrationMarkPosition(Camera.pointPosBottomRight, true);

            List<dvec2> calibrationPoints = new(5)
            {
                middlePos,
                topLeftPos,
                topRightPos,
                bottomLeftPos,
                bottomRightPos
            };

            // pass the positions of the cross to the caller
            _eventAggregator.GetEvent<CreateOrDeleteRectificationCalibrationGuideLinesEvent>().Publish(calibrationPoints);
        }

        /// <summary>
        /// Each calibration flag that is set is cleared and its finished event is published. Both
        /// wavelength parts share one finished event. The job visibility and calibrating state are
        /// reset on every call, even when no flag was set.
        /// </summary>
        private void SetCalibrationFinished()
        {
            if (_isResolutionCalibrationInProgress)
            {
                _isResolutionCalibrationInProgress = false;
                _eventAggregator.GetEvent<ResolutionCalibrationFinishedEvent>().Publish(false);
            }

            if (_isCenterCalibrationInProgress)
            {
                _isCenterCalibrationInProgress = false;
                _eventAggregator.GetEvent<CenterCalibrationFinishedEvent>().Publish(false);
            }

            if (_isWaveLengthCalibration1InProgress)
            {
                _isWaveLengthCalibration1InProgress = false;
                _eventAggregator.GetEvent<WaveLengthCalibrationFinishedEvent>().Publish(false);
            }

            if (_isWaveLengthCalibration2InProgress)
            {
                _isWaveLengthCalibration2InProgress = false;
                _eventAggregator.GetEvent<WaveLengthCalibrationFinishedEvent>().Publish(false);
            }

            if (_isRectificationCalibrationInProgress)
            {
                _isRectificationCalibrationInProgress = false;
                _eventAggregator.GetEvent<RectificationCalibrationFinishedEvent>().Publish(false);
            }

            _eventAggregator.GetEvent<ChangeJobVisibilityEvent>().Publish(true);
            _eventAggregator.GetEvent<ClickAndTeachTilingOrCalibratingEvent>().Publish(false);
        }

        #endregion
    }
}
