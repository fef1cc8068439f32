/*
 * Calibrates the camera against the scan field and tiles the scan field with camera pictures. Each
 * calibration update turns guide-line or marker positions into a field size, a center offset,
 * wavelength scale factors or orthogonal marker positions. It then restores the saved frame size
 * from _oldCameraWidthPixel, _oldCameraHeightPixel and _oldCombinePixels and marks the camera
 * dirty. ApplyLocalCameraChanges clears the in-progress flags and publishes the matching finished
 * events. Tiling derives a grid of rows and columns, builds picking settings and hands them to
 * ClickAndTeach_Picking, which runs the tiling on a background task. A mouse click inside the scan
 * field corners starts a partial tiling around that point.
 */
using Emgu.CV;
using Emgu.CV.Structure;
using GlmSharp;
using Newtonsoft.Json;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using OBNELIN.Marker.CamerasPlugin;
using OBNELIN.Marker.ClickAndTeachPlugin.JobElements;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.Camera;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Common.Properties;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.Job;
using OBNELIN.Shared;
using SkiaSharp;
using slf4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace OBNELIN.Marker.ClickAndTeachPlugin
{
    #region Calibration stuff
    public partial class ClickAndTeachViewModel : BindableBase, IClickAndTeachSelectionModeChanged
    {
        /// <summary>
        /// Ends any running calibration and returns the camera to Idle. When refreshCameraFrameSize
        /// is true it first tries to restore the saved frame size and shows a configuration error
        /// if the camera rejects it. Each in-progress flag is cleared before its finished event is
        /// published with true, so a handler that reads the flag already sees false. The
        /// closeDialog value is passed on unchanged as the job-visibility payload.
        /// </summary>
        private void ApplyLocalCameraChanges(bool refreshCameraFrameSize, bool closeDialog = true)
        {
            var cameraFieldSizeSet = false;
            if (refreshCameraFrameSize)
            {
                var wlIsOne = _oldCombinePixels ? 2 : 1;
                // The combine factor is 2 when _oldCombinePixels is set and 1 otherwise. Every
                // calibration update below uses the same rule when it restores the frame.
                cameraFieldSizeSet = Camera.SetCameraFieldSize(_oldCameraWidthPixel, _oldCameraHeightPixel, wlIsOne);
            }

            // The error only appears when a restore was attempted. With refreshCameraFrameSize
            // false, cameraFieldSizeSet stays false but no message is shown.
            if (!cameraFieldSizeSet && refreshCameraFrameSize)
            {
                var errorMessage = string.Format(
                    GUIResources.ClickAndTeachCameraFieldSizeCouldNotBeSet,
                    _oldCameraWidthPixel,
                    _oldCameraHeightPixel);
                
                ShowMessage(GUIResources.ClickAndTeachConfigurationError, errorMessage);
            }

            if (_isResolutionCalibrationInProgress)
            {
                _isResolutionCalibrationInProgress = false;
                _eventAggregator.GetEvent<ResolutionCalibrationFinishedEvent>().Publish(true);
            }

            if (_isCenterCalibrationInProgress)
            {
                _isCenterCalibrationInProgress = false;

                // Ending a center calibration here writes _oldCenterOffsetX and _oldCenterOffsetY
                // back into CenterOffsetWorld, replacing whatever offset the pass had set.
                Camera.CenterOffsetWorld = new dvec2(_oldCenterOffsetX, _oldCenterOffsetY);
                Camera.IsDirty = true;
                _eventAggregator.GetEvent<CenterCalibrationFinishedEvent>().Publish(true);
            }

            // Both wavelength passes share one finished event, so both flags are cleared together
            // even when only the first pass has run.
            if (_isWaveLengthCalibration1InProgress || _isWaveLengthCalibration2InProgress)
            {
                _isWaveLengthCalibration1InProgress = false;
                _isWaveLengthCalibration2InProgress = false;
                _eventAggregator.GetEvent<WaveLengthCalibrationFinishedEvent>().Publish(true);
            }

            if (_isRectificationCalibrationInProgress)
            {
                _isRectificationCalibrationInProgress = false;
                _eventAggregator.GetEvent<RectificationCalibrationFinishedEvent>().Publish(true);
            }

            _eventAggregator.GetEvent<ChangeJobVisibilityEvent>().Publish(closeDialog);
            // Publishing false tells listeners that the tiling-or-calibrating phase is over.
            _eventAggregator.GetEvent<ClickAndTeachTilingOrCalibratingEvent>().Publish(false);
            if (_logger != null && _logger.IsTraceEnabled)
            {
                _logger?.Trace(ViewModels.ClickAndTeach.PPressureEffect);
            }
            Camera.CameraState = BasePluginCamera.State.Idle;
            Camera.IsDirty = true;
        }

        /// <summary>
        /// Tiles the rectangle spanned by _tilingUpperLeftCorner and _tilingLowerRightCorner. Rows
        /// and columns are the rectangle size divided by the camera field size and by
        /// OverlappingFactor × OverlappingCropFactorCorrection, rounded up. Example: a 50 × 30
        /// rectangle with a 20 × 15 field and an overlap product of 0.8 gives ceil(30/15/0.8) =
        /// ceil(2.5) = 3 rows and ceil(50/20/0.8) = ceil(3.125) = 4 columns.
        /// </summary>
        internal void TileRectangle(bool waitForResult = true)
        {
            // Without a visible rectangle the method stops here, but it still releases the camera
            // to Idle.
            if (GetCurrentVisibleRectangle(_camera) == null)
            {
                Camera.CameraState = BasePluginCamera.State.Idle;
                return;
            }

            (dvec3 centerPointWrld, double rectWrldWidth, double rectWrldHeight) = GetCurrentVisibleRectangle(
                _tilingUpperLeftCorner,
                _tilingLowerRightCorner);

            int numbOfRows = (int)Math.Ceiling(
                rectWrldHeight
                / Camera.FieldHeightWorld
                / (OverlappingFactor * Camera.OverlappingCropFactorCorrection));
            int numbOfCols = (int)Math.Ceiling(
                rectWrldWidth
                / Camera.FieldWidthWorld
                / (OverlappingFactor * Camera.OverlappingCropFactorCorrection));

            // The grid is centred on the rotation- and offset-corrected center, not on the raw
            // midpoint of the two corners.
            List<dvec3> pointListWrld =
                GenerateWorldLinePattern(centerPointWrld, true, numbOfRows, numbOfCols, true);

            // An image is only awaited when the caller does not block on the result and both _isCalibrationViaTangoPlugin
            // and _isKeyCheckBlockedForValueCalibration are set.
            var waitForImage = !waitForResult && _isCalibrationViaTangoPlugin && _isKeyCheckBlockedForValueCalibration;
            // Arguments follow the parameter order. The second argument fills WaitForImage, and
            // the local waitForImage fills the waitForResult parameter, which gates the Shift,
            // Ctrl and Alt options. The non-short-circuit | evaluates both operands. Its result is
            // false only when calibration goes via _isCalibrationViaTangoPlugin and the caller
            // does not wait for the result.
            ClickAndTeachPickingSettings pickingSettings = CreatePickingSettings(pointListWrld,!_isCalibrationViaTangoPlugin | waitForResult, waitForImage);
            // CreatePickingSettings sets CenterPointWorld to zero and copies the points, so both
            // are overwritten here with the computed center and the original list.
            pickingSettings.CenterPointWorld = centerPointWrld;
            pickingSettings.PointList = pointListWrld;
            // The CT panel is updated only when the caller does not block on the result.
            pickingSettings.UpdateCTPanel = !waitForResult;
            // This overload returns false without starting anything if tiling is already running
            // or no job element is visible. That result is ignored here.
            ClickAndTeach_Picking(pickingSettings);

            Camera.CameraState = BasePluginCamera.State.Idle;
        }

        /// <summary>
        /// Map the center with scanhead and camera offset
        /// </summary>
        private (dvec3, double, double) GetCurrentVisibleRectangle(dvec3 upperLeftWorld, dvec3 lowerRightWorld)
        {
            // Takes the midpoint of the two corners and their absolute width and height, then
            // shifts the midpoint by the camera center offset according to the field rotation. For
            // 90° the offset (ox, oy) is applied as (+oy, −ox), and for 270° as (−oy, +ox); both
            // cases also swap width and height. At 180° the offset is subtracted, and with no
            // rotation it is added. Example: corners (0,0) and (40,20), offset (2,1) at 90° give
            // center (21,8), width 20 and height 40 before the scan-field mapping.
            BasePluginCamera.Rotation rotation = GetFieldRotation();

            dvec3 centerPointWrld = upperLeftWorld + (lowerRightWorld - upperLeftWorld) / 2;
            double rectWrldWidth = Math.Abs(lowerRightWorld.x - upperLeftWorld.x);
            double rectWrldHeight = Math.Abs(lowerRightWorld.y - upperLeftWorld.y);
            if (rotation == BasePluginCamera.Rotation.ClockWise90)
            {
                centerPointWrld.x += Camera.CenterOffsetWorld.y;
                centerPointWrld.y -= Camera.CenterOffsetWorld.x;
                double tmp = rectWrldHeight;
                rectWrldHeight = rectWrldWidth;
                rectWrldWidth = tmp;
            }
            else if (rotation == BasePluginCamera.Rotation.ClockWise180)
            {
                centerPointWrld -= new dvec3(Camera.CenterOffsetWorld, 0);
            }
            else if (rotation == BasePluginCamera.Rotation.ClockWise270)
            {
                centerPointWrld.x -= Camera.CenterOffsetWorld.y;
                centerPointWrld.y += Camera.CenterOffsetWorld.x;
                double tmp = rectWrldHeight;
                rectWrldHeight = rectWrldWidth;
                rectWrldWidth = tmp;
            }
            else
            {
                centerPointWrld += new dvec3(Camera.CenterOffsetWorld, 0);
            }

            centerPointWrld = GetPointInScanfield(centerPointWrld, false);
            return (centerPointWrld, rectWrldWidth, rectWrldHeight);
        }

        /// <summary>
        /// Snaps the rotation of the laser-head-to-world calibration matrix to a quarter turn.
        /// Adding 2π and taking the remainder wraps any angle from −2π upward into [0, 2π). Angles
        /// in (π/4, 3π/4) map to 90°, [3π/4, 5π/4) to 180° and [5π/4, 7π/4) to 270°; everything
        /// else, including exactly π/4, maps to None. Without galvo calibration data the result is
        /// None. Example: −π/2 wraps to 3π/2 and gives ClockWise270.
        /// </summary>
        private BasePluginCamera.Rotation GetFieldRotation()
        {
            BasePluginCamera.Rotation rotation = BasePluginCamera.Rotation.None;
            if (TryGetScanGalvoCalibData(out _, out _, out dmat4 laserHeadToWorld))
            {
                OBNELIN.Marker.VectorGraphicElement.Utils.GetScaleAbsRotation(laserHeadToWorld, out _, out double calibRotationRad);

                calibRotationRad = (calibRotationRad + Math.PI * 2) % (Math.PI * 2);
                if (calibRotationRad > Math.PI / 4 && calibRotationRad < Math.PI * 3 / 4)
                {
                    rotation = BasePluginCamera.Rotation.ClockWise90;
                }
                else if (calibRotationRad >= Math.PI * 3 / 4 && calibRotationRad < Math.PI * 5 / 4)
                {
                    rotation = BasePluginCamera.Rotation.ClockWise180;
                }
                else if (calibRotationRad >= Math.PI * 5 / 4 && calibRotationRad < Math.PI * 7 / 4)
                {
                    rotation = BasePluginCamera.Rotation.ClockWise270;
                }
                else
                {
                    rotation = BasePluginCamera.Rotation.None;
                }
            }
            return rotation;
        }

        /// <summary>
        /// Any camera property change resets a non-zero ZCoordinate to 0 and moves the focus there.
        /// When ZCoordinate is already 0 no move happens, and the camera is set Idle in either
        /// case.
        /// </summary>
        private void CameraPropertyChanged(object sender, EventArgs e)
        {
            if (ZCoordinate != 0)
            {
                ZCoordinate = 0;
                MoveFocus();
            }

            Camera.CameraState = BasePluginCamera.State.Idle;
        }

        /// <summary>
        /// Mirrors the camera focus level into ZCoordinate, then marks the camera Idle and dirty so
        /// the change is picked up.
        /// </summary>
        private void CameraFocusLevelChanged(object sender, EventArgs e)
        {
            ZCoordinate = Camera.FocusLevel;
            Camera.CameraState = BasePluginCamera.State.Idle;
            Camera.IsDirty = true;
        }

        /// <summary>
        /// Shows the auto-calibration success dialog with a single default action that ends the
        /// interaction. Before the dialog appears, any cursor override is removed and
        /// _autoCalibrationSucceeded is cleared.
        /// </summary>
        private void DoAutoCalibrationConfirmation()
        {
            string confirmationText = GUIResources.ClickAndTeachAutoCalibrationSuccessful;

            Mouse.OverrideCursor = null;
            _autoCalibrationSucceeded = false;

            List<ConfirmationAction> actions = new List<ConfirmationAction>(1)
            {
                new ConfirmationAction
                {
                    Title = GUIResources.Dashok,
                    IsInteractionEnd = true,
                    IsDefaultHandler = true,
                },
            };

            IDialogParameters parameters = new DialogParameters
            {
                { HelpMessageDialog.TitleKey, GUIResources.ClickAndTeachAutoCalibration },
                { HelpMessageDialog.MessageKey, confirmationText },
                { HelpMessageDialog.TypeKey, ConfirmationType.Ok },
                { HelpMessageDialog.ActionsKey, actions },
            };

            // Prism's ShowDialog is modal and the result callback is empty. The in-progress flag
            // and the camera state are therefore reset only after the dialog closes.
            _dialogService.ShowDialog(HelpMessageDialog.DialogName, parameters, res => { });
            _isAutoCalibrationInProgress = false;

            Camera.CameraState = BasePluginCamera.State.Idle;
            Camera.IsDirty = true;
        }

        /// <summary>
        /// Follows the same flow as the success confirmation, but shows the failure text and clears
        /// _autoCalibrationFailed instead.
        /// </summary>
        private void DoAutoCalibrationFailedConfirmation()
        {
            string confirmationText = GUIResources.ClickAndTeachAutoCalibrationFailed;

            Mouse.OverrideCursor = null;
            _autoCalibrationFailed = false;

            List<ConfirmationAction> actions = new List<ConfirmationAction>(1)
            {
                new ConfirmationAction
                {
                    Title = GUIResources.Dashok,
                    IsInteractionEnd = true,
                    IsDefaultHandler = true,
                },
            };

            IDialogParameters parameters = new DialogParameters
            {
                { HelpMessageDialog.TitleKey, GUIResources.ClickAndTeachAutoCalibration },
                { HelpMessageDialog.MessageKey, confirmationText },
                { HelpMessageDialog.TypeKey, ConfirmationType.Ok },
                { HelpMessageDialog.ActionsKey, actions },
            };

            _dialogService.ShowDialog(HelpMessageDialog.DialogName, parameters, res => { });
            _isAutoCalibrationInProgress = false;

            Camera.CameraState = BasePluginCamera.State.Idle;
            Camera.IsDirty = true;
        }

        /// <summary>
        /// Derives the camera field size in world units from the distance between two guide lines.
        /// That distance is converted to pixels of the transformed scan field image, using the
        /// width when the frame is landscape or square and the height otherwise. Field width is
        /// then frame width × StandardMeasure ÷ pixel distance, and the height follows the frame
        /// aspect. Example: lines at 10 and 30 in a 100-wide scan field and a 1000-pixel image give
        /// 200 pixels; a 2000 × 1500 frame with StandardMeasure 5 gives width 50 and height 37.5.
        /// </summary>
        private void UpdateCameraPositionHorizontallyAndVerticallyCalibration((double, double) guideLinePositions)
        {
            double guideLinePositionDistance = Math.Abs(guideLinePositions.Item2 - guideLinePositions.Item1);

            double pngPngWidth = Camera.TransformedScanFieldImage.Width;
            double pngPngHeight = Camera.TransformedScanFieldImage.Height;

            double sfWidth = Camera.ScanHead.FieldSize.x;
            double sfHeigth = Camera.ScanHead.FieldSize.y;
            double zoomPixelTmp;

            if (Camera.FieldWidthPixel >= Camera.FieldHeightPixel)
            {
                zoomPixelTmp = guideLinePositionDistance / sfWidth * pngPngWidth;
            }
            else
            {
                zoomPixelTmp = guideLinePositionDistance / sfHeigth * pngPngHeight;
            }

            double fieldWidthWorldNew = Camera.FieldWidthPixel * Camera.StandardMeasure / zoomPixelTmp;
            double fieldHeightWorldNew = Camera.FieldHeightPixel * fieldWidthWorldNew / Camera.FieldWidthPixel;
            dvec2 fieldWorldNew = new dvec2(fieldWidthWorldNew, fieldHeightWorldNew);

            // The FromCalib values describe the current frame. FieldWidthWorld and
            // FieldHeightWorld below are rescaled to the saved frame size that is restored
            // afterwards.
            Camera.FieldWidthWorldFromCalib = fieldWidthWorldNew;
            Camera.FieldHeightWorldFromCalib = fieldHeightWorldNew;

            double minGuideLinePosition = Math.Min(guideLinePositions.Item1, guideLinePositions.Item2);
            // Only the smaller guide-line position is used, as x with y = 0, to place the left
            // calibration mark as a fraction of the new field.
            dvec2 positionSingle = new dvec2(minGuideLinePosition, 0);
            dvec2 positionZoomed = CalculatePositionInOneCamFieldOpenGL(fieldWorldNew, positionSingle);
            Camera.LeftFieldWidthCalibrationMarkRatio = positionZoomed.x;

            // The field size is scaled to the _oldCameraWidthPixel × _oldCameraHeightPixel frame. The height uses the width derived
            // from the calibration, so the pixel aspect is preserved.
            Camera.FieldWidthWorld = _oldCameraWidthPixel * Camera.StandardMeasure / zoomPixelTmp;
            Camera.FieldHeightWorld = _oldCameraHeightPixel * fieldWidthWorldNew / Camera.FieldWidthPixel;
            var wlIsOne = _oldCombinePixels ? 2 : 1;
            // The saved frame size is restored only after both field sizes have been computed from
            // the current frame's pixel counts.
            if (!Camera.SetCameraFieldSize(_oldCameraWidthPixel, _oldCameraHeightPixel, wlIsOne))
            {
                string errorMessage = string.Format(
                    GUIResources.ClickAndTeachCameraFieldSizeCouldNotBeSet,
                    _oldCameraWidthPixel,
                    _oldCameraHeightPixel);
                
                ShowMessage(GUIResources.ClickAndTeachConfigurationError, errorMessage);
            }

            Camera.IsDirty = true;
            Camera.CameraState = BasePluginCamera.State.Idle;
            
            if (_logger != null && _logger.IsTraceEnabled)
            {
                _logger?.Trace(ViewModels.ClickAndTeach.PPressureEffect + guideLinePositions.Item1 + " / " + guideLinePositions.Item2);
                _logger?.Trace(ViewModels.ClickAndTeach.PPressureEffect + Camera.FieldWidthWorld + " / " + Camera.FieldHeightWorld);
                _logger?.Trace(ViewModels.ClickAndTeach.PPressureEffect + Camera.PixelWidthWorld + " / " + Camera.PixelHeightWorld);
            }

            var message = ViewModels.ClickAndTeach.PPressureEffect
                          + Camera.FieldWidthWorld + ViewModels.ClickAndTeach.PPressureEffect
                          + Camera.FieldHeightWorld;

            ShowStatusMessage(message, StatusBarNotification.NotificationType.Debug);
        }

        /// <summary>
        /// Returns where a world position falls inside the largest rectangle that has the aspect of
        /// imageSizeTab and fits centred in the scan field, as fractions of that rectangle's width
        /// and height. A relatively wider scan field gives the rectangle full height, centred
        /// horizontally; otherwise it gets full width, centred vertically. The scan head offset is
        /// subtracted first. Example: a 200 × 100 scan field starting at (−100, −50) with a 100 ×
        /// 100 image gives a rectangle starting at x = −50, so a corrected x of 0 yields 0.5.
        /// </summary>
        private dvec2 CalculatePositionInOneCamFieldOpenGL(dvec2 imageSizeTab, dvec2 positionGlobalOneCam)
        {
            TryGetCornersScanfield(true, true, out dvec2 boundariesX, out dvec2 boundariesY, out dvec2 scanfieldSize, out _);

            double fieldRatioSfPng = scanfieldSize.x / scanfieldSize.y;
            double sfRatio = imageSizeTab.x / imageSizeTab.y;
            double sfXStart = boundariesX.x;
            double sfYStart = boundariesY.x;
            double sfWidth;
            double sfHeight;
            dvec3 laserHeadToWorldTranslation = GetScanHeadOffsetWorld();
            dvec2 globalToLaserHeadCorrection = positionGlobalOneCam - laserHeadToWorldTranslation.xy;
            if (fieldRatioSfPng >= sfRatio)
            {
                sfHeight = scanfieldSize.y;
                sfWidth = sfHeight * sfRatio;
                double xOffset = (scanfieldSize.x - sfWidth) / 2;
                sfXStart += xOffset;
            }
            else
            {
                sfWidth = scanfieldSize.x;
                sfHeight = sfWidth / sfRatio;
                double yOffset = (scanfieldSize.y - sfHeight) / 2;
                sfYStart += yOffset;
            }

            double posXInSf = globalToLaserHeadCorrection.x - sfXStart;
            double posYInSf = globalToLaserHeadCorrection.y - sfYStart;

            return new dvec2(posXInSf / sfWidth, posYInSf / sfHeight);
        }

        /// <summary>
        /// Turns the measured guide-line crossing, x and y in world units, into a camera center
        /// offset. Each coordinate minus the scan head offset is divided by the scan field width or
        /// by the derived height. The resulting fractions scale the camera field size. Example: x =
        /// 20 with offset 0, scan width 100 and field width 50 gives an x offset of 50 × 0.2 = 10.
        /// </summary>
        private void UpdateCameraPositionCenterCalibration((double, double) guideLinePositions)
        {
            dvec2 scanHeadOffset = GetScanHeadOffsetWorld().xy;

            double sfWidth = Camera.ScanHead.FieldSize.x;
            // The height is not read from the scan head. It is the scan field width scaled by
            // frame height ÷ frame width; for example, 100 × 1500 / 2000 = 75.
            double sfHeigth = sfWidth * Camera.FieldHeightPixel / Camera.FieldWidthPixel;

            double xPosFromSc = (guideLinePositions.Item1 - scanHeadOffset.x) / sfWidth;
            double yPosFromSc = (guideLinePositions.Item2 - scanHeadOffset.y) / sfHeigth;
            Camera.CenterOffsetWorld = new dvec2(Camera.FieldWidthWorld * xPosFromSc, Camera.FieldHeightWorld * yPosFromSc);

            var wlIsOne = _oldCombinePixels ? 2 : 1;
            if (!Camera.SetCameraFieldSize(_oldCameraWidthPixel, _oldCameraHeightPixel, wlIsOne))
            {
                string errorMessage = string.Format(
                    GUIResources.ClickAndTeachCameraFieldSizeCouldNotBeSet,
                    _oldCameraWidthPixel,
                    _oldCameraHeightPixel);
                
                ShowMessage(GUIResources.ClickAndTeachConfigurationError, errorMessage);
            }

            Camera.IsDirty = true;
            Camera.CameraState = BasePluginCamera.State.Idle;

            if (_logger != null && _logger.IsTraceEnabled)
            {
                _logger?.Trace(ViewModels.ClickAndTeach.PPressureEffect + Camera.CenterOffsetWorld.x + ViewModels.ClickAndTeach.PPressureEffect + Camera.CenterOffsetWorld.y);
            }

            var message = ViewModels.ClickAndTeach.PPressureEffect + Camera.CenterOffsetWorld.x
                                          + ViewModels.ClickAndTeach.PPressureEffect + Camera.CenterOffsetWorld.y;
            
            ShowStatusMessage(message, StatusBarNotification.NotificationType.Debug);
        }

        /// <summary>
        /// Handles one pass of the two-pass wavelength calibration for the measured middle of a
        /// mark in world units. The mark's offset from the scan head, as a fraction of the scan
        /// field, is multiplied by the camera field width to get its offset in the camera field.
        /// The second pass compares the distance between the two measured corner points with the
        /// distance between the camera's nominal corners, giving an x and a y scale that it refines
        /// and stores as WaveLengthScaleFactor.
        /// </summary>
        private void UpdateCameraPositionLaserWaveLength(dvec2 middlePosition)
        {
            dvec2 scanHeadOffset = GetScanHeadOffsetWorld().xy;
            double scanFieldWidth = Camera.ScanHead.FieldSize.x;
            double scanFieldHeight = Camera.ScanHead.FieldSize.y;

            double xOffsetFromSc = middlePosition.x - scanHeadOffset.x;
            double yOffsetFromSc = middlePosition.y - scanHeadOffset.y;
            dvec2 cameFieldWorld = new dvec2(Camera.FieldWidthWorld, Camera.FieldHeightWorld);

            // The wavelength calibration runs in two passes. The first pass, flagged by _isWaveLengthCalibration1InProgress, stores
            // the upper-left offset in _upperLeftWaveLengthCalibRealOffsetWrld and _upperLeftWaveLengthCalibPointWrld. The second pass uses those stored values, so the
            // upper-left pass must come first.
            if (_isWaveLengthCalibration1InProgress)
            {
                // These fractions are also stored as the upper-left mark ratio at the end of the
                // pass.
                double xOffsetFactor = xOffsetFromSc / scanFieldWidth;
                double yOffsetFactor = yOffsetFromSc / scanFieldHeight;
                double cameraOffsetX = cameFieldWorld.x * xOffsetFactor;
                double cameraOffsetY = cameFieldWorld.x * yOffsetFactor;
                // The second pass reads these first-pass fields; nothing here resets them.
                _upperLeftWaveLengthCalibRealOffsetWrld = new dvec2(cameraOffsetX, cameraOffsetY);
                _upperLeftWaveLengthCalibPointWrld.x = Camera.UpperLeftCornerWorld.x + cameraOffsetX;
                _upperLeftWaveLengthCalibPointWrld.y = Camera.UpperLeftCornerWorld.y + cameraOffsetY;
                _isWaveLengthCalibration1InProgress = false;
                Camera.UpperLeftCornerCalibrationMarkRatio = new dvec2(xOffsetFactor, yOffsetFactor);
            }
            else
            {
                double xOffsetFactor = xOffsetFromSc / scanFieldWidth;
                double yOffsetFactor = yOffsetFromSc / scanFieldHeight;
                double cameraOffsetX = cameFieldWorld.x * xOffsetFactor;
                double cameraOffsetY = cameFieldWorld.x * yOffsetFactor;
                _lowerRightWaveLengthCalibPointWrld.x = Camera.LowerRightCornerWorld.x + cameraOffsetX;
                _lowerRightWaveLengthCalibPointWrld.y = Camera.LowerRightCornerWorld.y + cameraOffsetY;

                // The x deltas subtract left from right and the y deltas subtract lower from
                // upper. Both come out positive when the upper-left point has the smaller x and
                // the larger y.
                double deltaOrgCoordinatesX = Camera.LowerRightCornerWorld.x - Camera.UpperLeftCornerWorld.x;
                double deltaOrgCoordinatesY = Camera.UpperLeftCornerWorld.y - Camera.LowerRightCornerWorld.y;
                double deltaPngX = _lowerRightWaveLengthCalibPointWrld.x - _upperLeftWaveLengthCalibPointWrld.x;
                double deltaPngY = _upperLeftWaveLengthCalibPointWrld.y - _lowerRightWaveLengthCalibPointWrld.y;

                // Example: nominal corners 100 apart in x with measured points 102 apart give
                // xScale 1.02.
                double xScale = deltaPngX / deltaOrgCoordinatesX;
                double yScale = deltaPngY / deltaOrgCoordinatesY;

                // Each round rescales the unchanged first-pass offset and this pass's offset by
                // the current scale, rebuilds both points from the nominal corners and recomputes
                // the scale. Example in x with nominal corners 0 and 100 and offsets −1 and +1:
                // the start scale is 102/100 = 1.02. The offsets then become −1.02 and 1.02, the
                // distance becomes 102.04 and the scale 1.0204, for three rounds in total.
                for (int i = 1; i <= 3; i++)
                {
                    double upperLeftX = _upperLeftWaveLengthCalibRealOffsetWrld.x * xScale;
                    double upperLeftY = _upperLeftWaveLengthCalibRealOffsetWrld.y * yScale;
                    double lowerRightX = cameraOffsetX * xScale;
                    double lowerRightY = cameraOffsetY * yScale;

                    _upperLeftWaveLengthCalibPointWrld.x = Camera.UpperLeftCornerWorld.x + upperLeftX;
                    _upperLeftWaveLengthCalibPointWrld.y = Camera.UpperLeftCornerWorld.y + upperLeftY;
                    _lowerRightWaveLengthCalibPointWrld.x = Camera.LowerRightCornerWorld.x + lowerRightX;
                    _lowerRightWaveLengthCalibPointWrld.y = Camera.LowerRightCornerWorld.y + lowerRightY;

                    deltaPngX = _lowerRightWaveLengthCalibPointWrld.x - _upperLeftWaveLengthCalibPointWrld.x;
                    deltaPngY = _upperLeftWaveLengthCalibPointWrld.y - _lowerRightWaveLengthCalibPointWrld.y;

                    xScale = deltaPngX / deltaOrgCoordinatesX;
                    yScale = deltaPngY / deltaOrgCoordinatesY;
                }

                TryGetScanGalvoCalibData(out _, out _, out dmat4 laserHeadToWorld);
                OBNELIN.Marker.VectorGraphicElement.Utils.GetScaleAbsRotation(laserHeadToWorld, out _, out double radToRotateLaserHead);

                double scaleFactorWidth = xScale;
                double scaleFactorHeight = yScale;
                // The scale left after the third round is stored; the lower-right mark ratio uses
                // this pass's unscaled fractions.
                Camera.WaveLengthScaleFactor = new dvec2(scaleFactorWidth, scaleFactorHeight);
                _isWaveLengthCalibration2InProgress = false;
                Camera.LowerRightCornerCalibrationMarkRatio = new dvec2(xOffsetFactor, yOffsetFactor);
                Camera.CameraState = BasePluginCamera.State.Idle;
                
                if (_logger != null && _logger.IsTraceEnabled)
                {
                    _logger?.Trace(ViewModels.ClickAndTeach.CorrectioPressureEffect + Camera.WaveLengthScaleFactor.x + ViewModels.ClickAndTeach.CorrectioPressureEffect + Camera.WaveLengthScaleFactor.y);
                }

                var message = ViewModels.ClickAndTeach.CorrectioPressureEffect
                              + Camera.WaveLengthScaleFactor.x + ViewModels.ClickAndTeach.CorrectioPressureEffect
                              + Camera.WaveLengthScaleFactor.y;
                
                ShowStatusMessage(message, StatusBarNotification.NotificationType.Debug);
            }

            // This runs after either pass, so the saved frame size is restored between the first
            // and second pass as well.
            var wlIsOne = _oldCombinePixels ? 2 : 1;
            if (!Camera.SetCameraFieldSize(_oldCameraWidthPixel, _oldCameraHeightPixel, wlIsOne))
            {
                string errorMessage = string.Format(
                    GUIResources.ClickAndTeachCameraFieldSizeCouldNotBeSet,
                    _oldCameraWidthPixel,
                    _oldCameraHeightPixel);
                
                ShowMessage(GUIResources.ClickAndTeachConfigurationError, errorMessage);
            }

            Camera.IsDirty = true;
        }

        /// <summary>
        /// Sorts the found markers into top-left, top-middle, top-right, bottom-left and
        /// bottom-right and converts each from pixels to a normalized field position. It stores all
        /// five on the camera, then restores the saved frame size and reports the four corners in
        /// the trace log and status bar. The list needs at least five entries, and it is sorted and
        /// shortened in place.
        /// </summary>
        private void UpdateCameraPositionOrthogonal(List<dvec2> foundMarkerList)
        {
            //sorting by x value
            SortDetectedMarker(foundMarkerList, out dvec2 topLeft, out dvec2 topMiddle, out dvec2 topRight, out dvec2 bottomLeft, out dvec2 bottomRight);

            //converting from pixel to world foundMarkerList
            dvec2 positionMiddle = ConvertPixelPositionToWorldPosition(topMiddle, false);
            dvec2 positionTopLeft = ConvertPixelPositionToWorldPosition(topLeft, false);
            dvec2 positionTopRight = ConvertPixelPositionToWorldPosition(topRight, false);
            dvec2 positionBottomLeft = ConvertPixelPositionToWorldPosition(bottomLeft, false);
            dvec2 positionBottomRight = ConvertPixelPositionToWorldPosition(bottomRight, false);

            // The middle position is stored on the camera but left out of the reported message.
            Camera.pointPosMiddle = positionMiddle;
            Camera.pointPosTopLeft = positionTopLeft;
            Camera.pointPosTopRight = positionTopRight;
            Camera.pointPosBottomLeft = positionBottomLeft;
            Camera.pointPosBottomRight = positionBottomRight;

            var wlIsOne = _oldCombinePixels ? 2 : 1;
            if (!Camera.SetCameraFieldSize(_oldCameraWidthPixel, _oldCameraHeightPixel, wlIsOne))
            {
                string errorMessage = string.Format(
                    GUIResources.ClickAndTeachCameraFieldSizeCouldNotBeSet,
                    _oldCameraWidthPixel,
                    _oldCameraHeightPixel);
                
                ShowMessage(GUIResources.ClickAndTeachConfigurationError, errorMessage);
            }

            Camera.IsDirty = true;
            Camera.CameraState = BasePluginCamera.State.Idle;

            string messageToTrace = string.Format("topLeft: {0}, topRight: {1}, bottomLeftLeft: {2}, bottomRight: {3}", new object[] { positionTopLeft, positionTopRight, positionBottomLeft, positionBottomRight });
            if (_logger != null && _logger.IsTraceEnabled)
            {
                _logger?.Trace(ViewModels.ClickAndTeach.PPressureEffect + messageToTrace);
            }

            var message = ViewModels.ClickAndTeach.PPressureEffect + messageToTrace;
            ShowStatusMessage(message, StatusBarNotification.NotificationType.Debug);
        }
        /// <summary>
        /// Sort the markers list
        /// </summary>
        /// <param name="detectedMarkerList">Marker list</param>
        /// <param name="topLeft">Found left top marker</param>
        /// <param name="topMiddle">Found middle top marker</param>
        /// <param name="topRight">Found right top marker</param>
        /// <param name="bottomLeft">Found left bottom marker</param>
        /// <param name="bottomRight">Found right bottom marker</param>
        private void SortDetectedMarker(List<dvec2> detectedMarkerList, out dvec2 topLeft, out dvec2 topMiddle, out dvec2 topRight, out dvec2 bottomLeft, out dvec2 bottomRight)
        {
            // Sorts by ascending x, reads indices 4, 3 and 2, and removes those three values from
            // the list. With exactly five markers whose x values are 1 to 5, topMiddle gets x 3,
            // the top pair gets x 4 and 5, and the bottom pair gets x 1 and 2. The top pair and
            // the bottom pair are each ordered by x.
            detectedMarkerList.Sort((fst, snd) => fst.x.CompareTo(snd.x));
            var middleLeft = detectedMarkerList[4];
            var middleRight = detectedMarkerList[3];
            topMiddle = detectedMarkerList[2];
            detectedMarkerList.Remove(middleLeft);
            detectedMarkerList.Remove(topMiddle);
            detectedMarkerList.Remove(middleRight);
            topLeft = middleLeft.x < middleRight.x ? middleLeft : middleRight;
            topRight = middleLeft.x >= middleRight.x ? middleLeft : middleRight;
            bottomLeft = detectedMarkerList[0].x < detectedMarkerList[1].x ? detectedMarkerList[0] : detectedMarkerList[1];
            bottomRight = detectedMarkerList[0].x >= detectedMarkerList[1].x ? detectedMarkerList[0] : detectedMarkerList[1];
        }
        /// <summary>
        /// Converts a pixel position to a world position depending on the camera field size in pixel.
        /// The y-value is always inverted
        /// </summary>
        /// <param name="pixelPosition">A pixel position in pixel e.g. the gotten position of a found marker</param>
        /// <param name="convertToSec">If true, returns a position in [-1; 1] range otherwise in [0; 1] range</param>
        /// <returns>A world position in range [-1; 1] or in [0; 1] </returns>
        private dvec2 ConvertPixelPositionToWorldPosition(dvec2 pixelPosition, bool convertToSec)
        {
            // The bounding height is the world field width divided by the frame aspect. Its offset
            // is half the difference to the world field height, so the bounding box sits
            // vertically centred in the field.
            CalculateCameraFieldSize(out dvec3 cameraFieldSizeWorld, out _);
            double pngRatio = (double)Camera.FieldWidthPixel / Camera.FieldHeightPixel;
            double cameraFieldBondingSizeX = cameraFieldSizeWorld.x;
            double cameraFieldBondingSizeY = (cameraFieldSizeWorld.x / pngRatio);
            double cameraFieldBondingOffsetY = (cameraFieldSizeWorld.y - cameraFieldBondingSizeY) / 2;
            // Here the input is taken as a fraction and multiplied by the bounding size first; x
            // is then centred on the field and y is flipped and centred. Example: with a 40 × 30
            // field and a 2000 × 1500 frame, (0.5, 0.5) becomes world (20, 15) and then (0, 0).
            if (convertToSec)
            {
                var worldPosition = new dvec2(cameraFieldBondingSizeX * pixelPosition.x, cameraFieldBondingSizeY * pixelPosition.y);
                var worldOffset = worldPosition.x - cameraFieldSizeWorld.x / 2; //Left camera field start is per definitionem 0| and not -cameraFieldSizeWorld.x / 2
                double posX = worldOffset;
                double posY = cameraFieldSizeWorld.y - cameraFieldBondingOffsetY - worldPosition.y - cameraFieldSizeWorld.y / 2;
                var position = new dvec2(posX, posY);
                return position;
            }
            else
            {
                // The input is shifted by half the field width, its y is flipped about the field
                // centre and reduced by the vertical offset, and both parts are divided by the
                // bounding size. Example with the same field: (0, 0) becomes (20, 15) and then the
                // ratio (0.5, 0.5).
                var position = new dvec2(pixelPosition.x + cameraFieldSizeWorld.x / 2, cameraFieldSizeWorld.y - (cameraFieldSizeWorld.y / 2 + pixelPosition.y) - cameraFieldBondingOffsetY);
                double cameraPositionInScaneFieldX = position.x / cameraFieldBondingSizeX;
                double cameraPositionInScaneFieldY = position.y / cameraFieldBondingSizeY;
                var positionSfZero = new dvec2(cameraPositionInScaneFieldX, cameraPositionInScaneFieldY);
                return positionSfZero;
            }
        }

        private void OthogonalByFiveStepApproach()
        {
            // Tiling that is already running is not interrupted. The _isRectangleTilingPending flag records the request
            // instead, and this method does not tile.
            if (IsTilingInProgress)
            {
                //the current tiling must be finished 
                //before the rectangle cam can be used stilably
                _isRectangleTilingPending = true;
                return;
            }

            // With no tiling running, the whole working area is tiled right away.
            TileAll();
        }

        /// <summary>
        /// Tiles the entire working area with zero gaps.
        /// </summary>
        internal void TileAll()
        {
            (int numRows, int numCols) = CalculateTilingDimensions(
                Camera.ScanHead.FieldSize.x,
                Camera.ScanHead.FieldSize.y,
                true);

            // Check if dimensions are valid
            bool tilingIsOneField = numRows == 0 || numCols == 0;
            // CalculateTilingDimensions turns every even count, including 0, into the next odd
            // number. A zero therefore only comes from its early return when no camera or visible
            // rectangle exists, and in that case the tiling flags are reset.
            if (tilingIsOneField)
            {
                SetTilingPreconditionsToFalse();
                return;
            }
            //Remove the current ScanFieldImage representation
            Camera.ScanFieldImage?.Dispose();
            // The old image is disposed before the reference is cleared, so the tiling builds a
            // new scan field picture.
            Camera.ScanFieldImage = null;

            // The grid is centred on the world origin, so it covers the whole working area rather
            // than a picked region.
            List<dvec3> pointListWrld = GenerateWorldLinePattern(dvec3.Zero, true, numRows, numCols, true);
            var waitForImage = _isCalibrationViaTangoPlugin && _isKeyCheckBlockedForValueCalibration;
            // As in TileRectangle, the second argument fills WaitForImage, and the local
            // waitForImage fills the parameter that gates the keyboard options.
            ClickAndTeachPickingSettings pickingSettings = CreatePickingSettings(pointListWrld,
                !_isCalibrationViaTangoPlugin,
                waitForImage);
            // Unlike TileRectangle, the CT panel is updated here only for calibration via
            // _isCalibrationViaTangoPlugin.
            pickingSettings.UpdateCTPanel = _isCalibrationViaTangoPlugin;
            ClickAndTeach_Picking(pickingSettings);
        }

        private void SetTilingPreconditionsToFalse()
        {
            IsTilingInProgress = false;
            IsTilingChecked = false;
        }

        /// <summary>
        /// Builds picking settings for a point list, which is copied with ToList. The Shift, Ctrl
        /// and Alt options read the live keyboard state at the moment of the call and apply only
        /// when waitForResult is true. Left Shift saves pictures, Left Ctrl adds coordinates and
        /// Left Alt skips out-of-field points.
        /// </summary>
        private ClickAndTeachPickingSettings CreatePickingSettings(
            IEnumerable<dvec3> pointsWorld,
            bool waitForImage,
            bool waitForResult)
        {
            var pickingSettings = new ClickAndTeachPickingSettings
            {
                Model = this,
                Logger= _logger,
                CenterPointWorld = dvec3.Zero,
                PointList = pointsWorld.ToList(),
                IsContour = false,
                WaitForImage = waitForImage,
                ArePicturesToSave = waitForResult && Keyboard.IsKeyDown(Key.LeftShift),
                AreCoordinatesToAdd = waitForResult && Keyboard.IsKeyDown(Key.LeftCtrl),
                IsOutOfFieldToSkip = waitForResult && Keyboard.IsKeyDown(Key.LeftAlt)
            };

            // Unsubscribing before subscribing attaches ClickAndTeach_Picking to PickingEvent
            // exactly once.
            pickingSettings.PickingEvent -= ClickAndTeach_Picking;
            pickingSettings.PickingEvent += ClickAndTeach_Picking;
            return pickingSettings;
        }

        /// <summary>
        /// Routes picking events raised by a settings object to OnModelPickingEvent.
        /// </summary>
        private void ClickAndTeach_Picking(object sender, ClickAndTeachPickingEventArg e)
        {
            OnModelPickingEvent(sender, e);
        }

        /// <summary>
        /// Calc the rows and cols of the tiled surface
        /// </summary>
        /// <param name="sfWidth"> width of the working area e.g. 214</param>
        /// <param name="sfHeigth">height of the working area e.g. 160</param>
        /// <returns>numer of rows and cols</returns>
        private (int numberRows, int numberCols) CalculateTilingDimensions(double sfWidth, double sfHeigth, bool addMarginToSf)
        {
            // Computes how many camera fields cover the working area. Each side is scaled by the
            // laser-head scale, the overlap product and, unless addMarginToSf is set, the
            // corrected wavelength scale factor. It then gains a rotation margin, is divided by
            // the camera field size, rounded up, and made odd by adding 1 to even counts. Example:
            // width 214, scale 1, overlap product 0.9, no rotation and a 50-wide field give
            // ceil(192.6/50) = 4, which becomes 5 columns.
            if(GetCurrentVisibleRectangle(_camera) == null || _camera == null)
            {
                return (0, 0);
            }
            TryGetScanGalvoCalibData(out _, out _, out dmat4 laserHeadToWorld);
            OBNELIN.Marker.VectorGraphicElement.Utils.GetScaleAbsRotation(laserHeadToWorld, out dvec2 laserHeadScale, out double radToRotateLaserHead);
            double radToRotateCameraImage = -radToRotateLaserHead;

            double scaleFactorWidth = addMarginToSf ? 1 : Camera.CorrectedWaveLengthScaleFactor.x;
            double scaleFactorHeight = addMarginToSf ? 1 : Camera.CorrectedWaveLengthScaleFactor.y;

            double sfXTiledWithoutRotationMargin = sfWidth * laserHeadScale.x * OverlappingFactor * Camera.OverlappingCropFactorCorrection * scaleFactorWidth;
            double sfYTiledWithoutRotationMargin = sfHeigth * laserHeadScale.y * OverlappingFactor * Camera.OverlappingCropFactorCorrection * scaleFactorHeight;
            double sfFieldWidthTiled = Camera.FieldWidthWorld;   // x-Dim before rotation
            double sfFieldHeightTiled = Camera.FieldHeightWorld; // y-Dim before rotation

            // |sin| equals 1 only at exact quarter turns, and there no margin is added. At 30° the
            // margin is half the side, so 100 becomes 150.
            double sinAlphaTmp = Math.Abs(Math.Sin(radToRotateCameraImage));
            bool sinAlpha98DgrInRad = sinAlphaTmp < 1;
            var sfXTiledWithRotationMargin = sfXTiledWithoutRotationMargin + (sinAlpha98DgrInRad ? sfXTiledWithoutRotationMargin * sinAlphaTmp : 0);
            int numberOfRows = (int)Math.Ceiling((sfYTiledWithoutRotationMargin + (sinAlpha98DgrInRad ? sfYTiledWithoutRotationMargin * sinAlphaTmp : 0)) / sfFieldHeightTiled);
            int numberOfCols = (int)Math.Ceiling(sfXTiledWithRotationMargin / sfFieldWidthTiled);
            int numberOfRowsOdd = numberOfRows % 2 == 0 ? numberOfRows + 1 : numberOfRows;
            int numberOfColsOdd = numberOfCols % 2 == 0 ? numberOfCols + 1 : numberOfCols;
            return (numberOfRowsOdd, numberOfColsOdd);
        }
    }
    #endregion
    #region Click and Teach logic
    public partial class ClickAndTeachViewModel
    {
        /// <summary>
        /// Starts picture tiling on a thread-pool task and returns true. It returns false without
        /// starting when tiling is already running, or when no job element is visible, which also
        /// aborts tiling. With WaitForImage set, the caller blocks for up to 30 seconds and then
        /// returns true whether or not the task has finished. If the task faults within the wait,
        /// Wait rethrows its exception inside an AggregateException.
        /// </summary>
        internal bool ClickAndTeach_Picking(ClickAndTeachPickingSettings clickAndTeachPickingSettings)
        {
            if (IsTilingInProgress)
            {
                _logger?.Warn(ViewModels.ClickAndTeach.SetJobTemplatePPressureEffect);
                return false;
            }

            if (!IsJobElementVisible())
            {
                _logger?.Warn(ViewModels.ClickAndTeach.PressurePPressureEffect);
                AbortTiling();
                return false;
            }

            Task tilingTask = Task.Run(() =>
            {
                ExecutePictureTiling(clickAndTeachPickingSettings, false);
            });
            if (clickAndTeachPickingSettings.WaitForImage)
            {
                _logger?.Info(ViewModels.ClickAndTeach.PPressurePPressureEffect);
                tilingTask.Wait(TimeSpan.FromSeconds(30));
            }
            return true;
        }

        /// <summary>
        /// Starts a partial tiling around a clicked world point. The click is ignored without a
        /// connected, calibrated camera and scan head, in Manual or None selection mode, or while
        /// tiling or calibration runs. It is also ignored when the scan field corners cannot be
        /// obtained or the point lies outside them; the bounds are inclusive.
        /// </summary>
        internal void OnMouseClicked(dvec3 pickedPointWrld)
        {
            if (_camera == null || Camera.ScanHead == null || !Camera.IsConnected || !Camera.IsCalibrated) { return; }
            if (SelectionMode == ClickAndTeachSelection.Manual || SelectionMode == ClickAndTeachSelection.None) { return; }
            if (IsTilingInProgress || IsCalibrationInProgress) { return; }

            if (!TryGetCornersScanfield(
                includeVenierInScanfield: false,
                false,
                out dvec2 boundariesX,
                out dvec2 boundariesY,
                out _,
                out _))
            {
                return; // Tiling is not executeable
            }
            bool xOutOfRange = pickedPointWrld.x < boundariesX.x || pickedPointWrld.x > boundariesX.y;
            bool yOutOfRange = pickedPointWrld.y < boundariesY.x || pickedPointWrld.y > boundariesY.y;

            if (xOutOfRange || yOutOfRange) { return; } // outside of the tilable corners
            // The point is saved before it is mapped through GetPointInScanfield, so
            // LastPickedPointWorld keeps the unmapped click position.
            Camera.LastPickedPointWorld = pickedPointWrld;
            pickedPointWrld = GetPointInScanfield(pickedPointWrld, false);
            TryTilePartialScanField(pickedPointWrld);
        }
    }
    #endregion
}
