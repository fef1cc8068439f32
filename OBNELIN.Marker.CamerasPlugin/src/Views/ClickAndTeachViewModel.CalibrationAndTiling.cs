/*
 * Runs the camera calibrations (resolution, center offset, and a two-part wavelength calibration),
 * the focus helpers, and the tiling runs for the click-and-teach view. Each calibration starts
 * with a check for a scan controller and a picture taken through PrepareCalibrationAndTakePicture.
 * It then sets an in-progress flag, hides the job and publishes guideline events. When the GUI
 * reports the placed guidelines, the matching On...LinesSet handler writes the derived values to
 * _camera and restores its pixel size from _oldCameraWidthPixel/_oldCameraHeightPixel.
 * FinishCalibration and AbortCalibration read the same in-progress flags to publish finished
 * events. Tiling builds a grid of tile midpoints and hands it to PickingThread, on another thread
 * in GUI use or synchronously otherwise.
 */
namespace OBNELIN.Marker.CamerasPlugin.Views
{
    using GlmSharp;
    using Prism.Mvvm;
    using Prism.Services.Dialogs;
    using OBNELIN.Marker.Device;
    using OBNELIN.Marker.GUI.Common;
    using OBNELIN.Marker.GUI.Common.Events;
    using OBNELIN.Marker.GUI.Common.Interactivity;
    using OBNELIN.Marker.GUI.Common.Properties;
    using OBNELIN.Marker.GUI.Events;
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Input;
    using VectorGraphicUtils = OBNELIN.Marker.VectorGraphicElement.Utils;

    public partial class ClickAndTeachViewModel : BindableBase
    {
        #region Calibrate Center
        /// <summary>
        /// Captures an image at the camera field midpoint, then shows guidelines at the currently
        /// stored center offset, mapped into scan-field world coordinates. For example, with
        /// FieldSize.x 100 and 1280x960 pixels, camHeight is 75. An offset x of 2 in a
        /// FieldWidthWorld of 40 is 5%, which places the line at 5 plus the scan head offset x.
        /// </summary>
        void StartCenterCalibration()
        {
            if (GetUsedScanController(_camera) == null)
            {
                // With isToReset false, the camera pixel size is not restored and no configuration
                // error can be shown. Only the flag-driven cleanup runs.
                AbortCalibration(/*isToReset*/false);
                return;
            }

            dvec3 cameraFieldMidpointWrld = new dvec3(0, 0, _camera.FocusLevel);

            //capture a new image
            bool isToStopLiveImage;
            bool isSuccessful = PrepareCalibrationAndTakePicture(cameraFieldMidpointWrld, /*isForResolutionCalibration*/true, out isToStopLiveImage);
            if (!isSuccessful)
            {
                // The center flag is still unset at this point, so Finish or Abort publish no
                // center event for this attempt.
                return;
            }

            // Set only after a successful capture. AbortCalibration uses it to decide whether to
            // restore the saved offset.
            _isCenterCalibrationInProgress = true;

            //save settings for reset case
            _oldCenterOffsetX = _camera.CenterOffsetWorld.x;
            // These two values are what AbortCalibration writes back into CenterOffsetWorld.
            _oldCenterOffsetY = _camera.CenterOffsetWorld.y;

            //calculate position of guideline (show at center of image)
            dvec2 scanHeadOffsetWrld = GetScanHeadOffsetWrld().xy;
            double camWidth = _camera.ScanHead.FieldSize.x;
            // The height is derived from the scan field width and the camera's pixel aspect ratio,
            // not from FieldSize.y. OnCenterCalibrationLinesSet uses the same derivation to invert
            // this mapping.
            double camHeight = (camWidth * _camera.FieldHeightPixel) / _camera.FieldWidthPixel;
            double offsetXPercent = _camera.CenterOffsetWorld.x / _camera.FieldWidthWorld;
            double offsetYPercent = _camera.CenterOffsetWorld.y / _camera.FieldHeightWorld;
            double xImagePosWrld = (camWidth * offsetXPercent) + scanHeadOffsetWrld.x;
            double yImagePosWrld = (camHeight * offsetYPercent) + scanHeadOffsetWrld.y;

            dvec2 posWrld = new dvec2(xImagePosWrld, yImagePosWrld);
            // The job stays hidden while guidelines are shown. FinishCalibration and
            // AbortCalibration publish true again.
            _eventAggregator.GetEvent<ChangeJobVisibilityEvent>().Publish(/*isJobVisible*/false);

            _eventAggregator.GetEvent<CreateOrDeleteCenterCalibrationGuideLinesEvent>().Publish(
                (/*isToCreate*/true, _camera.FieldWidthWorld, _camera.FieldHeightWorld, posWrld));

            // When the out flag is false, StartStopLiveImage toggles the live image. When it is
            // true, the live image is left as PrepareCalibrationAndTakePicture set it.
            if (!isToStopLiveImage)
            {
                StartStopLiveImage();
            }
        }

