/*
 * Calibrates the Click&Teach camera against the laser scan field and can build a marking job with
 * the calibration pattern. StartAutoCalibration either writes fixed values for the emulator or
 * runs AutoCalibrationThread, on a new thread or on the caller's thread. That routine runs three
 * steps in order, and each runs only if the one before it succeeded: DetermineTemplateSize, then
 * AutoCalibrateResolutionAndCenter, then AutoCalibrateWaveLengthCorrection. Template matching uses
 * square patterns built by CreateTemplate in the colours from CreateColors. Results are written to
 * the shared _camera object, and the outcome goes to the _autoCalibrationSuccessful or
 * _autoCalibrationFailed flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using GlmSharp;
using Prism.Events;
using Prism.Mvvm;
using OBNELIN.Marker.CamerasPlugin.Common;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Device.LaserController;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Events;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.GUI.Main.Common.Events;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.MarkerPlugin.JobElements;
using slf4net;


namespace OBNELIN.Marker.CamerasPlugin.Views
{
    /// <summary>
    /// The View Model for the general settings of Click&Teach
    /// </summary>
    public partial class ClickAndTeachViewModel : BindableBase
    {
        #region Calibration

        /// <summary>
        /// Fills jobDef with a calibration pattern drawn in the camera's pen: a 40000-unit scale
        /// line with ticks, two bands of horizontal grid lines, two fixed-size texts and two
        /// crosses at the camera's corner points. The method may change the camera's corner points
        /// as a side effect. World units are the same ones that later code divides by 1000 to
        /// report millimetres.
        /// </summary>
        private void CreateManualCalibrationJobOld(JobDefinition jobDef)
        {
            //create scale 

            _logger.Debug("Click&Teach: CreateManualCalibrationJob(): invoked.");

            _logger.Debug("Click&Teach: CreateManualCalibrationJob(): create the scale ...");

            // horizontal line for scale in xy plane
            var scaleLine = new MarkableLine
                { Length = 40000, PenNumber = _camera.PenNumber };
            jobDef.AddJobElement(scaleLine);

            // ticks each 1000 units including the zero tick
            for (var i = -20000; i <= 20000; i += 1000)
            {
                // vertical lines for scale in xy plane
                var line = new MarkableLine{ PenNumber = _camera.PenNumber };
                // Tick length is chosen by divisibility. For example, i = 15000 gives 15000 %
                // 10000 = 5000, which is not zero, and 15000 % 5000 = 0, so the tick is 2000 long.
                // For i = -10000, the C# remainder is 0, so the tick is 4000 long.
                if (i == 0) // tick at zero is longer
                    line.Length = 6000;
                else if (i % 10000 == 0) // 2cm ticks
                    line.Length = 4000;
                else if (i % 5000 == 0) // 1cm ticks
                    line.Length = 2000;
                else
                    line.Length = 1000;

                var jeh = jobDef.AddJobElement(line);
                // The line is turned to vertical first and then placed at x = i on the scale line.
                jeh.Rotate(0.5 * Math.PI);
                jeh.MoveTo(new dvec3(i,0,0));
            }

            // horizontal lines below and above the center area
            _logger.Debug("Click&Teach: CreateManualCalibrationJob(): create the horizontal lines ...");
            // There are 18 lines below, at y = -20000 up to -3000, and 18 above, at y = 3000 up to
            // 20000. The band between -3000 and 3000 is left without grid lines for the scale and
            // the texts.
            for (int i = -20000; i <= -3000; i += 1000)
            {
                var line = new MarkableLine
                    { Length = 40000, PenNumber = _camera.PenNumber};
                jobDef.AddJobElement(line).MoveTo(new dvec3(0,i,0));
            }
            for (int i = 3000; i <= 20000; i += 1000)
            {
                var line = new MarkableLine
                    { Length = 40000, PenNumber = _camera.PenNumber };
                jobDef.AddJobElement(line).MoveTo(new dvec3(0,i,0));
            }

            _logger.Debug("Click&Teach: CreateManualCalibrationJob(): create the text ...");

            // text at the upper edge
            var upperText = new MarkableText
                { Text = "OBROTOR", PenNumber = _camera.PenNumber, IsSizeFixed = true, FixedSize = new dvec2(20000, 2500) };
            // Both texts have a fixed size of 20000 x 2500. They are placed at y = 3250 and y =
            // -5650.
            jobDef.AddJobElement(upperText).MoveTo(new dvec3(0, 3250, 0));

            // text at the lower edge
            var lowerText = new MarkableText
            { 
                Text = "Click & Teach", 
                PenNumber = _camera.PenNumber, 
                IsSizeFixed = true,
                FixedSize = new dvec2(20000, 2500) 
            };
            jobDef.AddJobElement(lowerText).MoveTo(new dvec3(0, -5650, 0));

            _logger.Debug("Click&Teach: CreateManualCalibrationJob(): create the wave length crosses ...");


            // wave length crosses setup
            if (_camera.UpperLeftCornerWorld.x < -_camera.ScanHead.FieldSize.x / 2 ||
                _camera.UpperLeftCornerWorld.x > _camera.ScanHead.FieldSize.x / 2 ||
                _camera.UpperLeftCornerWorld.y < -_camera.ScanHead.FieldSize.y / 2 ||
                _camera.UpperLeftCornerWorld.y > _camera.ScanHead.FieldSize.y / 2)
            {
                // Only the upper-left corner is tested against the half field size on each axis.
                // If it lies outside, both corners are replaced by the values that
                // GetDistancesWrld derives from StandardMeasure and the pattern distance
                // percentage.
                GetDistancesWrld(_camera.StandardMeasure, _waveLengthPatternDistPercentage, out _, out _,
                    out var uLWld, out var lRWld);

                // These values are stored on the camera itself, so they persist after the job has
                // been built.
                _camera.UpperLeftCornerWorld = uLWld;
                _camera.LowerRightCornerWorld = lRWld;
            }

            // left horizontal line for cross
            var leftUpHorLine = new MarkableLine
                { Length = 4000, PenNumber = _camera.PenNumber };
            // Each cross is made of two 4000-unit lines moved to the same corner point, one of
            // them rotated by a quarter turn.
            jobDef.AddJobElement(leftUpHorLine).MoveTo(new dvec3(_camera.UpperLeftCornerWorld.x, _camera.UpperLeftCornerWorld.y, 0));

            // left vertical line for cross
            var leftUpVertLine = new MarkableLine
                { Length = 4000, PenNumber = _camera.PenNumber};
            var leftUpVertHolder = jobDef.AddJobElement(leftUpVertLine);
            leftUpVertHolder.Rotate(Math.PI / 2);
            leftUpVertHolder.MoveTo(new dvec3(_camera.UpperLeftCornerWorld.x, _camera.UpperLeftCornerWorld.y, 0));

            // right horizontal line for cross
            var rightLowHorLine = new MarkableLine
                { Length = 4000, PenNumber = _camera.PenNumber };
            jobDef.AddJobElement(rightLowHorLine).MoveTo(new dvec3(_camera.LowerRightCornerWorld.x, _camera.LowerRightCornerWorld.y, 0));

            // right vertical line for cross
            var rightLowVertLine = new MarkableLine
                { Length = 4000, PenNumber = _camera.PenNumber};
            var rightLowVertHolder = jobDef.AddJobElement(rightLowVertLine);
            rightLowVertHolder.Rotate(Math.PI / 2);
            rightLowVertHolder.MoveTo(new dvec3(_camera.LowerRightCornerWorld.x, _camera.LowerRightCornerWorld.y, 0));

            _logger.Debug("Click&Teach: CreateManualCalibrationJob(): finished.");
        }

        /// <summary>
        /// Entry point of calibration. With no view model given, the Shift key decides whether
        /// debug pictures are saved and the work runs on a new thread. With a view model given, the
        /// work runs synchronously on that model with the given flag.
        /// </summary>
        internal void StartAutoCalibration(ClickAndTeachViewModel clickAndTeachViewModel = null, bool arePicturesToSave = false)
        {
            var usedScanController = GetUsedScanController(_camera);

            // With no camera or no scan controller there is nothing to calibrate. The camera, if
            // present, is put back to Idle so it does not stay in a calibrating state.
            if (_camera == null ||
                usedScanController == null)
            {
                if (_camera != null)
                    _camera.CameraState = BasePluginCamera.State.Idle;
                return;
            }

            // just for the emulator - set the emulators camera image parameters
            if (_camera.IsEmulator)
            {
                // The emulator scales the scan field by the share of the image that the camera
                // field covers. Example: FieldSize.x = 100000, image width 2000 px and field width
                // 1000 px give FieldWidthWorld = 50000 and PixelWidthWorld = 50.
                var imageWidthPixel = _camera.BigPictureMat.Width;
                var imageHeightPixel = _camera.BigPictureMat.Height;

                var fieldWidthPxl = _camera.FieldWidthMaxPixel;
                var fieldHeightPxl = _camera.FieldHeightMaxPixel;
                
                var fieldWidthWld = _camera.ScanHead.FieldSize.x;
                var fieldHeightWld = _camera.ScanHead.FieldSize.y;

                _camera.FieldWidthWorld = fieldWidthWld * fieldWidthPxl / imageWidthPixel;
                _camera.FieldHeightWorld = fieldHeightWld * fieldHeightPxl / imageHeightPixel;

                _camera.PixelWidthWorld = _camera.FieldWidthWorld / fieldWidthPxl;
                _camera.PixelHeightWorld = _camera.FieldHeightWorld / fieldHeightPxl;

                // The emulator uses a fixed centre offset of 12 pixels in x and -24 pixels in y,
                // converted to world units. It then reports success without any matching.
                _camera.CenterOffsetWorld = new dvec2(_camera.PixelWidthWorld * 12, -_camera.PixelHeightWorld * 24);

                _camera.IsDirty = true;
                _autoCalibrationSuccessful = true;
                return;
            }

            if (clickAndTeachViewModel == null)
            {
                // test for key modifier = Shift for storing pictures
                arePicturesToSave = Keyboard.IsKeyDown(Key.LeftShift);

                var parameters = new object[]{this, arePicturesToSave};
                var calibrationProcessThread = new Thread(AutoCalibrationThread);
                calibrationProcessThread.Start(parameters);
                // The wait cursor is set here only, on the caller's thread, while the calibration
                // thread runs.
                Mouse.OverrideCursor = Cursors.Wait;
            }
            else
            {
                // The parameters are packed the same way as for the thread start, so
                // AutoCalibrationThread can be shared by both paths.
                var parameters = new object[] { clickAndTeachViewModel, arePicturesToSave };
                AutoCalibrationThread(parameters);
            }
        }

        /// <summary>
        /// Runs the calibration steps on the view model passed in pars, not on this. All state is
        /// read from and written to that model.
        /// </summary>
        private void AutoCalibrationThread(object pars)
        {
            // Expected layout: element 0 is the ClickAndTeachViewModel and element 1 is the bool
            // that says whether pictures are saved.
            var parameters = ((object[])(pars));
            var camPrv = (ClickAndTeachViewModel) parameters[0];
            var arePicturesToSave = (bool) parameters[1];
            var regularClearingMode = camPrv._clearingMode;
            var controller = camPrv.GetUsedScanController(camPrv._camera).LaserController;
            var regularPointer = controller.GetPointerEnabled();

            // For the duration of the run, the clearing mode is forced to 1, the laser pointer is
            // switched off and a calibrating event with value true is published. The previous
            // clearing mode and pointer state were saved above so they can be restored afterwards.
            camPrv._clearingMode = 1;
            controller.EnablePointer(false);
            camPrv._eventAggregator?.GetEvent<ClickAndTeachTilingOrCalibratingEvent>().Publish(true);

            camPrv._isAutoCalibrationInProgress = true;
            // A negative template size means no pattern size matched, so the later steps are
            // skipped and the run counts as failed.
            var templateSizePxl = camPrv.DetermineTemplateSize(out var isBlackBackground);

            if (templateSizePxl < 0)
            {
                camPrv._autoCalibrationFailed = true;
            }
            else if (!camPrv.AutoCalibrateResolutionAndCenter(templateSizePxl, isBlackBackground, arePicturesToSave))
            {
                camPrv._autoCalibrationFailed = true;
            }
            else if (!camPrv.AutoCalibrateWaveLengthCorrection(templateSizePxl, isBlackBackground, arePicturesToSave))
            {
                camPrv._autoCalibrationFailed = true;
            }
            else
            {
                camPrv._autoCalibrationSuccessful = true;
            }

            // The pointer state, the calibrating event and the clearing mode are restored in the
            // reverse order of their setup.
            controller?.EnablePointer(regularPointer);
            camPrv._eventAggregator?.GetEvent<ClickAndTeachTilingOrCalibratingEvent>().Publish(false);
            camPrv._clearingMode = regularClearingMode;
        }

        /// <summary>
        /// Tries growing template sizes to find the range of sizes at which the pattern is found.
        /// It returns the middle of that range, or -1 if no size matched. isBlackBackground becomes
        /// true if any matching size found more than one point.
        /// </summary>
        private int DetermineTemplateSize(out bool isBlackBackground)
        {
            var maxSize = int.MinValue;
            var minSize = int.MaxValue;

            // Sizes grow by a factor of 1.3 from 1/32 to 1/4 of the field width. Example: a field
            // width of 1280 gives 40, 52, 67, 87, 114, 148, 193 and 250 after casting. The next
            // value, 326, exceeds 320 and ends the loop.
            var maxTestSizePxl = _camera.FieldWidthPixel / 4;
            var minTestSizePxl = _camera.FieldWidthPixel / 32;
            var isAtLeastOneSuccess = false;

            isBlackBackground = false;
            List<dvec2> foundPointsPxl;

            for (var testSizePxl = (double) minTestSizePxl; testSizePxl <= maxTestSizePxl; testSizePxl *= 1.3)
            {
                var template = CreateTemplate((int) testSizePxl, isFlipped: true);
                foundPointsPxl = FindMatchingPositions(dvec3.Zero, dvec3.Zero, template, false);

                // The search stops at the first miss after a hit, so minSize and maxSize bound one
                // run of consecutive matching sizes.
                if (foundPointsPxl.Count > 0)
                {
                    isAtLeastOneSuccess = true;
                    maxSize = Math.Max((int) testSizePxl, maxSize);
                    minSize = Math.Min((int) testSizePxl, minSize);

                    if (foundPointsPxl.Count > 1)
                        isBlackBackground = true;
                }
                else if (isAtLeastOneSuccess)
                    break;

                // INFO                     
                var msg = "DetermineTemplateSize: size: " + testSizePxl + " => found points: " + foundPointsPxl.Count;
                var stat = new StatusBarNotification
                {
                    Message = msg,
                    Type = StatusBarNotification.NotificationType.Info
                };
                _eventAggregator?.GetEvent<AddNotificationEvent>().Publish(stat);
            }
            if (!isAtLeastOneSuccess)
            {
                // INFO                     
                var msg = "DetermineTemplateSize: CALIBRATION FAILED!";
                var stat = new StatusBarNotification
                {
                    Message = msg,
                    Type = StatusBarNotification.NotificationType.Info
                };
                _eventAggregator?.GetEvent<AddNotificationEvent>().Publish(stat);
                // The caller treats -1 as failure.
                return -1;
            }

            // Integer midpoint of the matching range. Example: hits from 52 to 114 give (114 + 52)
            // / 2 = 83.
            var templateSizePxl = (maxSize + minSize) / 2;

            // INFO             
            var resultInfo = "DetermineTemplateSize: results: minSize: " + minSize + ", maxSize: " + maxSize + " => templateSize: " + templateSizePxl;
            resultInfo += isBlackBackground ? ", black background found" : ", white background found"; 
            var templateInfo = new StatusBarNotification
            {
                Message = resultInfo,
                Type = StatusBarNotification.NotificationType.Info
            };
            _eventAggregator?.GetEvent<AddNotificationEvent>().Publish(templateInfo);

            return templateSizePxl;
        }

        /// <summary>
        /// Builds a square of sizePxl filled with col1, then paints the top-left and bottom-right
        /// quadrants with col2. This gives a 2x2 checker pattern. isFlipped swaps the two colours.
        /// For odd sizes halfSize rounds down, so 83 gives 41.
        /// </summary>
        private Mat CreateTemplate(int sizePxl, bool isFlipped)
        {
            var halfSize = sizePxl / 2;
            CreateColors(out var black, out var white, out _);
            var col1 = isFlipped ? black : white;
            var col2 = isFlipped ? white : black;
            var ret = new Mat(sizePxl, sizePxl, DepthType.Cv8U, _numberOfChannels);
            ret.SetTo(col1);

            var vertex1A = new System.Drawing.Point(0, 0);
            var vertex1B = new System.Drawing.Point(halfSize, 0);
            var vertex1C = new System.Drawing.Point(halfSize, halfSize);
            var vertex1D = new System.Drawing.Point(0, halfSize);

            // The second quadrant starts at the point where the first one ends, so the two squares
            // meet at the template centre.
            var vertex2A = new System.Drawing.Point(halfSize, halfSize);
            var vertex2B = new System.Drawing.Point(sizePxl, halfSize);
            var vertex2C = new System.Drawing.Point(sizePxl, sizePxl);
            var vertex2D = new System.Drawing.Point(halfSize, sizePxl);

            var point1Vector = new VectorOfPoint(new[]{vertex1A, vertex1B, vertex1C, vertex1D});
            var point2Vector = new VectorOfPoint(new[]{vertex2A, vertex2B, vertex2C, vertex2D});
            var polyVector = new VectorOfVectorOfPoint(point1Vector, point2Vector);

            CvInvoke.FillPoly(ret, polyVector, col2);
            // Multi-channel templates are converted to grayscale in place, so the returned Mat has
            // a single channel.
            if (ret.NumberOfChannels > 1)
                CvInvoke.CvtColor(ret, ret, ColorConversion.Bgr2Gray);
            
            return ret;
        }

        /// <summary>
        /// Picks black, white and green scalars to match _numberOfChannels. With 4 channels the
        /// alpha is 255. Any other channel count is treated as single-channel, where green has the
        /// same value as white.
        /// </summary>
        private void CreateColors(out MCvScalar black, out MCvScalar white, out MCvScalar green)
        {
            switch (_numberOfChannels)
            {
                case 3:
                    black = new MCvScalar(0,0,0);
                    white = new MCvScalar(255, 255, 255);
                    green = new MCvScalar(0, 255, 0);
                    break;
                case 4:
                    black = new MCvScalar(0,0,0, 255);
                    white = new MCvScalar(255, 255, 255, 255);
                    green = new MCvScalar(0, 255, 0, 255);
                    break;
                default:
                    black = new MCvScalar(0);
                    white = new MCvScalar(255);
                    green = new MCvScalar(255);
                    break;
            }
        }

        /// <summary>
        /// Finds the pattern centre with one template phase and the border points with the opposite
        /// phase. From their spread it derives the field size in world units, the pixel size and
        /// the centre offset, and writes them to _camera. It returns false if there is no centre
        /// match or fewer than two border points.
        /// </summary>
        private bool AutoCalibrateResolutionAndCenter(int templateSizePxl, bool isBlackBackground, bool arePicturesToSave)
        {
            // find the center
            var scanOffset = dvec3.Zero;
            // The first match in the returned list is taken as the centre point.
            var template = CreateTemplate(templateSizePxl, !isBlackBackground);
            var foundPointsPxl = FindMatchingPositions(scanOffset, dvec3.Zero, template, true, arePicturesToSave ? "ClickAndTeachFoundCenter.png" : "");
            if (foundPointsPxl.Count == 0)
                return false;
            var foundCenterPxl = foundPointsPxl[0];

            // find the borders
            template = CreateTemplate(templateSizePxl, isBlackBackground);
            // The template was rebuilt with the opposite colour order, so this search finds the
            // surrounding pattern points rather than the centre.
            foundPointsPxl = FindMatchingPositions(scanOffset, dvec3.Zero, template, true, arePicturesToSave ? "ClickAndTeachFoundBorders.png" : "" );
            GetDistancesWrld(_camera.StandardMeasure, _waveLengthPatternDistPercentage, out _, out var patternDistWrld, out _, out _);

            // At least two points are needed for a non-zero width between the first and last
            // point.
            if (foundPointsPxl.Count >= 2)
            {
                // compute field width in world units
                foundPointsPxl.Sort(new Dvec2Comparer());

                var leftMostPointPxl = foundPointsPxl.First();
                var rightMostPointPxl = foundPointsPxl.Last();
                var widthPxl = Math.Abs(leftMostPointPxl.x - rightMostPointPxl.x);

                // The world distance is taken as the pattern spacing times the number of points
                // found.
                var distBtwPoints = patternDistWrld * foundPointsPxl.Count;

                // INFO                 
                var msg = "AutoCalibrateResolutionAndCenter: left most point: " + leftMostPointPxl + ", right most point: " + rightMostPointPxl;
                var stat = new StatusBarNotification
                { 
                    Message = msg,
                    Type = StatusBarNotification.NotificationType.Info
                };
                _eventAggregator?.GetEvent<AddNotificationEvent>().Publish(stat);

                // Example: 4 points at a spacing of 5000 give 20000 world units. A pixel width of
                // 400 and a field width of 1280 px then give FieldWidthWorld = 1280 * 20000 / 400
                // = 64000, which is 64 mm, and PixelWidthWorld = 50.
                _camera.FieldWidthWorld = _camera.FieldWidthPixel * distBtwPoints / widthPxl;
                // The height keeps the pixel aspect ratio, so PixelHeightWorld comes out equal to
                // PixelWidthWorld.
                _camera.FieldHeightWorld = _camera.FieldWidthWorld * _camera.FieldHeightPixel / _camera.FieldWidthPixel;

                // These pixel sizes must be set before CalculateCenterOffsetWorld is called below,
                // because it reads them.
                _camera.PixelWidthWorld = _camera.FieldWidthWorld / _camera.FieldWidthPixel;
                _camera.PixelHeightWorld = _camera.FieldHeightWorld / _camera.FieldHeightPixel;

                // INFO                 
                msg = "AutoCalibrateResolutionAndCenter: camera's field size: " + _camera.FieldWidthWorld / 1000 + " mm x " + _camera.FieldHeightWorld / 1000 + " mm";
                stat = new StatusBarNotification
                {
                    Message = msg,
                    Type = StatusBarNotification.NotificationType.Info
                };
                _eventAggregator?.GetEvent<AddNotificationEvent>().Publish(stat);

                // set center
                _camera.CenterOffsetWorld = CalculateCenterOffsetWorld(foundCenterPxl, foundPointsPxl, patternDistWrld);

                // INFO                 
                msg = "AutoCalibrateResolutionAndCenter: center offset: (" + _camera.CenterOffsetWorld.x / 1000 + " mm, " + _camera.CenterOffsetWorld.y / 1000 + " mm)";
                stat = new StatusBarNotification
                {
                    Message = msg,
                    Type = StatusBarNotification.NotificationType.Info
                };
                _eventAggregator?.GetEvent<AddNotificationEvent>().Publish(stat);

                // Marks the camera settings as changed.
                _camera.IsDirty = true;

                if (arePicturesToSave)
                {
                    var filePath = Environment.ExpandEnvironmentVariables("%temp%\\\\ClickAndTeachTemplate.png");
                    template.Save(filePath);
                }

                return true;
            }
                                    
            // INFO                     
            const string msgFailed = "AutoCalibrateResolutionAndCenter: Calibration failed.";
            var statFailed = new StatusBarNotification
            {
                Message = msgFailed,
                Type = StatusBarNotification.NotificationType.Info
            };
            _eventAggregator?.GetEvent<AddNotificationEvent>().Publish(statFailed);

            return false;
        }

        /// <summary>
        /// Averages the centre point with the border points to estimate the pattern centre in
        /// pixels, then returns its offset from the image centre in world units. This needs
        /// PixelWidthWorld and PixelHeightWorld to be set already.
        /// </summary>
        private dvec2 CalculateCenterOffsetWorld(dvec2 centerPointPxl, List<dvec2> foundPointsPxl, double patternDistanceWrld)
        {
            var avgY = centerPointPxl.y;

            foreach (var point in foundPointsPxl)
            {
                avgY += point.y;
            }

            // The divisor counts the centre point as well as the border points.
            avgY /= (foundPointsPxl.Count + 1);

            var avgX = centerPointPxl.x;
            var patternDistPxl = patternDistanceWrld / _camera.PixelWidthWorld;

            for (var i = 0; i < foundPointsPxl.Count; i++)
            {                
                var point = foundPointsPxl[i];
                var centerDistPxl = Math.Abs(centerPointPxl.x - point.x);
                // Each border point contributes only how far it lies from a whole multiple of the
                // pattern spacing. Example: spacing 100 px, centre x 640, point x 843 gives
                // distance 203, rounded 200, deviation 3, so x = 643. Because the distance is
                // absolute, a point at 437 also gives 643.
                var roundedCenterDistPxl = Math.Round(centerDistPxl / patternDistPxl) * patternDistPxl;
                var deviationToCenter = centerDistPxl - roundedCenterDistPxl;                
                var theoPointPxlX = centerPointPxl.x + deviationToCenter;

                avgX += theoPointPxlX;
            }

            avgX /= (foundPointsPxl.Count + 1);
            var avgPointPxl = new dvec2(avgX, avgY);

            // The offset is measured from the middle of the camera field in pixels, for example
            // 640 for a width of 1280.
            var halfWidthPixel = _camera.FieldWidthPixel / 2.0;
            var halfHeightPixel = _camera.FieldHeightPixel / 2.0;

            var deltaXOffsetPxl = avgPointPxl.x - halfWidthPixel;
            var deltaYOffsetPxl = avgPointPxl.y - halfHeightPixel;

            // Pixels are scaled to world units, and y is negated, so the y sign is flipped between
            // image and world coordinates.
            return new dvec2(deltaXOffsetPxl * _camera.PixelWidthWorld, -deltaYOffsetPxl * _camera.PixelHeightWorld);
        }

        #endregion
    }
}
