/*
 * Reacts to job, preview and selection events, and runs a timer-driven poll that refreshes button
 * states and then acts on the selected camera's CameraState. Each tick first reconciles the
 * connected cameras and the selection, then reads the state flag, so the camera state works as a
 * one-slot request shared between the camera and this view model. ShowEmulatorSourceImage puts
 * that state back to Idle, and a failed calibration setup sets it to AbortCalib. Live frames are
 * optionally turned in 90 degree steps and letterboxed into a white canvas the size of the view.
 * Crosshairs and the alignment line are then recomputed from the scaled picture size. Calibration
 * steps take their picture through PrepareCalibrationAndTakePicture, which points the mirrors,
 * draws the frame into a square scan field image and zooms the canvas onto the scan field.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using GlmSharp;
using Prism.Mvvm;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Common.Properties;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.Job;
using Size = System.Drawing.Size;

namespace OBNELIN.Marker.CamerasPlugin.Views
{
    public partial class ClickAndTeachViewModel : BindableBase
    {
        /// <summary>
        /// Copies each tunable view-model property into the settings object and saves it at user
        /// level. Nothing is written while _areSettingsLoading is set, which keeps a partly applied
        /// load from being saved back. Nothing is written either when the view model serves the
        /// API.
        /// </summary>
        public void SaveSettings()
        {
            if (_areSettingsLoading || _isUsedByAPI) return;

            _settings.ClearingMode = ClearingMode;
            _settings.JumpSpeed = JumpSpeed;
            _settings.JumpDelay = JumpDelay;
            _settings.OverlappingFactor = OverlappingFactor;
            _settings.CrossHairsSize = CrossHairsSize;
            _settings.AlignmentLinePosition = AlignmentLinePosition;
            _settings.CrossHairsThickness = CrossHairsThickness;
            _settings.CrossHairsColor = CrossHairsColor;
            _settings.IsAutoZoom = IsAutoZoom;
            _settings.PreviewSpeed = PreviewSpeed;
            _settings.IsPreviewEndless = IsPreviewEndless;
            _settings.AreTileOffsetsToRectify = AreTileOffsetsToRectify;
            _settings.IsDistortionToRectify = IsDistortionToRectify;
            _settings.LiveViewRotation = LiveViewRotation;
            _settings.FocalLengthX = FocalLengthX;
            _settings.FocalLengthY = FocalLengthY;
            _settings.CenterX = CenterX;
            _settings.CenterY = CenterY;
            _settings.K1 = K1;
            _settings.K2 = K2;
            _settings.K3 = K3;
            _settings.P1 = P1;
            _settings.P2 = P2;

            // The settings type name is the configuration key, so loading must use the same key
            // and level to find these values.
            _markerAPI.ConfigurationManager.SaveConfiguration(_settings, nameof(ClickAndTeachSettings), ConfigurationLevel.User);
        }
        
        #region Job
        /// <summary>
        /// Rebuilds the bound camera collection from every plugin camera the device manager knows,
        /// connected or not. Pen lists are filled only for cameras that have none yet, so an
        /// existing pen dictionary stays as it is.
        /// </summary>
        private void OnJobChangedEvent()
        {
            var cameraList = (from device in _markerAPI.DeviceManager.Devices where device is BasePluginCamera select (BasePluginCamera)device).ToList();

            Cameras = new ObservableCollection<BasePluginCamera>(cameraList);

            // init pens list in single cameras, if not ready before
            foreach (var camera in cameraList)
            {
                if (camera.Pens == null)
                {
                    CreatePenList(camera);
                }
            }
        }

        /// <summary>
        /// Builds the camera's pen dictionary from the top pen set of the active job. The key is
        /// the pen number and the value is the pen colour with a display name prefixed by "- ". An
        /// unnamed pen shows the default pen's name, so an unnamed pen 3 with default pen
        /// "Standard" becomes (colour, "- Standard"). The dictionary is replaced, not merged, so
        /// pens from a previous job disappear.
        /// </summary>
        private void CreatePenList(BasePluginCamera camera)
        {
            if (_isUsedByAPI || camera == null) return;
 
            PenSet penSet = _penResolutionService.GetTopPenSet(_jobDefinitionService.ActiveJobDefinition);

            camera.Pens = new Dictionary<int, (Color?, string)>();

            foreach (var item in penSet.PenMap)
            {
                var penName = item.Value.Name;
                if (string.IsNullOrEmpty(penName))
                {
                    penName = "- " + penSet.DefaultPen.Name; 
                }
                else
                {
                    penName = "- " + item.Value.Name;
                }
                
                camera.Pens[item.Key] = (item.Value.Color, penName);
            }

            // A selection of 0 or below becomes 1. A positive number is kept even when the new pen
            // set has no such key.
            if (camera.PenNumber <= 0)
            {
                camera.PenNumber = 1;
            }

            // Marked dirty so the rebuilt pen list is picked up; the same flag follows the state
            // changes further down.
            camera.IsDirty = true;
        }
        #endregion Job

        #region Events
        /// <summary>
        /// Only switching the preview off matters here. If this view's preview is running, its data
        /// is reset, but unlike OnPreviewFinishedEvent the preview button is not enabled again.
        /// </summary>
        private void OnPreviewToggledEvent(bool isPreviewOn)
        {
            if (isPreviewOn) return;
            
            if (_isPreviewInProgress)
            {
                ResetDataAfterPreviewIsDone();
            }
        }

        /// <summary>
        /// Handles a preview that ended by itself: its data is reset and the preview button is
        /// enabled again, but only if a preview from this view was in progress.
        /// </summary>
        private void OnPreviewFinishedEvent()
        {
            if(_isPreviewInProgress)
            {
                ResetDataAfterPreviewIsDone();
                IsPreviewEnabled = true;
            }
        }

        /// <summary>
        /// Keeps the world-space corners of a rubber-band selection only while a tile rectangle is
        /// being picked. It then sets the TileRectangle state so the next poll tick runs
        /// TileRectangle(). Selections in other picking modes are ignored.
        /// </summary>
        private void OnSelectionRectangleCreatedEvent((dvec3, dvec3) selection)
        {
            if (PickingMode == PickingState.TileSelectionRectangle)
            {
                _selectionRectangleStartPointWrld = selection.Item1;
                _selectionRectangleEndPointWrld = selection.Item2;

                _camera.CameraState = BasePluginCamera.State.TileRectangle;
            }
        }

        /// <summary>
        /// Repeats of the same job instance are ignored by reference comparison, and nothing runs
        /// until a camera is selected. An empty job only raises a flag, and the poll loop refreshes
        /// the canvas background on its next tick.
        /// </summary>
        private void OnActiveJobChangedEvent(JobDefinition jobDef)
        {
            if (ReferenceEquals(jobDef, _lastActiveJobDefinition) || _camera == null) return;

            _lastActiveJobDefinition = jobDef;

            // A job switch can bring a different pen set, so the pen list is rebuilt here even
            // when one already exists.
            CreatePenList(Camera); // new job => new penset

            if (jobDef.JobElements.Count == 0)
            {
                _isCanvasBackgroundToSet = true;
            }
            UpdateZAxisData(jobDef);
        }

        /// <summary>
        /// Derives the focus slider range from the field depth and the z translation of the scan
        /// head's field transformation. A null job falls back to the scan head's own field size.
        /// Example: depth 20 and z offset 2 give Max = 10 - 2 = 8 and Min = -10 - 2 = -12. A range
        /// below 1 hides the slider.
        /// </summary>
        private void UpdateZAxisData(JobDefinition jobDef)
        {
            if (_camera?.ScanHead == null) return;

            var fieldSize = jobDef == null ? _camera.ScanHead.FieldSize : jobDef.Workspace;
            dmat4 transformationsMatix = _camera.ScanHead.GetFieldTransformation();
            // Column3 of the 4x4 matrix holds its translation, so its z is the field's vertical
            // offset.
            dvec4 test = transformationsMatix.Column3;
            _zOffset = test.z;

            MaxZCoordinate = fieldSize.z / 2.0 - _zOffset;
            MinZCoordinate = -fieldSize.z / 2.0 - _zOffset;
            FocusSliderVisibility = (MaxZCoordinate - MinZCoordinate) < 1  ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Reuses the last job seen by OnActiveJobChangedEvent. If none has arrived yet, this is
        /// null and the scan head's field size is used.
        /// </summary>
        private void OnRefreshJobSettingsEvent()
        {
            UpdateZAxisData(_lastActiveJobDefinition);
        }
            
        /// <summary>
        /// Starts or stops the timer that drives PollCameraState. On start, a camera is selected if
        /// none is, set to Idle and given a rebuilt pen list. On stop, the selected camera is set
        /// to ClickAndTeachDeactivated.
        /// </summary>
        public void StartStopPollingTimer(bool isToStart)
        {
            if (isToStart)
            {
                _dispatcherTimer.Start();
                // Select first camera
                if (Camera == null)
                {
                    // Cameras may be empty; the selection then stays null and the block below is
                    // skipped.
                    Camera = Cameras.FirstOrDefault();
                }
                
                if (Camera != null)
                {
                    Camera.CameraState = BasePluginCamera.State.Idle;

                    CreatePenList(Camera);

                    Camera.IsDirty = true;
                }
            }
            else
            {
                _dispatcherTimer.Stop();
                if (Camera != null) // if camera is available
                {
                    Camera.CameraState = BasePluginCamera.State.ClickAndTeachDeactivated;

                    Camera.IsDirty = true; // update GUI
                }
            }
        }
        #endregion Events

        #region Polling
        /// <summary>
        /// Timer tick handler. The camera list is reconciled first, so every later step works on
        /// the current selection. With no camera, all live, tiling and preview controls are
        /// disabled and the tick ends. Any exception is logged as a warning and not rethrown, so
        /// the next tick still runs.
        /// </summary>
        private void PollCameraState(object sender, EventArgs e)
        {
            try
            {
                // The Left Shift + Ctrl + Alt chord flips the test-button visibility on each tick
                // while it stays held. The end state therefore depends on how many ticks the keys
                // were down.
                bool doShowHideTestButtons = Keyboard.IsKeyDown(Key.LeftShift) && Keyboard.IsKeyDown(Key.LeftCtrl) && Keyboard.IsKeyDown(Key.LeftAlt);

                _areTestButtonsToShow  = doShowHideTestButtons ? !_areTestButtonsToShow : _areTestButtonsToShow;
                TestButtonsVisibility = _areTestButtonsToShow ? Visibility.Visible : Visibility.Collapsed;

                CheckConnectionStatesAndOnOpenDialog();
                if (_camera == null)
                {
                    IsLiveImageEnabled = false;
                    IsLiveImageChecked = false;
                    LiveViewBackground = null;
                    IsTileAllEnabled = false;
                    IsPreviewEnabled = false;

                    return;
                }
                // The channel count is taken once, from the first camera seen, and is used for
                // every canvas Mat created later.
                if (_numberOfChannels == 0)
                {
                    _numberOfChannels = _camera.NumberOfChannels;
                }
                // Live view is blocked during tiling or picking. Tiling needs a scan head and a
                // connected, calibrated camera, and is blocked during auto calibration.
                IsLiveImageEnabled = _camera.IsConnected && !_isTilingInProgress && !_isPickingInProgress;
                IsTileAllEnabled = (_camera.ScanHead != null) && _camera.IsConnected && _camera.IsCalibrated && !_isAutoCalibrationInProgress;
                
                // Saving tiles needs a scan field image, and saving live needs live view on; both
                // are blocked during tiling and auto calibration.
                IsSaveTilesEnabled = (_camera.ScanFieldImage != null) && !_isTilingInProgress && !_isAutoCalibrationInProgress;
                IsSaveLiveEnabled = IsLiveImageChecked && !_isTilingInProgress && !_isAutoCalibrationInProgress;

                if (_isCanvasBackgroundToSet)
                {
                    // The one-shot flag from an empty job is cleared before the refresh, so the
                    // background is set once per request.
                    _isCanvasBackgroundToSet = false;
                    SetCanvasBackground();
                }

                // Camera Settings dialog was opened, store settings to be a reference state, to avoid bug #8605
                if (_camera.IsSettingseDialogOpened)
                {
                    StoreCurrentCameraSettings();
                }

                // Camera Settings dialog was canceled, reset modified settings to reference state, to avoid bug #8605
                if (_camera.IsCameraDataToReset)
                {
                    ResetCameraSettings();
                }

                // Preview in progress and not endless, stop it after 20 cycles
                if (_isPreviewInProgress && !IsPreviewEndless)
                {
                    // The post-increment compares before adding, so the values 0 to 20 pass.
                    // StartStopPreview therefore runs on the 22nd tick, and the counter starts
                    // again at 0.
                    if (_stopPreviewCounter++ > 20)
                    {
                        StartStopPreview();
                        _stopPreviewCounter = 0;
                    }
                }

                // React on state changes
                if(_camera.CameraState == BasePluginCamera.State.Neutral)
                {
                    // Neutral is turned into Idle. This if-else chain handles at most one state
                    // per tick.
                    _camera.CameraState = BasePluginCamera.State.Idle;
                }

                else if (_camera.CameraState == BasePluginCamera.State.ShowEmulatorSourceImage)
                {
                    ShowEmulatorSourceImage();
                }

                else if (_camera.CameraState == BasePluginCamera.State.CreateCalibJob)
                {
                    CreateManualOrAutoCalibrationJob();
                }

                else if (_camera.CameraState == BasePluginCamera.State.AutoCalib)
                {
                    // The in-progress checks keep a state that is still set on later ticks from
                    // starting the same calibration again.
                    if (!_isAutoCalibrationInProgress)
                    {
                        // Start automatic calibration
                        StartAutoCalibration();
                    }
                }

                else if (_camera.CameraState == BasePluginCamera.State.CalibResolution) 
                {
                    if (!_isResolutionCalibrationInProgress)
                    {
                        // Start resolution calibration
                        StartResolutionCalibration();
                    }
                }

                else if (_camera.CameraState == BasePluginCamera.State.CalibCenter)
                {
                    if (!_isCenterCalibrationInProgress)
                    {
                        // Start center calibration
                        StartCenterCalibration();
                    }
                }

                else if (_camera.CameraState == BasePluginCamera.State.CalibWaveLength1)
                {
                    // Both wavelength states share one routine: true selects the first step and
                    // false the second, each with its own progress flag.
                    if (!_isWaveLengthCalibration1InProgress)
                    {
                        // Start wave length calibration
                        StartWaveLengthCalibration(true);
                    }
                }

                else if (_camera.CameraState == BasePluginCamera.State.CalibWaveLength2)
                {
                    if (!_isWaveLengthCalibration2InProgress)
                    {
                        // Start wave length calibration
                        StartWaveLengthCalibration(false);
                    }
                }

                else if (_camera.CameraState == BasePluginCamera.State.FinishCalib)
                {
                    // Finish calibration
                    FinishCalibration();
                }

                else if (_camera.CameraState == BasePluginCamera.State.AbortCalib)
                {
                    // Abort calibration
                    AbortCalibration(true);
                }

                else if (_camera.CameraState == BasePluginCamera.State.TileRectangle)
                {
                    // Tile rectangle
                    TileRectangle();
                }

                else if(_camera.CameraState == BasePluginCamera.State.CalibFocus)
                {
                    CalibFocus();
                }

                else if (_camera.CameraState == BasePluginCamera.State.UpdateFocus)
                {
                    UpdateFocus();
                }
            }
            catch (Exception exception)
            {
                _logger.Warn($"Click&Teach: PollCameraState(): Exception: {exception.Message}");
            }
        }

        /// <summary>
        /// Reconciles the selection with the connected plugin cameras and returns whether their
        /// count changed. The bound list is rebuilt only when the count changes. Then every
        /// connected camera except the selected one is set to ClickAndTeachDeactivated. If the
        /// selection is not among the connected cameras, the first one becomes selected and Idle.
        /// Afterwards, a connected camera with an open settings dialog that is not the current
        /// camera becomes the selection.
        /// </summary>
        private bool CheckConnectionStatesAndOnOpenDialog()
        {
            var cameraList = _markerAPI.DeviceManager.Devices.Where(x => x is BasePluginCamera cd && cd.IsConnected).Select(x => (BasePluginCamera)x).ToList();

            var numberOfConnectedCameras = cameraList.Count;
            var hasNumberOfConnectedCamerasChanged = numberOfConnectedCameras != _lastNumberOfConnectedCameras;

            bool isCameraChangedAndStillInList = false;

            // Holds the selection as it stands after reconciliation, so the dialog check below
            // compares against any newly chosen camera.
            var tmpCamera = _camera;

            if (hasNumberOfConnectedCamerasChanged)
            {
                foreach (var camera in cameraList)
                {
                    if (Camera == camera)
                    {
                        isCameraChangedAndStillInList = true;
                    }
                    else
                    {
                        camera.CameraState = BasePluginCamera.State.ClickAndTeachDeactivated;
                    }

                    // Pen lists are filled for newly connected cameras that have none, as in
                    // OnJobChangedEvent.
                    if (camera.Pens == null)
                    {
                        CreatePenList(camera);
                    }
                }
                Cameras = new ObservableCollection<BasePluginCamera>(cameraList);

                if (!isCameraChangedAndStillInList)
                {
                    Camera = Cameras.FirstOrDefault();
                    tmpCamera = Camera;

                    if (Camera != null)
                    {
                        Camera.CameraState = BasePluginCamera.State.Idle;
                    }
                }

                // Storing the count makes the rebuild happen once per change rather than on every
                // tick.
                _lastNumberOfConnectedCameras = numberOfConnectedCameras;
            }
            
            foreach (BasePluginCamera camera in cameraList)
            {
                // Only the first connected camera with an open settings dialog is taken; the loop
                // stops there.
                if (camera.IsSettingseDialogOpen && camera != tmpCamera)
                {
                    Camera = camera;
                    break;
                }
            }

            return hasNumberOfConnectedCamerasChanged;
        }

        /// <summary>
        /// Takes a snapshot when the settings dialog opens, so a cancel can restore it through
        /// ResetCameraSettings. It holds the calibration-related camera values and both focus
        /// biases, index 4 of the scan head and pointer bias arrays, or 0 without a scan head. The
        /// calibration data set is deep-cloned so later edits to the live set leave the snapshot
        /// unchanged. The flag is cleared so this runs once per opening.
        /// </summary>
        private void StoreCurrentCameraSettings()
        {
            _camera.FocusBiasTmp = _camera.ScanHead != null ? _camera.ScanHead.Calibration.Bias[4] : 0;
            _camera.PointerFocusBiasTmp = _camera.ScanHead != null ? _camera.ScanHead.PointerCalibration.Bias[4] : 0;

            _camera.StandardMeasureTmp = _camera.StandardMeasure;
            _camera.FieldWidthWorldTmp = _camera.FieldWidthWorld;
            _camera.FieldHeightWorldTmp = _camera.FieldHeightWorld;
            _camera.PixelWidthWorldTmp = _camera.PixelWidthWorld;
            _camera.PixelHeightWorldTmp = _camera.PixelHeightWorld;
            _camera.CenterOffsetWorldTmp = _camera.CenterOffsetWorld;
            _camera.UpperLeftCornerWorldTmp = _camera.UpperLeftCornerWorld;
            _camera.LowerRightCornerWorldTmp = _camera.LowerRightCornerWorld;
            _camera.CalibrationDataSetTmp = _camera.CalibrationDataSet.CloneDeep();

            _camera.IsSettingseDialogOpened = false;
        }

        /// <summary>
        /// Restores the snapshot after a cancelled dialog and clears the request flag. The stored
        /// calibration data set object itself becomes the camera's set again.
        /// </summary>
        private void ResetCameraSettings()
        {
            _camera.StandardMeasure = _camera.StandardMeasureTmp;
            _camera.FieldWidthWorld = _camera.FieldWidthWorldTmp;
            _camera.FieldHeightWorld = _camera.FieldHeightWorldTmp;
            _camera.PixelWidthWorld = _camera.PixelWidthWorldTmp;
            _camera.PixelHeightWorld = _camera.PixelHeightWorldTmp;
            _camera.CenterOffsetWorld = _camera.CenterOffsetWorldTmp;
            _camera.UpperLeftCornerWorld = _camera.UpperLeftCornerWorldTmp;
            _camera.LowerRightCornerWorld = _camera.LowerRightCornerWorldTmp;
            _camera.CalibrationDataSet = _camera.CalibrationDataSetTmp;
            _camera.IsCameraDataToReset = false;

            if (_camera.ScanHead != null)
            {
                if (_camera.FocusBiasTmp != _camera.ScanHead.Calibration.Bias[4] || _camera.PointerFocusBiasTmp != _camera.ScanHead.PointerCalibration.Bias[4])
                {
                    _camera.ScanHead.Calibration.Bias[4] = _camera.FocusBiasTmp;
                }

                // Both biases are written back whatever the comparison above found.
                // OnUpdateCardConfiguration is then called to apply the restored calibration.
                _camera.ScanHead.Calibration.Bias[4] = _camera.FocusBiasTmp;
                _camera.ScanHead.PointerCalibration.Bias[4] = _camera.PointerFocusBiasTmp;
                _camera.ScanHead.OnUpdateCardConfiguration();
            }
        }

        /// <summary>
        /// Renders one live frame. The canvas Mat is kept while its size matches the view and its
        /// channel count matches the frame; otherwise a new one is made with the cached channel
        /// count. A rotation is applied only when one is set and no tiling is running. The frame is
        /// letterboxed, published as the view background, and the crosshairs are recomputed from
        /// the scaled size.
        /// </summary>
        private void PutImageInLiveViewCanvas(Mat pictureMat)
        {
            var canvasWidth = LiveViewWidth;
            var canvasHeight = LiveViewHeight;

            // Create a new canvas
            if (_liveViewCanvasMat == null ||
                LiveViewWidth != _liveViewCanvasMat.Cols || LiveViewHeight != _liveViewCanvasMat.Rows ||
                pictureMat.NumberOfChannels != _liveViewCanvasMat.NumberOfChannels)
            {
                _liveViewCanvasMat = new Mat((int)canvasHeight, (int)canvasWidth, DepthType.Cv8U, _numberOfChannels);
            }

            Mat rotatedPictureMat = null;
            if (!_isTilingInProgress && _liveViewRotation != 0)
            {
                // Rotating a clone leaves the caller's Mat unrotated. The clone is disposed once
                // it has been copied into the canvas.
                pictureMat = rotatedPictureMat = pictureMat.Clone(); // Clone it so that the original image is not affected
                BasePluginCamera.RotateStep90(pictureMat, (BasePluginCamera.Rotation)_liveViewRotation);
            }

            var scaledPictureSize = PutPictureCenteredInCanvas(pictureMat, _liveViewCanvasMat);
            rotatedPictureMat?.Dispose();

            // A new brush object is assigned for each frame, so the binding sees a changed value
            // every time.
            var background = new ImageBrush(BasePluginCamera.CreateBitmapSourceFromMat(_liveViewCanvasMat));
            LiveViewBackground = background;

            RecalcLiveViewCrossHairs(scaledPictureSize);
        }

        /// <summary>
        /// Scales the picture to fit the canvas while keeping its aspect ratio, centres it on white
        /// and returns the scaled size. A picture relatively wider than the canvas spans the full
        /// width with bands above and below. A relatively taller one spans the full height with
        /// bands left and right. Example: 1280x960 (AR 1.33) in an 800x400 canvas (AR 2) is taller,
        /// so it becomes 533x400 at x = 133.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private Size PutPictureCenteredInCanvas(Mat pictureMat, Mat canvasMat)
        {
            var pictureWidth = pictureMat.Cols;
            var pictureHeight = pictureMat.Rows;
            var pictureAR = (double)pictureWidth / pictureHeight;

            var canvasWidth = (double)canvasMat.Cols;
            var canvasHeight = (double)canvasMat.Rows;
            var canvasAR = (double)canvasWidth / canvasHeight;

            double newWidth;
            double newHeight;
            double newX;
            double newY;

            if (pictureAR >= 1 && canvasAR >= 1 && (pictureAR >= canvasAR) ||
                pictureAR >= 1 && canvasAR < 1 && pictureAR >= canvasAR)
            {
                newWidth = canvasWidth;
                newHeight = newWidth / pictureAR;
                newX = 0;
                newY = (canvasHeight - newHeight) / 2;
            }

            else if (pictureAR >= 1 && canvasAR >= 1 && (pictureAR < canvasAR) ||
                     (pictureAR < 1 && canvasAR >= 1 && pictureAR <= canvasAR) ||
                     (pictureAR < 1 && canvasAR < 1 && pictureAR < canvasAR))
            {
                newHeight = canvasHeight;
                newWidth = newHeight * pictureAR;
                newX = (canvasWidth - newWidth) / 2;
                newY = 0;
            }

            else
            {
                newWidth = canvasWidth;
                newHeight = canvasHeight;
                newX = 0;
                newY = 0;
            }
            
            Size scaledPictureSize = new Size((int)newWidth, (int)newHeight);

            Mat scaledPictureMat = new Mat();

            // With the attribute on this method, an AccessViolationException from the native
            // resize reaches this catch on .NET Framework. The canvas is then left untouched, but
            // the computed size is still returned.
            try
            {
                CvInvoke.Resize(pictureMat, scaledPictureMat, scaledPictureSize, 0, 0, Inter.Linear);
            }
            catch (AccessViolationException) 
            {
                scaledPictureMat.Dispose();
                return scaledPictureSize;
            }

            // The canvas is filled with 255 in each of its channels, so the bands around the
            // picture come out white.
            if (canvasMat.NumberOfChannels == 4)
            {
                canvasMat.SetTo(new MCvScalar(255, 255, 255, 255));
            }
            else if (canvasMat.NumberOfChannels == 3)
            {
                canvasMat.SetTo(new MCvScalar(255, 255, 255));
            }
            else
            {
                canvasMat.SetTo(new MCvScalar(255));
            }
            // The offsets and the size are truncated to int, so a 533.3 px width becomes 533 and a
            // band can be one pixel wider on one side.
            BasePluginCamera.PutMatIntoMat(scaledPictureMat, (int)newX, (int)newY, canvasMat);
            scaledPictureMat.Dispose();

            return scaledPictureSize;
        }

        /// <summary>
        /// Places the crosshair at the camera's calibrated centre offset inside the picture, then
        /// turns it about the canvas centre by the live-view rotation. The offset is a fraction of
        /// the world field size, with y flipped because image rows grow downward. Example: field
        /// width 10, offset x 1 and picture width 400 give 1/10 * 400 + 200 = 240 px, plus half of
        /// any extra canvas width.
        /// </summary>
        private void RecalcLiveViewCrossHairs(Size scaledPictureSize)
        {
            if (!IsLiveImageChecked || Camera == null) return;

            // The picture was turned before scaling. For steps 1 and 3 (90 and 270 degrees), width
            // and height are swapped back to the unrotated frame, where the centre offset is
            // measured.
            bool rotated = LiveViewRotation == 1 || LiveViewRotation == 3;
            double rotatedPictureWidth = rotated ? scaledPictureSize.Height : scaledPictureSize.Width;
            double rotatedPictureHeight = rotated ? scaledPictureSize.Width : scaledPictureSize.Height;

            var canvasWidth = _liveViewCanvasMat.Width;
            var canvasHeight = _liveViewCanvasMat.Height;

            // This factor is world units per displayed pixel. CrossHairsSize times 1000, divided
            // by it and halved, gives the arm length in canvas pixels. Example: field width 20000
            // over 400 px gives 50, so a size of 1 becomes 1000 / 50 / 2 = 10 px per arm.
            var pixelToWorldFactor =  _camera.FieldWidthWorld / scaledPictureSize.Width;
            double crossHairsSize = CrossHairsSize * 1000 / pixelToWorldFactor / 2.0;

            var xCoordOffset = (Camera.CenterOffsetWorld.x / Camera.FieldWidthWorld) * rotatedPictureWidth + rotatedPictureWidth / 2.0;
            var yCoordOffset = (rotatedPictureHeight / 2.0) - (Camera.CenterOffsetWorld.y / Camera.FieldHeightWorld) * rotatedPictureHeight;

            double xCoord = xCoordOffset;
            double yCoord = yCoordOffset;
             
            // The letterbox band is added only on an axis where the canvas is larger than the
            // picture.
            if (canvasWidth > rotatedPictureWidth)
            {
                xCoord = xCoordOffset + (canvasWidth - rotatedPictureWidth) / 2.0;
            }

            if (canvasHeight > rotatedPictureHeight)
            {
                yCoord = (canvasHeight - rotatedPictureHeight) / 2.0 + yCoordOffset;
            }

            dvec4 beforeRotate = new dvec4(xCoord, yCoord, 0, 1);
            dvec4 rotate_center = new dvec4(canvasWidth / 2.0, canvasHeight / 2.0, 0, 1);

            double angleRad;
            switch (LiveViewRotation)
            {
                case 1:
                    angleRad = Math.PI / 2;
                    break;
                case 2:
                    angleRad = Math.PI;
                    break;
                case 3:
                    angleRad = 3 * Math.PI / 2;
                    break;
                default:
                    angleRad = 0;
                    break;
            }

            // Shifts the point to the canvas centre, rotates it about z and shifts it back. For
            // example, step 2 maps (x, y) to (width - x, height - y).
            var afterRotate = dmat4.RotateZ(angleRad) * (beforeRotate - rotate_center) + rotate_center;

            CrossHairsLeftX = afterRotate.x - crossHairsSize;
            CrossHairsRightX = afterRotate.x + crossHairsSize;
            CrossHairsRightY = CrossHairsLeftY = afterRotate.y;
            CrossHairsTopX = CrossHairsDownX = afterRotate.x;
            CrossHairsTopY = afterRotate.y - crossHairsSize;
            CrossHairsDownY = afterRotate.y + crossHairsSize;

            CrossHairsStroke = new SolidColorBrush() { Color = CrossHairsColor };
            CrossHairsStrokeThickness = CrossHairsThickness;

            AlignmentLineP1X = 0;
            double newAlignmentPosition = (100 - AlignmentLinePosition);
            var offsetTopAndBottom = (canvasHeight - scaledPictureSize.Height) / 2;
            AlignmentLineP1Y = offsetTopAndBottom + (scaledPictureSize.Height) * newAlignmentPosition / 100.0;
            AlignmentLineP2X = canvasWidth;
            AlignmentLineP2Y = offsetTopAndBottom + (scaledPictureSize.Height) * newAlignmentPosition / 100.0;
        }

        /// <summary>
        /// For an emulated camera with a scan controller, replaces the transformed scan field image
        /// with the emulator's full source picture drawn into an image of the same size. It then
        /// refreshes the background and zooms onto the scan field. The state returns to Idle in
        /// every case, so each request is handled once.
        /// </summary>
        private void ShowEmulatorSourceImage()
        {
            if(_camera.IsEmulator && GetUsedScanController(_camera) != null)
            {

                // The old image is disposed before it is replaced, because a Mat holds native
                // memory.
                _camera.TransformedScanFieldImage?.Dispose();
                _camera.TransformedScanFieldImage = new Mat(_camera.BigPictureMat.Height, _camera.BigPictureMat.Width, DepthType.Cv8U, _numberOfChannels);

                PutPictureCenteredInCanvas(_camera.BigPictureMat, _camera.TransformedScanFieldImage);
                SetCanvasBackground();

                var scanFieldPosWrld = GetScanFieldPositionWrld();
                _eventAggregator.GetEvent<ZoomToRectangleEvent>().Publish(scanFieldPosWrld);
            }
            _camera.CameraState = BasePluginCamera.State.Idle;
        }
        #endregion Polling

        #region Calibration
        /// <summary>
        /// Takes a picture at the camera's focus level, then proposes x positions for two guide
        /// lines. The left one comes from the stored mark ratio across the scan field. The right
        /// one lies the standard measure further on, scaled from camera field width to scan field
        /// width. Positions outside the scan field are clamped to its edges, then the job is hidden
        /// and the lines are published.
        /// </summary>
        private void StartResolutionCalibration()
        {
            if(GetUsedScanController(_camera) == null)
            {
                AbortCalibration(false); 
                return;
            }

            var point = new dvec3(0, 0, (double)_camera.FocusLevel);
            if (!PrepareCalibrationAndTakePicture(point, false, out bool isStreaming))
            {
                return;
            }

            _isResolutionCalibrationInProgress = true;

            var leftFoundPoint = CalcWorldCoordinatesFromPointRatios2(new dvec2(_camera.LeftFieldWidthCalibrationMarkRatio, 0));
            var scanFieldSizeX = _camera.ScanHead.FieldSize.x;

            // Example: standard measure 10 over a camera field width of 40 gives ratio 0.25, so on
            // a scan field 100 wide the right line sits 25 right of the left one. A zero camera
            // width falls back to ratio 1.
            var ratio = _camera.FieldWidthWorld == 0 ? 1 : _camera.StandardMeasure / _camera.FieldWidthWorld;
            var markWidth = scanFieldSizeX * ratio;
            var rightFoundPoint = leftFoundPoint.x + markWidth;

            var jobOffsetPosition = GetScanHeadOffsetWrld();
            var scanFieldXLeft = jobOffsetPosition.x - _camera.ScanHead.FieldSize.x / 2;
            var scanFieldXRight = jobOffsetPosition.x + _camera.ScanHead.FieldSize.x / 2;

            if (leftFoundPoint.x < scanFieldXLeft || leftFoundPoint.x > scanFieldXRight)
            {
                leftFoundPoint.x = scanFieldXLeft;
            }

            // A NaN value fails every comparison, so it is tested on its own and replaced by the
            // right edge.
            if (double.IsNaN(rightFoundPoint) || rightFoundPoint < scanFieldXLeft || rightFoundPoint > scanFieldXRight)
            {
                rightFoundPoint = scanFieldXRight;
            }

            var calibrationPoints = new dvec2(leftFoundPoint.x, rightFoundPoint);

            _eventAggregator.GetEvent<ChangeJobVisibilityEvent>().Publish(false);
            _eventAggregator.GetEvent<CreateOrDeleteResolutionCalibrationGuideLinesEvent>().Publish(calibrationPoints);

            if (!isStreaming)
            {
                StartStopLiveImage();
            }
        }

        /// <summary>
        /// Shared setup for a calibration step. It checks that the camera's scan controller is part
        /// of the active job and computes the transforms. It switches the camera to its maximum
        /// frame size, keeping the old size in fields, starts live view if needed, points the
        /// mirrors and grabs one picture. Each failure sets AbortCalib for the next poll tick and
        /// returns false. isStreaming reports whether live view ran before the call.
        /// </summary>
        private bool PrepareCalibrationAndTakePicture(dvec3 pointWrld, bool transformPoint, out bool isStreaming)
        {
            isStreaming = _camera.IsStreaming;

            // The emulator path replaces both transforms with identity for the shot, so the
            // originals are saved here and restored after the picture.
            dmat4 tmpFieldTrafo = _camera.FieldTrafo;
            dmat4 tmpProcessTrafo = _camera.ProcessTrafo;

            var scanController = GetUsedScanController(_camera);

            if (scanController == null || _camera == null)
            {
                _camera.CameraState = BasePluginCamera.State.AbortCalib;
                return false;
            }

            // Check if the scan controller is used in the active job
            if (!_jobDefinitionService.ActiveJobDefinition.ScanControllers.Contains(scanController))
            {
                var title = GUIResources.ClickAndTeachConfigurationError;
                var message = _camera.PluginMetadata.ShortLabel + ": \n" + GUIResources.ClickAndTeachScanControllerNotUsedInJob;
                _camera.CameraState = BasePluginCamera.State.AbortCalib;
                ShowMessage(title, message);
                return false;
            }

            // Calc trafos
            if (!GetFieldAndProcessTrafo(out dmat4 fieldTrafo, out dmat4 processTrafo, out dmat4 scanTrafo))
            {
                _camera.CameraState = BasePluginCamera.State.AbortCalib;
                return false;
            }

            // Check if camera field size is defined
            _oldCameraWidthPixel = _camera.FieldWidthPixel;
            _oldCameraHeightPixel = _camera.FieldHeightPixel;
            // Calibration works on the full sensor frame. If the camera rejects the maximum size,
            // the step aborts with a message quoting that size.
            if (!_camera.SetCameraWidthAndHeight(_camera.FieldWidthMaxPixel, _camera.FieldHeightMaxPixel))
            {
                var details = string.Format(GUIResources.ClickAndTeachCameraFieldSizeCouldNotBeSet, _camera.FieldWidthMaxPixel, _camera.FieldHeightMaxPixel);
                _camera.CameraState = BasePluginCamera.State.AbortCalib;
                ShowMessage(GUIResources.ClickAndTeachConfigurationError, details);
                return false;
            }

            if (!isStreaming)
            {
                StartStopLiveImage();
            }

            // Calc output position
            var beamPos = pointWrld;
            // With transformPoint, the world point is mapped into beam coordinates through the
            // inverse scan transform. z is taken from the requested point in both cases.
            if (transformPoint)
            {
                var tmp = scanTrafo.Inverse * new dvec4(pointWrld, 1);
                beamPos = tmp.xyz;
            }
            beamPos.z = pointWrld.z;

            _eventAggregator.GetEvent<ClickAndTeachTilingOrCalibratingEvent>().Publish(true);

            // An emulated camera is shot with identity transforms and the untransformed world
            // point; a real one uses the scan transform and the beam position.
            if (_camera.IsEmulator)
            {
                _camera.ProcessTrafo = _camera.FieldTrafo = dmat4.Identity;
                SetMirrorPositions(scanController, dmat4.Identity, pointWrld, out _);
            }
            else
            {
                SetMirrorPositions(scanController, scanTrafo, beamPos, out _);
            }

            Mat currentScanFieldImage = _camera.TakePictureMat(false, _crossHairsSize, _crossHairsThickness, _crossHairsColor, 1.0);

            if (_camera.IsEmulator)
            {
                _camera.FieldTrafo = tmpFieldTrafo;
                _camera.ProcessTrafo = tmpProcessTrafo;
            }

            if (currentScanFieldImage == null)
            {
                _camera.CameraState = BasePluginCamera.State.AbortCalib;

                return false;
            }

            // Example: a 1920x1080 picture in the resulting 1920x1920 image fills the width and
            // leaves 420 px white bands above and below.
            var newImageSize = Math.Max(_camera.FieldWidthMaxPixel, _camera.FieldHeightMaxPixel);

            _camera.TransformedScanFieldImage?.Dispose();
            _camera.TransformedScanFieldImage = new Mat(newImageSize, newImageSize, DepthType.Cv8U, _numberOfChannels);

            // Generate a big picture with picture centered
            PutPictureCenteredInCanvas(currentScanFieldImage, _camera.TransformedScanFieldImage);
            SetCanvasBackground();
            var scanFieldPosWrld = GetScanFieldPositionWrld();
            _eventAggregator.GetEvent<ZoomToRectangleEvent>().Publish(scanFieldPosWrld);

            return true;
        }

        /// <summary>
        /// Returns the scan field as a world rectangle centred on the scan head offset, with X and
        /// Y at its minimum corner. Example: offset (50, 30) and field 100x60 give Rect(0, 0, 100,
        /// 60).
        /// </summary>
        private Rect GetScanFieldPositionWrld()
        {
            var offsetPosition = GetScanHeadOffsetWrld();

            var scanFieldSizeX = _camera.ScanHead.FieldSize.x;
            var scanFieldSizeY = _camera.ScanHead.FieldSize.y;

            var centerPoint = offsetPosition;
            var xLeft = centerPoint.x - scanFieldSizeX / 2;
            var yTop = centerPoint.y - scanFieldSizeY / 2;

            var rect = new Rect(xLeft, yTop, scanFieldSizeX, scanFieldSizeY);

            return rect;
        }

        /// <summary>
        /// Maps ratios across the scan field rectangle to world coordinates, with (0, 0) at the
        /// minimum corner and (1, 1) at the opposite one. With the rectangle above, the ratio
        /// (0.25, 0) gives (25, 0).
        /// </summary>
        private dvec2 CalcWorldCoordinatesFromPointRatios2(dvec2 pointRatios)
        {
            var scanFieldRectWrld = GetScanFieldPositionWrld();

            var foundPointWrldX = scanFieldRectWrld.X + (scanFieldRectWrld.Width * pointRatios.x);
            var foundPointWrldY = scanFieldRectWrld.Y + (scanFieldRectWrld.Height * pointRatios.y);

            var foundPointWrld = new dvec2(foundPointWrldX, foundPointWrldY);

            return foundPointWrld;
        }
        #endregion Calibration
    }
}