        /// <summary>
        /// Part 1 targets the upper left corner and part 2 the lower right corner. The picture is
        /// centered on that corner plus the center offset, and the guideline cross starts at the
        /// mark ratio stored by the previous run of that part.
        /// </summary>
        void StartWaveLengthCalibration(bool isPart1)
        {
            if (GetUsedScanController(_camera) == null)
            {
                AbortCalibration(/*isToReset*/false);
                return;
            }

            dvec3 camImageMidpointWrld;
            dvec2 posWrld;

            if (isPart1)
            {
                // The flag is set before the capture, so it stays set if the capture fails below.
                _isWaveLengthCalibration1InProgress = true;
                camImageMidpointWrld = new dvec3(_camera.UpperLeftCornerWorld + _camera.CenterOffsetWorld, _camera.FocusLevel);
                posWrld = CalcWorldCoordinatesFromPointRatios1(_camera.UpperLeftCornerCalibrationMarkRatio);
            }
            else
            {
                _isWaveLengthCalibration2InProgress = true;
                camImageMidpointWrld = new dvec3(_camera.LowerRightCornerWorld + _camera.CenterOffsetWorld, _camera.FocusLevel);
                posWrld = CalcWorldCoordinatesFromPointRatios1(_camera.LowerRightCornerCalibrationMarkRatio);
            }

            // The scale factor is forced to 1,1 only for the capture, so the picture is taken
            // without the previous wavelength correction. It is restored before the success check,
            // so a failed capture still leaves the old factor in place.
            dvec2 oldScaleFactor = _camera.WaveLengthScaleFactor;
            _camera.WaveLengthScaleFactor = new dvec2(1f, 1f);

            //capture a new image
            bool isToStopLiveImage;
            bool isSuccessful = PrepareCalibrationAndTakePicture(camImageMidpointWrld, /*isForResolutionCalibration*/true, out isToStopLiveImage);

            _camera.WaveLengthScaleFactor = oldScaleFactor;

            if (!isSuccessful)
            {
                return;
            }

            //show guideline cross
            _eventAggregator.GetEvent<ChangeJobVisibilityEvent>().Publish(/*isJobVisible*/false);
            _eventAggregator.GetEvent<CreateOrDeleteWaveLengthCalibrationGuideLinesEvent>().Publish(posWrld);

            if (!isToStopLiveImage)
            {
                StartStopLiveImage();
            }
        }

        /// <summary>
        /// Maps ratios of the scan field rectangle to world coordinates. For example, ratio (0.25,
        /// -0.1) in a 100x80 field with head offset (10, 0) gives (35, -8).
        /// </summary>
        dvec2 CalcWorldCoordinatesFromPointRatios1(dvec2 pointRatios)
        {
            dvec3 scanHeadOffset = GetScanHeadOffsetWrld();
            Rect scanField = GetScanFieldPositionWrld();
            return new dvec2(pointRatios.x * scanField.Width, pointRatios.y * scanField.Height) + scanHeadOffset.xy;
        }

        /// <summary>
        /// Publishes a non-aborted finished event for each calibration whose flag is set, then
        /// shows the job and ends the tiling/calibrating mode. The camera state is not changed
        /// here.
        /// </summary>
        void FinishCalibration()
        {
            if (_isResolutionCalibrationInProgress)
            {
                _isResolutionCalibrationInProgress = false;
                _eventAggregator.GetEvent<ResolutionCalibrationFinishedEvent>().Publish(/*isAborted*/false);
            }
            if (_isCenterCalibrationInProgress)
            {
                _isCenterCalibrationInProgress = false;
                _eventAggregator.GetEvent<CenterCalibrationFinishedEvent>().Publish(/*isAborted*/false);
            }
            if (_isWaveLengthCalibration1InProgress)
            {
                //is already finished in OnWaveLengthCalibrationLinesSet()
                _eventAggregator.GetEvent<WaveLengthCalibrationFinishedEvent>().Publish(/*isAborted*/false);
            }
            if (_isWaveLengthCalibration2InProgress)
            {
                _isWaveLengthCalibration2InProgress = false;
                _eventAggregator.GetEvent<WaveLengthCalibrationFinishedEvent>().Publish(/*isAborted*/false);
            }

            _eventAggregator.GetEvent<ChangeJobVisibilityEvent>().Publish(/*isJobVisible*/true);
            _eventAggregator.GetEvent<ClickAndTeachTilingOrCalibratingEvent>().Publish(/*isTilingOrCalibrating*/false);
        }

        /// <summary>
        /// Optionally restores the camera pixel size first, then publishes an aborted finished
        /// event for each active calibration. It always re-shows the job, leaves tiling/calibrating
        /// mode, and returns the camera to Idle.
        /// </summary>
        void AbortCalibration(bool isToReset)
        {
            bool set = false;
            if (isToReset)
            {
                set = _camera.SetCameraWidthAndHeight(_oldCameraWidthPixel, _oldCameraHeightPixel);
            }

            // The variable set is also false when no reset was requested. The isToReset check
            // limits the message to a restore that actually failed.
            if (!set && isToReset)
            {
                string detailedMessage = String.Format(GUIResources.ClickAndTeachCameraFieldSizeCouldNotBeSet, _oldCameraWidthPixel, _oldCameraHeightPixel);
                ShowMessage(GUIResources.ClickAndTeachConfigurationError, detailedMessage);
            }

            if (_isResolutionCalibrationInProgress)
            {
                _isResolutionCalibrationInProgress = false;
                _eventAggregator.GetEvent<ResolutionCalibrationFinishedEvent>().Publish(/*isAborted*/true);
            }
            if (_isCenterCalibrationInProgress)
            {
                _isCenterCalibrationInProgress = false;
                // Writes back the offset saved in StartCenterCalibration, so a half-done center
                // calibration leaves no trace.
                _camera.CenterOffsetWorld = new dvec2(_oldCenterOffsetX, _oldCenterOffsetY);
                _camera.IsDirty = true;
                _eventAggregator.GetEvent<CenterCalibrationFinishedEvent>().Publish(/*isAborted*/true);
            }
            // Both wavelength parts share one aborted event and are cleared together.
            if (_isWaveLengthCalibration1InProgress || _isWaveLengthCalibration2InProgress)
            {
                _isWaveLengthCalibration1InProgress = false;
                _isWaveLengthCalibration2InProgress = false;
                _eventAggregator.GetEvent<WaveLengthCalibrationFinishedEvent>().Publish(/*isAborted*/true);
            }

            _eventAggregator.GetEvent<ChangeJobVisibilityEvent>().Publish(/*isJobVisible*/true);
            _eventAggregator.GetEvent<ClickAndTeachTilingOrCalibratingEvent>().Publish(/*isTilingOrCalibrating*/false);

            _logger.Trace($"Click&Teach: AbortCalibration(): Calibration aborted.");

            //unselect calibration button and set state back to not in calibration
            _camera.CameraState = BasePluginCamera.State.Idle;
            _camera.IsDirty = true;
        }
        #endregion

        #region Tiling
        /// <summary>
        /// Covers the user's selection rectangle with camera tiles around its midpoint, which is
        /// moved into the scan field first. The column count is ceil(width / FieldWidthWorld /
        /// _overlappingFactor). For example, a width of 100, a field of 40 and a factor of 0.8 give
        /// 3.125, which becomes 4 columns.
        /// </summary>
        internal void TileRectangle()
        {
            if (GetUsedScanController(_camera) == null)
            {
                // Without a scan controller, only the state is reset. No tiling starts and no
                // events are sent.
                _camera.CameraState = BasePluginCamera.State.Idle;
                return;
            }

            double rectangleWidthWorld = (Math.Abs(_selectionRectangleEndPointWrld.x - _selectionRectangleStartPointWrld.x));
            double rectangleHeightWorld = (Math.Abs(_selectionRectangleEndPointWrld.y - _selectionRectangleStartPointWrld.y));
            dvec3 midpointWrld = _selectionRectangleStartPointWrld + ((_selectionRectangleEndPointWrld - _selectionRectangleStartPointWrld) / 2);

            midpointWrld = GetPointInScanfield(midpointWrld, /*shallSearchNearestGoodPoint*/false);

            int colNum = (int)Math.Ceiling((rectangleWidthWorld / _camera.FieldWidthWorld) / _overlappingFactor);
            int rowNum = (int)Math.Ceiling((rectangleHeightWorld / _camera.FieldHeightWorld) / _overlappingFactor);

            List<dvec3> listOfMidpoints_plus_PickingOrder = CreateListOfTileMidpoints(midpointWrld, /*isCentered*/true, rowNum, colNum, /*tileInSerpentine*/true);

            // Modifier keys are read only in GUI use and are false otherwise. isShiftOrCtrlDown
            // reads Left Shift alone.
            bool isShiftOrCtrlDown = _isUsedByGUI ? Keyboard.IsKeyDown(Key.LeftShift) : false;
            bool isCtrlDown = _isUsedByGUI ? Keyboard.IsKeyDown(Key.LeftCtrl) : false;
            bool isAltDown = _isUsedByGUI ? Keyboard.IsKeyDown(Key.LeftAlt) : false;

            // PickingThread receives this array as its single argument, so the element order must
            // stay as it is. isCalib false marks a plain tiling run.
            var fireAndForgetParameter = new object[] { this, midpointWrld, listOfMidpoints_plus_PickingOrder, /*isCalib*/false, isShiftOrCtrlDown, isCtrlDown, isAltDown };
            // In GUI use, the picking runs through StartPickingThread. Otherwise PickingThread
            // runs inline and this call blocks until it returns.
            if (_isUsedByGUI)
            {
                StartPickingThread(fireAndForgetParameter);
            }
            else
            {
                PickingThread(fireAndForgetParameter);
            }

            // The state goes to Idle right after the start, even while a GUI picking thread may
            // still be running.
            _camera.CameraState = BasePluginCamera.State.Idle;
        }

        /// <summary>
        /// Ensures the live image is on, then moves Z to 0. SetFocus is called only when Z was not
        /// already 0.
        /// </summary>
        internal void CalibFocus()
        {
            if (!_camera.IsStreaming)
            {
                StartStopLiveImage();
            }

            if (ZCoordinate != 0)
            {
                ZCoordinate = 0;
                SetFocus();
            }

            _camera.CameraState = BasePluginCamera.State.Idle;
        }

        /// <summary>
        /// Ensures the live image is on, then copies the camera's focus level into ZCoordinate
        /// without calling SetFocus.
        /// </summary>
        internal void UpdateFocus()
        {
            if (!_camera.IsStreaming)
            {
                StartStopLiveImage();
            }

            ZCoordinate = _camera.FocusLevel;

            _camera.CameraState = BasePluginCamera.State.Idle;
        }
        #endregion
        #region Automatic Field Calibration
        /// <summary>
        /// Clears the cursor override and the success flag, then shows the general dialog with a
        /// single OK action whose result is ignored. Prism's ShowDialog is modal, so the
        /// in-progress flag and the Idle state are set after the dialog closes.
        /// </summary>
        void ShowAutoCalibrationSuccessfulDialog()
        {
            string message = GUIResources.ClickAndTeachAutoCalibrationSuccessful;

            Mouse.OverrideCursor = null;
            _autoCalibrationSuccessful = false;

            List<ConfirmationAction> actions = new List<ConfirmationAction> {
                 new ConfirmationAction {
                     Title = GUIResources.Dashok,
                     IsInteractionEnd = true,
                     IsDefaultHandler = true
                 }
            };

            IDialogParameters generalDialogParameters = new DialogParameters
            {
                { "InternalTitle", GUIResources.ClickAndTeachAutoCalibration },
                { "Content", message },
                { "ConfirmationType", ConfirmationType.OK },
                { "Actions", actions }
            };
            _dialogService.ShowDialog("GeneralDialog", generalDialogParameters, (x) => { });
            _isAutoCalibrationInProgress = false;

            _camera.CameraState = BasePluginCamera.State.Idle;
            _camera.IsDirty = true;
        }

        /// <summary>
        /// Same sequence as the success dialog, differing only in the message and in resetting
        /// _autoCalibrationFailed.
        /// </summary>
        void ShowAutoCalibrationFailedDialog()
        {
            string message = GUIResources.ClickAndTeachAutoCalibrationFailed;

            Mouse.OverrideCursor = null;
            _autoCalibrationFailed = false;

            List<ConfirmationAction> actions = new List<ConfirmationAction> {
                 new ConfirmationAction {
                     Title = GUIResources.Dashok,
                     IsInteractionEnd = true,
                     IsDefaultHandler = true
                 }
            };

            IDialogParameters generalDialogParameters = new DialogParameters
            {
                { "InternalTitle", GUIResources.ClickAndTeachAutoCalibration },
                { "Content", message },
                { "ConfirmationType", ConfirmationType.OK },
                { "Actions", actions }
            };
            _dialogService.ShowDialog("GeneralDialog", generalDialogParameters, (x) => { });
            _isAutoCalibrationInProgress = false;

            _camera.CameraState = BasePluginCamera.State.Idle;
            _camera.IsDirty = true;
        }
        #endregion


        #region Events from GUI: Calibration Lines set
        /// <summary>
        /// Derives the camera's world size from the distance between the two placed guidelines. The
        /// width axis is used for landscape pixel sizes and the height axis otherwise. For example,
        /// lines at 10 and 30 give 20; with FieldSize.x 100 and an image width of 1000,
        /// new_camWidth is 200. With 1280x960 pixels and StandardMeasure 10, focus is 64,
        /// new_camHeight is 48 and PixelWidthWorld is 0.05.
        /// </summary>
        void OnResolutionCalibrationLinesSet((double x1, double x2) guideLinePositions)
        {
            double g1_x = guideLinePositions.x2 - guideLinePositions.x1;
            g1_x = Math.Abs(g1_x);

            double cameraWidth = _camera.TransformedScanFieldImage.Width;
            double cameraHeight = _camera.TransformedScanFieldImage.Height;
            double camWidth = _camera.ScanHead.FieldSize.x;
            double camHeight = _camera.ScanHead.FieldSize.y;
            double new_camWidth;

            if (_camera.FieldWidthPixel >= _camera.FieldHeightPixel)
            {
                new_camWidth = (g1_x / camWidth) * cameraWidth;
            }
            else
            {
                new_camWidth = (g1_x / camHeight) * cameraHeight;
            }

            double focus = (_camera.FieldWidthPixel * _camera.StandardMeasure) / new_camWidth;
            double new_camHeight = (_camera.FieldHeightPixel * focus) / _camera.FieldWidthPixel;

            dvec2 size = new dvec2(focus, new_camHeight);

            // The left line, whichever value is smaller, is stored as a ratio across the camera
            // image at y 0.
            double xL1L = Math.Min(guideLinePositions.x1, guideLinePositions.x2);
            dvec2 posLeftLine = new dvec2(xL1L, 0);

            dvec2 ratios = CalcPointRatiosFromCameraField(size, posLeftLine);
            _camera.LeftFieldWidthCalibrationMarkRatio = ratios.x;

            _camera.PixelWidthWorld = focus / _camera.FieldWidthPixel;
            _camera.PixelHeightWorld = new_camHeight / _camera.FieldHeightPixel;

            // The field sizes use the pixel counts saved before calibration, while the per-pixel
            // sizes above use the current counts. For example, _oldCameraWidthPixel 2560 with the
            // values above gives a FieldWidthWorld of 128.
            _camera.FieldWidthWorld = _oldCameraWidthPixel * _camera.StandardMeasure / new_camWidth;
            _camera.FieldHeightWorld = _oldCameraHeightPixel * focus / _camera.FieldWidthPixel;

            // The pixel size is restored only after every value above is computed from the current
            // FieldWidthPixel/FieldHeightPixel. Moving this call earlier changes those results.
            bool set = _camera.SetCameraWidthAndHeight(_oldCameraWidthPixel, _oldCameraHeightPixel);
            if (!set)
            {
                string detailedMessage = String.Format(GUIResources.ClickAndTeachCameraFieldSizeCouldNotBeSet, _oldCameraWidthPixel, _oldCameraHeightPixel);
                ShowMessage(GUIResources.ClickAndTeachConfigurationError, detailedMessage);
            }

            _camera.IsDirty = true;

            _camera.CameraState = BasePluginCamera.State.Idle;

            _logger.Trace($"Click&Teach: OnResolutionCalibrationLinesSet(): x1: {guideLinePositions.x1}, x2: {guideLinePositions.x2}");
            _logger.Trace($"Click&Teach: OnResolutionCalibrationLinesSet(): FieldWidthWorld: {_camera.FieldWidthWorld}, FieldHeightWorld: {_camera.FieldHeightWorld}");
            _logger.Trace($"Click&Teach: OnResolutionCalibrationLinesSet(): PixelWidthWorld: {_camera.PixelWidthWorld}, PixelHeightWorld: {_camera.PixelHeightWorld}");

            string message = $"Resolution calibration: field width: {_camera.FieldWidthWorld}, field height: {_camera.FieldHeightWorld}";

            StatusBarNotification notification = new StatusBarNotification { Message = message, Type = StatusBarNotification.NotificationType.Information };
            _eventAggregator.GetEvent<AddNotificationEvent>().Publish(notification);
        }

        /// <summary>
        /// Fits an image with the camera's aspect ratio into the 1:1 scan field canvas, centering
        /// it along the slack axis, and returns the point's position as a fraction of that fitted
        /// size. For example, a 1600x900 canvas with a 4:3 camera gives a height-bound fit of
        /// 1200x900, so 200 is added to posX.
        /// </summary>
        dvec2 CalcPointRatiosFromCameraField(dvec2 cameraSizeWrld, dvec2 pointWrld)
        {
            // get sizes of the scanfield with 1:1 zoom
            CalcCanvasOrScanFieldSizeInWrldAndPxl(/*getScanFieldSize*/true, /*get_1to1Size*/true, out dvec2 size, out dvec2 offset, out dvec2 canvasSizePxl, out _);

            double canvasRatio = canvasSizePxl.x / canvasSizePxl.y;
            double cameraImageRatio = cameraSizeWrld.x / cameraSizeWrld.y;

            double posX = offset.x;
            double posY = offset.y;

            //calc real scanhead offset to displayed position
            dvec3 scanHeadOffsetWrld = GetScanHeadOffsetWrld();

            //calc point in local scanfield coordinate system
            dvec2 posWrld = pointWrld - scanHeadOffsetWrld.xy;

            double newSizeWrld_x;
            double newSizeWrld_y;

            // Equal ratios fall into the height-bound branch with a diff of 0.
            if (canvasRatio >= cameraImageRatio)
            {
                //new height is the canvas height
                newSizeWrld_y = canvasSizePxl.y;

                //new width changes with aspect ratio
                newSizeWrld_x = newSizeWrld_y * cameraImageRatio;

                //width of the image is smaller, so append an offset
                double diff = (canvasSizePxl.x - newSizeWrld_x) / 2;
                posX += diff;
            }
            else
            {
                //new width is the canvas width
                newSizeWrld_x = canvasSizePxl.x;

                //new height changes with aspect ratio
                newSizeWrld_y = newSizeWrld_x / cameraImageRatio;

                //height of the image is smaller, so append an offset
                double diff = (canvasSizePxl.y - newSizeWrld_y) / 2;
                posY += diff;
            }

            //center the posWrld depending on diff
            double sizeX = posWrld.x - posX;
            double sizeY = posWrld.y - posY;

            double ratioX = sizeX / newSizeWrld_x;
            double ratioY = sizeY / newSizeWrld_y;

            return new dvec2(ratioX, ratioY);
        }

        /// <summary>
        /// Inverts the mapping used in StartCenterCalibration. The cross position relative to the
        /// scan head becomes a fraction of the scan field width and the aspect-derived height, then
        /// is scaled by the camera field size. For example, x 15, head x 10 and width 100 give
        /// 0.05, which times a FieldWidthWorld of 40 gives an offset of 2.
        /// </summary>
        void OnCenterCalibrationLinesSet((double x, double y) guideLinePositions)
        {
            //calc real scanfield size
            dvec2 scanHeadOffsetWrld = GetScanHeadOffsetWrld().xy;
            double width = _camera.ScanHead.FieldSize.x;
            double height = width * _camera.FieldHeightPixel / _camera.FieldWidthPixel;

            double xPos = (guideLinePositions.x - scanHeadOffsetWrld.x) / width;
            double yPos = (guideLinePositions.y - scanHeadOffsetWrld.y) / height;
            _camera.CenterOffsetWorld = new dvec2(_camera.FieldWidthWorld * xPos, _camera.FieldHeightWorld * yPos);

            // Every lines-set handler ends by restoring the pixel size that was in effect before
            // the calibration.
            bool set = _camera.SetCameraWidthAndHeight(_oldCameraWidthPixel, _oldCameraHeightPixel);
            if (!set)
            {
                string detailedMessage = String.Format(GUIResources.ClickAndTeachCameraFieldSizeCouldNotBeSet, _oldCameraWidthPixel, _oldCameraHeightPixel);
                ShowMessage(GUIResources.ClickAndTeachConfigurationError, detailedMessage);
            }

            _camera.IsDirty = true;

            _camera.CameraState = BasePluginCamera.State.Idle;

            _logger.Trace($"Click&Teach: OnCenterCalibrationLinesSet(): CenterOffset.x: {_camera.CenterOffsetWorld.x}, CenterOffset.y: {_camera.CenterOffsetWorld.y}");

            string message = $"Center calibration: offset x: {_camera.CenterOffsetWorld.x}, offset y: {_camera.CenterOffsetWorld.y}";

            StatusBarNotification notification = new StatusBarNotification { Message = message, Type = StatusBarNotification.NotificationType.Information };
            _eventAggregator.GetEvent<AddNotificationEvent>().Publish(notification);
        }

        /// <summary>
        /// Turns the cross point into a fraction of the scan field and a camera-scaled offset. Part
        /// 1 only stores the upper left results and advances to CalibWaveLength2. Part 2 compares
        /// the distance between the two measured points with the distance between the configured
        /// corners to get the scale factors.
        /// </summary>
        void OnWaveLengthCalibrationLinesSet(dvec2 crossPointWrld)
        {
            //calc real scanfield size
            dvec2 scanHeadOffsetWrld = GetScanHeadOffsetWrld().xy;
            double width = _camera.ScanHead.FieldSize.x;
            double height = _camera.ScanHead.FieldSize.y;

            //calc point in scan field around scan head offset (intersection point of calibration cross)
            double x = crossPointWrld.x - scanHeadOffsetWrld.x;
            double y = crossPointWrld.y - scanHeadOffsetWrld.y;

            dvec2 camSize = new dvec2(_camera.FieldWidthWorld, _camera.FieldHeightWorld);

            if (_isWaveLengthCalibration1InProgress)
            {
                {
                    double xPos = x / width;
                    double yPos = y / height;

                    double posX = camSize.x * xPos;
                    double posY = camSize.x * yPos;

                    //save upper left coordinates
                    _upperLeftWaveLengthCalibRealOffsetWrld = new dvec2(posX, posY);
                    _upperLeftWaveLengthCalibPointWrld.x = _camera.UpperLeftCornerWorld.x + posX;
                    _upperLeftWaveLengthCalibPointWrld.y = _camera.UpperLeftCornerWorld.y + posY;

                    // Clearing the part 1 flag here is what lets the next call take the else
                    // branch and complete part 2.
                    _isWaveLengthCalibration1InProgress = false;
                    _camera.UpperLeftCornerCalibrationMarkRatio = new dvec2(xPos, yPos);

                    _camera.CameraState = BasePluginCamera.State.CalibWaveLength2;
                }
            }
            else
            {
                double xPos = x / width;
                double yPos = y / height;

                double posX = camSize.x * xPos;
                double posY = camSize.x * yPos;

                //save lower right coordinates
                _lowerRightWaveLengthCalibPointWrld.x = _camera.LowerRightCornerWorld.x + posX;
                _lowerRightWaveLengthCalibPointWrld.y = _camera.LowerRightCornerWorld.y + posY;

                //calc difference
                double diffOldX = _camera.LowerRightCornerWorld.x - _camera.UpperLeftCornerWorld.x;
                double diffOldY = _camera.UpperLeftCornerWorld.y - _camera.LowerRightCornerWorld.y;
                double diffNewX = _lowerRightWaveLengthCalibPointWrld.x - _upperLeftWaveLengthCalibPointWrld.x;
                double diffNewY = _upperLeftWaveLengthCalibPointWrld.y - _lowerRightWaveLengthCalibPointWrld.y;

                // For example, corners at (-50, 50) and (50, -50) with offsets of +1 and -1 in x
                // give spans of 98 and 100, so ratioX is 0.98.
                double ratioX = diffNewX / diffOldX;
                double ratioY = diffNewY / diffOldY;

                // following maths below just emulates recalibration, with adapted camera image size
                // which is not very elegant as FOV is getting smaller on each calibration run

                for (int i = 1; i <= 3; i++)
                {
                    //adapt the new upper left and down right with ratio
                    double upperLeftNewPosx = _upperLeftWaveLengthCalibRealOffsetWrld.x * ratioX;
                    double upperLeftNewPosy = _upperLeftWaveLengthCalibRealOffsetWrld.y * ratioY;
                    double downRightNewPosx = posX * ratioX;
                    double downRightNewPosy = posY * ratioY;

                    _upperLeftWaveLengthCalibPointWrld.x = _camera.UpperLeftCornerWorld.x + upperLeftNewPosx;
                    _upperLeftWaveLengthCalibPointWrld.y = _camera.UpperLeftCornerWorld.y + upperLeftNewPosy;
                    _lowerRightWaveLengthCalibPointWrld.x = _camera.LowerRightCornerWorld.x + downRightNewPosx;
                    _lowerRightWaveLengthCalibPointWrld.y = _camera.LowerRightCornerWorld.y + downRightNewPosy;

                    diffNewX = _lowerRightWaveLengthCalibPointWrld.x - _upperLeftWaveLengthCalibPointWrld.x;
                    diffNewY = _upperLeftWaveLengthCalibPointWrld.y - _lowerRightWaveLengthCalibPointWrld.y;

                    ratioX = diffNewX / diffOldX;
                    ratioY = diffNewY / diffOldY;
                }

                // The rotation of the process-to-machine transform is read only to feed the factor
                // adjustment below. The factors default to the plain ratios.
                GetFieldAndProcessTrafo(out _, out _, out dmat4 processToMachineTransf);

                dvec2 scale = default;
                double rot = default;
                VectorGraphicUtils.GetScaleAbsRotation(processToMachineTransf, ref scale, ref rot);

                double combinedXScaleFactor = ratioX;
                double combinedYScaleFactor = ratioY;

                double new_x_value = Math.Cos(2 * rot);
                if (new_x_value > 100000)
                {
                    // This branch spreads the ratios symmetrically around their mean, giving the
                    // larger side mean plus diff, with the diff divided by cos(2·rot).
                    double newCombinedScaleFactor = (ratioX + ratioY) / 2;
                    double newCombinedScaleFactorDiff = (ratioX - newCombinedScaleFactor) / new_x_value;

                    if (ratioX > ratioY)
                    {
                        combinedXScaleFactor = newCombinedScaleFactor + newCombinedScaleFactorDiff;
                        combinedYScaleFactor = newCombinedScaleFactor - newCombinedScaleFactorDiff;
                    }
                    else
                    {
                        combinedXScaleFactor = newCombinedScaleFactor - newCombinedScaleFactorDiff;
                        combinedYScaleFactor = newCombinedScaleFactor + newCombinedScaleFactorDiff;
                    }
                }


                // This is the factor StartWaveLengthCalibration sets to 1,1 during later captures
                // and then restores.
                _camera.WaveLengthScaleFactor = new dvec2(combinedXScaleFactor, combinedYScaleFactor);

                _isWaveLengthCalibration2InProgress = false;

                // Stored so the next part 2 run places its guideline cross at this position.
                _camera.LowerRightCornerCalibrationMarkRatio = new dvec2(xPos, yPos);

                _camera.CameraState = BasePluginCamera.State.Idle;

                _logger.Trace($"Click&Teach: OnWaveLengthCalibrationLinesSet(): WaveLengthScaleFactor.x: {_camera.WaveLengthScaleFactor.x}, WaveLengthScaleFactor.y: {_camera.WaveLengthScaleFactor.y}");

                string message = $"Wavelength calibration: scale factor x: {_camera.WaveLengthScaleFactor.x}, scale factor y: {_camera.WaveLengthScaleFactor.y}";

                StatusBarNotification notification = new StatusBarNotification { Message = message, Type = StatusBarNotification.NotificationType.Information };
                _eventAggregator.GetEvent<AddNotificationEvent>().Publish(notification);
            }

            bool set = _camera.SetCameraWidthAndHeight(_oldCameraWidthPixel, _oldCameraHeightPixel);
            if (!set)
            {
                string detailedMessage = String.Format(GUIResources.ClickAndTeachCameraFieldSizeCouldNotBeSet, _oldCameraWidthPixel, _oldCameraHeightPixel);
                ShowMessage(GUIResources.ClickAndTeachConfigurationError, detailedMessage);
            }

            _camera.IsDirty = true;
        }

        /// <summary>
        /// Blends x and y by cos(2·rot). A rot of 0 returns x, pi/2 returns y, and pi/4 returns
        /// their mean.
        /// </summary>
        double CalcRotCorrection(double x, double y, double rot)
        {
            return Math.Cos(rot * 2) * ((x - y) / 2) + ((x + y) / 2);
        }

        /// <summary>
        /// Returns the point's offset from the scan head as a fraction of the field size, halved.
        /// For example, point x 60, head x 10 and field 100 give 0.25.
        /// </summary>
        dvec2 CalcPointRatiosFromScanField1(dvec2 pointWrld)
        {
            dvec2 scanHeadOffsetWrld = GetScanHeadOffsetWrld().xy;

            dvec2 vec = pointWrld - scanHeadOffsetWrld;

            double pointVecToDrawingWidthRatio = (vec.x / _camera.ScanHead.FieldSize.x) / 2;
            double pointVecToDrawingHeightRatio = (vec.y / _camera.ScanHead.FieldSize.y) / 2;

            return new dvec2(pointVecToDrawingWidthRatio, pointVecToDrawingHeightRatio);
        }
        #endregion


        #region Change live image
        #endregion

        #region Tile many rows & columns
        /// <summary>
        /// Works as a toggle. While tiling runs, it only sets _isTilingToStop, and that flag is not
        /// read in this method.
        /// </summary>
        private void StartStopTileAll()
        {
            if (_isTilingInProgress)
            {
                _isTilingToStop = true;
            }
            else
            {
                TileAll();
            }
        }

        /// <summary>
        /// Tiles the whole scan field, with the row and column counts taken from the field size
        /// with overlap and the tiles centered on the origin. Modifier keys are read first, as in
        /// TileRectangle.
        /// </summary>
        internal void TileAll()
        {
            //get keys
            bool isShiftOrCtrlDown = _isUsedByGUI ? Keyboard.IsKeyDown(Key.LeftShift) : false;
            bool isCtrlDown = _isUsedByGUI ? Keyboard.IsKeyDown(Key.LeftCtrl) : false;
            bool isAltDown = _isUsedByGUI ? Keyboard.IsKeyDown(Key.LeftAlt) : false;

            (int rowNum, int colNum) = CalcNeededRowAndColNum(_camera.ScanHead.FieldSize.x, _camera.ScanHead.FieldSize.y, /*considerOverlap*/true);

            // The canvas is created before the zero check, so it exists even when no tiles are
            // produced.
            CreateCanvasIfNecessary(/*isToResetView*/false);
            if (rowNum == 0 || colNum == 0)
            {
                return;
            }

            // set current image to null
            _camera.ScanFieldImage?.Dispose();
            _camera.ScanFieldImage = null;

            // calc in which order the tiling takes place
            List<dvec3> listOfMidpoints_plus_PickingOrder = CreateListOfTileMidpoints(dvec3.Zero, /*isCentered*/true, rowNum, colNum, /*tileInSerpentine*/true);

            // The midpoint is the origin because the grid above is centered on the scan field.
            var fireAndForgetParameter = new object[] { this, dvec3.Zero, listOfMidpoints_plus_PickingOrder, /*isCalib*/false, isShiftOrCtrlDown, isCtrlDown, isAltDown };
            if (_isUsedByGUI)
            {
                StartPickingThread(fireAndForgetParameter);
            }
            else
            {
                PickingThread(fireAndForgetParameter);
            }
        }
        #endregion
    }
}
