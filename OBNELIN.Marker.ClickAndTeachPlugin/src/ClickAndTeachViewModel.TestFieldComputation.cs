/*
 * Finds cross-hair marks in camera images by template matching and turns their pixel positions
 * into camera calibration values, alongside settings-dialog and event plumbing for the view model.
 * GetCrossHairs builds a small 2x2 checker template. CalcImage takes a full-resolution picture at
 * a given scan-head position, collects every strong match, optionally refines it to subpixel
 * accuracy, and returns the pixel centres. TestFieldCalculation uses two captures at the origin to
 * set the field's world size and CenterOffsetWorld; wavelengthScaleFactorCalculation reads that
 * offset and captures at two field corners to derive WaveLengthScaleFactor. Results go into the
 * shared Camera object, which is then flagged IsDirty, and progress is published through
 * StatusType.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using Prism.Events;
using Prism.Mvvm;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Events;
using OBNELIN.Shared;
using OBNELIN.Shared.GUI;
using OBNELIN.Marker.CamerasPlugin;
using OBNELIN.Marker.ClickAndTeachPlugin.JobElements;
using OBNELIN.Marker.JobElement;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using GlmSharp;
using OBNELIN.Marker.Device;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV;
using Emgu.CV.Util;


namespace OBNELIN.Marker.ClickAndTeachPlugin
{
    public partial class ClickAndTeachViewModel : BindableBase, IClickAndTeachSelectionModeChanged
    {
        #region Methods
        #region TestFieldComputation

        /// <summary>
        /// Builds a width x width template split at thickness = width / 2 into four quadrants: the
        /// upper-left and lower-right squares get bgColor and the other two keep fgColor, so the
        /// colour corner lies at the template centre. For width 20, pixels 0..9 and 10..19 form the
        /// quadrants. With an odd width of 21 the split is at 10, so the lower-right square is one
        /// pixel wider. inv swaps the two colours, which lets callers match either polarity of the
        /// same corner. A multi-channel template is reduced to one gray channel so it has the same
        /// type as the grayscale image it is matched against in CalcImage.
        /// </summary>
        private Mat GetCrossHairs(int width, bool inv)
        {
            int thickness = width / 2;

            GetColors(out var blackColor, out var whiteColor, out var _);

            // Define cross hair colors
            var fgColor = inv ? blackColor : whiteColor;
            var bgColor = inv ? whiteColor : blackColor;

            // Create Mat for image
            var mat = new Mat(width, width, DepthType.Cv8U, GetNumberOfChannels());

            // The whole Mat starts in the foreground colour; FillPoly then paints only the two
            // diagonal squares.
            mat.SetTo(fgColor);
            // Define points
            var ul1 = new System.Drawing.Point(0, 0);
            // The second polygon's corners sit at width, one past the last pixel, and FillPoly
            // clips them, so that square reaches the image edge.
            var ur1 = new System.Drawing.Point(thickness, 0);
            var lr1 = new System.Drawing.Point(thickness, thickness);
            var ll1 = new System.Drawing.Point(0, thickness);

            var ul2 = new System.Drawing.Point(thickness, thickness);
            var ur2 = new System.Drawing.Point(width, thickness);
            var lr2 = new System.Drawing.Point(width, width);
            var ll2 = new System.Drawing.Point(thickness, width);
            var points1 = new System.Drawing.Point[]
            {
                ul1,
                ur1,
                lr1,
                ll1
            };
            var points2 = new System.Drawing.Point[]
            {
                ul2,
                ur2,
                lr2,
                ll2
            };
            var vop1 = new VectorOfPoint(points1);
            var vop2 = new VectorOfPoint(points2);
            var vopMap = new VectorOfVectorOfPoint(vop1, vop2);

            // Draw filled squares
            CvInvoke.FillPoly(mat, vopMap, bgColor);
            if (mat.NumberOfChannels > 1)
            {
                CvInvoke.CvtColor(mat, mat, ColorConversion.Bgr2Gray);
            }

            return mat;
        }

        private void GetColors(out MCvScalar BlackColor, out MCvScalar WhiteColor, out MCvScalar GreenColor)
        {
            // Scalars are built to match the channel count of the camera images: three values in
            // BGR order, or four with an opaque alpha of 255.
            switch (GetNumberOfChannels())
            {
                case 3:
                    BlackColor = new MCvScalar(0d, 0d, 0d);
                    WhiteColor = new MCvScalar(255d, 255d, 255d);
                    GreenColor = new MCvScalar(0d, 255d, 0d);
                    break;
                case 4:
                    BlackColor = new MCvScalar(0d, 0d, 0d, 255d);
                    WhiteColor = new MCvScalar(255d, 255d, 255d, 255d);
                    GreenColor = new MCvScalar(0d, 255d, 0d, 255d);
                    break;
                // In the single-channel case green cannot be told apart from white and is 255, so
                // a rectangle drawn in green on a gray image comes out white.
                default:
                    BlackColor = new MCvScalar(0d);
                    WhiteColor = new MCvScalar(255d);
                    GreenColor = new MCvScalar(255d);
                    break;
            }
        }

        /// <summary>
        /// The first capture uses the opposite polarity (!rectify) and only its first match is
        /// kept, as the reference centre. CalcImage adds matches strongest first and refinement
        /// keeps their order, so index 0 is the best match. The second capture uses the rectify
        /// polarity and needs at least two matches. From these, the field's world width and height
        /// and the centre offset are derived. Returns false, after a status message, when either
        /// capture finds too few marks.
        /// </summary>
        private bool TestFieldCalculation(int width, bool rectify, bool save = false)
        {
            var f1Dvec = new dvec3(0, 0, 0);

            // Testfield matrix
            var matrix = GetCrossHairs(width, !rectify);
            // Both captures are taken with a zero origin and zero centre offset. save only
            // switches which of two strings is passed as the image name.
            var foundOriginsPix = CalcImage(f1Dvec, dvec3.Zero, matrix, true,
                save
                    ? dc.ee.cS()
                    : dc.ee.b());

            if (foundOriginsPix.Count == 0)
            {
                StatusType(dc.ee.cx());
                return false;
            }

            var center = foundOriginsPix[0];

            matrix = GetCrossHairs(width, rectify);
            foundOriginsPix = CalcImage(f1Dvec, dvec3.Zero, matrix, true,
                save
                    ? dc.ee.cs()
                    : dc.ee.b());
            double fieldWidth_m = Camera.StandardMeasure;
            // Only spacing, the spacing of the test pattern for this field width and portion, is
            // used from TilingMark here.
            TilingMark(fieldWidth_m, _testPatternFieldPortion, out var _, out var spacing,
                out var FieldMin, out var FieldMax);
            if (foundOriginsPix.Count >= 2)
            {

                // Sorting by x makes the first and last entries the horizontal extremes, whatever
                // order detection produced.
                foundOriginsPix = foundOriginsPix.OrderBy(f => f.x).ToList();

                var firstPoint = foundOriginsPix.First();
                var lastPoint = foundOriginsPix.Last();
                var pixelAmount = Math.Abs(lastPoint.x - firstPoint.x);
                var measurement = spacing * foundOriginsPix.Count;
                StatusType(dc.ee.cT() + firstPoint + dc.ee.ct() + lastPoint);
                // The pixels-per-world ratio comes from the span of the marks. For example, with
                // FieldWidthPixel 2000, 4 marks, spacing 5000 and a pixel span of 1500,
                // measurement is 20000 and FieldWidthWorld is 2000 * 20000 / 1500, about 26667.
                Camera.FieldWidthWorld = Camera.FieldWidthPixel * measurement / pixelAmount;

                // Height keeps the pixel aspect ratio of the camera field rather than being
                // measured separately.
                Camera.FieldHeightWorld = Camera.FieldWidthWorld * Camera.FieldHeightPixel / Camera.FieldWidthPixel;
                StatusType(dc.ee.cU() + Camera.FieldWidthWorld / 1000 + dc.ee.cu() + Camera.FieldHeightWorld / 1000 + dc.ee.cV());

                // This runs after FieldWidthWorld is updated, and the offset it computes uses
                // Camera.PixelWidthWorld and PixelHeightWorld.
                Camera.CenterOffsetWorld = CalculateCenterOffset(center, foundOriginsPix, spacing);
                StatusType(dc.ee.cv() + Camera.CenterOffsetWorld.x / 1000 + dc.ee.cW() + Camera.CenterOffsetWorld.y / 1000 + dc.ee.cw());

                Camera.IsDirty = true;
                //if we wish calibration tests can be saved in the screenshot folder
                if (save)
                {
                    var path = Environment.ExpandEnvironmentVariables(dc.ee.cX());
                    matrix.Save(path);
                }

                return true;
            }
            else
            {
                StatusType(dc.ee.cx());
                return false;
            }
        }

        /// <summary>
        /// Averages the reference centre and every grid point into one centre estimate. For y the
        /// plain mean is used. For x, each point is first folded back onto the centre by removing
        /// the nearest whole number of grid steps (spacing converted to pixels). For example, with
        /// centre x 1000 and a step of 250 pixels, a point at 1510 has difference 510, rounds to 2
        /// steps, and contributes 1010. A point at 1240 has difference 240, rounds to 1 step,
        /// leaves -10, and contributes 990. The mean's offset from the image centre is then scaled
        /// to world units, with y negated because image rows grow downward.
        /// </summary>
        private dvec2 CalculateCenterOffset(dvec2 foundOriginsPix, List<dvec2> foundOriginsPix2, double spacing)
        {
            var sumY1 = foundOriginsPix.y;
            foreach (var point in foundOriginsPix2)
                sumY1 += point.y;

            // The divisor counts the reference centre plus every listed point, so it is never zero
            // even for an empty list.
            var actualY = sumY1 / (foundOriginsPix2.Count + 1);
            var sumX1 = foundOriginsPix.x;
            var pixelMinDiff = spacing / Camera.PixelWidthWorld;
            for (var j = 0; j < foundOriginsPix2.Count; j++)
            {
                var point = foundOriginsPix2[j];
                // Because of the absolute value, the remainder's sign depends only on rounding and
                // not on which side of the centre the point lies.
                var originalDifference = Math.Abs(foundOriginsPix.x - point.x);
                var number = Math.Round(originalDifference / pixelMinDiff);
                var multiple = number * pixelMinDiff;
                var restDifference = originalDifference - multiple;
                var data = foundOriginsPix.x + restDifference;
                sumX1 += data;
            }

            var actualX = sumX1 / (foundOriginsPix2.Count + 1);
            var centerPos = new dvec2(actualX, actualY);
            var cx = Camera.FieldWidthPixel / 2d;
            var cy = Camera.FieldHeightPixel / 2d;
            var x = centerPos.x - cx;
            var y = centerPos.y - cy;
            return new dvec2(x * Camera.PixelWidthWorld, -y * Camera.PixelHeightWorld);
        }

        /// <summary>
        /// Needs CenterOffsetWorld from a previous test-field run. Captures one mark at the
        /// upper-left corner and one at FieldMax, each shifted by the centre offset, and compares
        /// the measured span between them with the ideal FieldMin to FieldMax span. Returns false
        /// and leaves the factor at (1,1) unless each capture finds exactly one mark; aborts the
        /// calibration if the device coordinate systems cannot be read.
        /// </summary>
        private bool wavelengthScaleFactorCalculation(int width, bool rectify, bool save = false)
        {
            var centerOffset = new dvec3(Camera.CenterOffsetWorld, 0);
            if (!GetDeviceCoordinateSystems(out var modelMatrix, out var viewMatrix, out var scanHeadMatrix))
            {
                AbortCalibration(true, true);
                return false;
            }

            // Testfield matrix
            var eieio = GetCrossHairs(width, rectify);
            // Resetting the factor to (1,1) first means a run that fails later leaves a neutral
            // factor rather than the previous one.
            Camera.WaveLengthScaleFactor = new dvec2(1, 1);

            TilingMark(Camera.StandardMeasure, _testPatternFieldPortion, out var _, out var _,
                out var FieldMin, out var FieldMax);
            StatusType(dc.ee.cY() + FieldMin.x / 1000 + dc.ee.cW() + FieldMin.y / 1000 + dc.ee.cw());
            StatusType(dc.ee.cy() + FieldMax.x / 1000 + dc.ee.cW() + FieldMax.y / 1000 + dc.ee.cw());
            var worldOrigin = new dvec3(Camera.UpperLeftCornerWorld + Camera.CenterOffsetWorld, 0);
            // The world point is converted into scan-head coordinates by the inverse scan-head
            // matrix; w = 1 makes the translation apply.
            var origin = (scanHeadMatrix.Inverse * new dvec4(worldOrigin, 1)).xyz;

            // Get all bright spots from picture
            var origins = CalcImage(origin, centerOffset, eieio, true,
                save
                    ? dc.ee.cZ()
                    : dc.ee.b());

            // Determine test field calibration
            if (origins.Count == 1)
            {
                dvec2 originFeld1 = origins[0];
                StatusType(dc.ee.cz() + originFeld1 + dc.ee.Cc());

                worldOrigin = new dvec3(FieldMax + Camera.CenterOffsetWorld, 0);
                origin = (scanHeadMatrix.Inverse * new dvec4(worldOrigin, 1)).xyz;
                origins = CalcImage(origin, centerOffset, eieio, true,
                    save
                        ? dc.ee.Da()
                        : dc.ee.b());
                // Zero or several matches make the position ambiguous, so only a single match
                // counts as success.
                if (origins.Count == 1)
                {
                    dvec2 originFeld2 = origins[0];
                    StatusType(dc.ee.DB() + originFeld2 + dc.ee.Cc());
                    var centerX = Camera.FieldWidthPixel / 2;
                    var centerY = Camera.FieldHeightPixel / 2;
                    // Each mark's offset from the image centre is converted to world units; y is
                    // negated because image rows run downward.
                    var dx1 = originFeld1.x - centerX;
                    var dy1 = originFeld1.y - centerY;
                    var dx2 = originFeld2.x - centerX;
                    var dy2 = originFeld2.y - centerY;
                    var worldX1 = dx1 * Camera.PixelWidthWorld;
                    var worldY1 = -dy1 * Camera.PixelHeightWorld;
                    var worldX2 = dx2 * Camera.PixelWidthWorld;
                    var worldY2 = -dy2 * Camera.PixelHeightWorld;

                    // Adding the mark's offset to the ideal corner position gives where that
                    // corner really lies in world coordinates.
                    var tfWorld1 = new dvec2(FieldMin.x + worldX1, FieldMin.y + worldY1);
                    var tfWorld2 = new dvec2(FieldMax.x + worldX2, FieldMax.y + worldY2);

                    StatusType(dc.ee.cz() + tfWorld1.x / 1000 + dc.ee.cW() + tfWorld1.y / 1000 + dc.ee.cw());
                    StatusType(dc.ee.DB() + tfWorld2.x / 1000 + dc.ee.cW() + tfWorld2.y / 1000 + dc.ee.cw());

                    var xDiffIdeal = FieldMax.x - FieldMin.x;
                    // Y is taken as FieldMin minus FieldMax, the reverse of x, so the ideal and
                    // measured y spans use the same orientation.
                    var yDiffIdeal = FieldMin.y - FieldMax.y;

                    var xDiffWorld = tfWorld2.x - tfWorld1.x;
                    var yDiffWorld = tfWorld1.y - tfWorld2.y;

                    // Each factor is the measured span divided by the ideal span; it is 1 when the
                    // marks sit exactly where expected. A zero ideal span in either axis would
                    // divide by zero.
                    var kxByMeasuring = xDiffWorld / xDiffIdeal;
                    var kyByMeasuring = yDiffWorld / yDiffIdeal;

                    // A second pass scales the offsets by the first estimate and measures again.
                    // For example, with an ideal x span of 20000 and offsets -100 and +100, the
                    // first pass gives 20200 / 20000 = 1.01. Scaled offsets of -101 and +101 then
                    // give 1.0101.
                    worldX1 *= kxByMeasuring;
                    worldY1 *= kyByMeasuring;
                    worldX2 *= kxByMeasuring;
                    worldY2 *= kyByMeasuring;

                    tfWorld1 = new dvec2(FieldMin.x + worldX1, FieldMin.y + worldY1);
                    tfWorld2 = new dvec2(FieldMax.x + worldX2, FieldMax.y + worldY2);

                    xDiffWorld = tfWorld2.x - tfWorld1.x;
                    yDiffWorld = tfWorld1.y - tfWorld2.y;

                    kxByMeasuring = xDiffWorld / xDiffIdeal;
                    kyByMeasuring = yDiffWorld / yDiffIdeal;

                    Camera.WaveLengthScaleFactor = new dvec2(kxByMeasuring, kyByMeasuring);

                    Camera.IsDirty = true;
                }
                else
                {
                    StatusType(dc.ee.DA());
                    return false;
                }

                return true;
            }
            else
            {
                StatusType(dc.ee.DA());
                return false;
            }
        }

        /// <summary>
        /// Captures one picture at the given scan-head origin and returns the pixel centres of
        /// every template match with a normalized correlation above 0.8, strongest first. The
        /// camera is switched to its maximum field size for the capture and restored afterwards;
        /// both switches must succeed. Any failure in the device coordinate systems, resizing or
        /// capture returns an empty list, which callers treat as no mark found.
        /// </summary>
        private List<dvec2> CalcImage(dvec3 origin, dvec3 nullpunktPx, Mat matrix, bool refine,
            string saveCrossMarks)
        {
            var foundOriginsPix = new List<dvec2>();
            var isStreaming = Camera.IsStreaming;

            var scanController = GetScanController(_camera);

            if (!GetDeviceCoordinateSystems(out var modelMatrix, out var viewMatrix, out var scanHeadMatrix))
            {
                return foundOriginsPix;
            }

            // saving old camera resolution
            var oldFieldWidth = Camera.FieldWidthPixel;
            // The current size is kept so it can be restored after the full-resolution capture.
            var oldFieldHeight = Camera.FieldHeightPixel;


            //! getting cross pattern with maximum camera resolution
            if (!Camera.SetCameraFieldSize(Camera.FieldWidthMaxPixel, Camera.FieldHeightMaxPixel, 1))
            {
                string msg = dc.ee.Db()
                             + Camera.FieldWidthMaxPixel + dc.ee.DC()
                             + Camera.FieldHeightMaxPixel + dc.ee.Dc();
                ShowMessage(dc.ee.DD(), msg);
                return foundOriginsPix;
            }

            // Positions the scan controller at origin before the picture is taken; the capture
            // must follow this call.
            CalculateTilingParameters(scanController, modelMatrix, origin, out var devicePosition);
            var image = TakeTestFieldRecognitionImage(IsRectify, false, CrossHairsSize, CrossHairsThickness,
                CrossHairsColor, 1);
            if (image == null)
            {
                return foundOriginsPix;
            }

            // The restore mode depends on _oldCombinePixels: 2 when it is set, otherwise 0.
            var firstResolution = _oldCombinePixels ? 2 : 0;
            // reset camera resolution
            if (!Camera.SetCameraFieldSize(oldFieldWidth, oldFieldHeight, firstResolution))
            {
                string msg = dc.ee.Db()
                             + Camera.FieldWidthMaxPixel + dc.ee.DC()
                             + Camera.FieldHeightMaxPixel + dc.ee.Dc();
                ShowMessage(dc.ee.DD(), msg);
                return foundOriginsPix;
            }

            // MatchTemplate needs image and template of the same type; GetCrossHairs also returns
            // a single gray channel.
            if (image.NumberOfChannels > 1)
            {
                CvInvoke.CvtColor(image, image, ColorConversion.Bgr2Gray);
            }

            // Subtract matrix from testfield.
            var result = new Mat(image.Rows - matrix.Rows + 1, image.Cols - matrix.Cols + 1,
                DepthType.Cv32F, 1);

            var sp = Stopwatch.StartNew();
            CvInvoke.MatchTemplate(image, matrix, result, TemplateMatchingType.CcoeffNormed);
            // CcoeffNormed scores range from -1 to 1; ToZero sets every score not above 0.8 to
            // zero, leaving isolated islands around good matches.
            CvInvoke.Threshold(result, result, 0.8, 1.0, ThresholdType.ToZero);

            // Repeatedly takes the global maximum as the next match and then erases its island, so
            // matches are collected in descending score order. The loop ends because each pass
            // zeroes at least the peak cell, and it stops once no score of 0.8 or more remains.
            while (true)
            {
                double minValues = 0.8;
                double minVal = 0, maxVal = 0;
                System.Drawing.Point minLoc = default(System.Drawing.Point), maxLoc = default(System.Drawing.Point);
                CvInvoke.MinMaxLoc(result, ref minVal, ref maxVal, ref minLoc, ref maxLoc);

                if (!(maxVal >= minValues))
                {
                    break;
                }

                System.Drawing.Rectangle match = new System.Drawing.Rectangle(maxLoc.X, maxLoc.Y, matrix.Width, matrix.Height);

                // The spot is the centre of the template window in the image; integer division
                // truncates an odd width, so width 21 gives an offset of 10.
                var spot = new dvec2(match.Left + match.Width / 2, match.Top + match.Height / 2);
                foundOriginsPix.Add(spot);
                // mark found match with a green rectangle and delete it from the result
                {
                    GetColors(out var black, out var white, out var green);

                    // The green frame is drawn into the capture itself, so it appears in the saved
                    // image and is also present in the image that RefinePointsSubpix later reads.
                    CvInvoke.Rectangle(image, match, green, 7);

                    // OpenCV requires the flood-fill mask to be two pixels larger than the filled
                    // image in each direction.
                    var mask = new Mat(result.Height + 2, result.Width + 2, DepthType.Cv8U, 1);
                    mask.SetTo(new MCvScalar(0));
                    // Starting at the peak, the fill sets the score island to zero. In the default
                    // floating mode each step may drop at most 0.1 from its neighbour, so it does
                    // not run into cells already zeroed by the threshold.
                    CvInvoke.FloodFill(result, mask, maxLoc, black, out var rect,
                        new MCvScalar(0.1), new MCvScalar(1.0), Connectivity.FourConnected, FloodFillType.Default);
                }
            }

            // A null or empty name skips saving; otherwise the annotated image is scaled by
            // DownscaleFactor before being written.
            if (!string.IsNullOrEmpty(saveCrossMarks))
            {
                var newImageMatrix = new Mat();
                var imagePath = Environment.ExpandEnvironmentVariables(dc.ee.Dd() + saveCrossMarks);
                var newSize = new System.Drawing.Size((int) (image.Cols * Camera.DownscaleFactor),
                    (int) (image.Rows * Camera.DownscaleFactor));
                CvInvoke.Resize(image, newImageMatrix, newSize, 0, 0,
                    Emgu.CV.CvEnum.Inter.Linear);
                newImageMatrix.Save(imagePath);
            }

            // This code is needed to recalculate the positions, if it is last recognition, which can determine the wavelength scale.
            if (refine && foundOriginsPix.Count > 0)
            {
                foundOriginsPix = RefinePointsSubpix(image, foundOriginsPix);
            }

            for (int i = 0; i < foundOriginsPix.Count; i++)
            {
                var p = foundOriginsPix[i];
                p.x += matrix.Cols / 2;
                p.y += matrix.Rows / 2;
            }

            return foundOriginsPix;
        }

        /// <summary>
        /// Moves each point to the nearest corner with subpixel accuracy using OpenCV CornerSubPix
        /// on the grayscale image. A winSize of 10 is a half size, so the search window is 21 x 21.
        /// zeroZone (-1,-1) excludes no inner region. The search stops after 1000 iterations or a
        /// shift under 0.001. Point order is kept, and the same list instance is cleared, refilled
        /// and returned.
        /// </summary>
        private List<dvec2> RefinePointsSubpix(Mat image, List<dvec2> foundOriginsPix)
        {
            var winSize = new System.Drawing.Size(10, 10);
            var zeroZone = new System.Drawing.Size(-1, -1);
            var pointsAsPointF = new System.Drawing.PointF[foundOriginsPix.Count];
            for (int i = 0; i < foundOriginsPix.Count; i++)
            {
                var foundOriginsPixpoint = foundOriginsPix[i];
                pointsAsPointF[i] = new System.Drawing.PointF((float) foundOriginsPixpoint.x,
                    (float) foundOriginsPixpoint.y);
            }

            var pointMat = new VectorOfPointF(pointsAsPointF);
            var termcrit = new MCvTermCriteria(1000, 0.001);
            CvInvoke.CornerSubPix(image, pointMat, winSize, zeroZone, termcrit);

            foundOriginsPix.Clear();

            for (var k = 0; k < pointMat.Size; k++)
            {
                var p = pointMat[k];
                foundOriginsPix.Add(new dvec2(p.X, p.Y));
            }

            return foundOriginsPix;
        }

        private void CalibrationOutput(string text, long v)
        {
        }

        /// <summary>
        /// Publishes the text as a status notification through the Prism event aggregator; without
        /// an aggregator the message is simply dropped.
        /// </summary>
        private void StatusType(string text,
            StatusBarNotification.NotificationType notificationType =
                StatusBarNotification.NotificationType.StatusBar)
        {
            if (_eventAggregator == null)
            {
                return;
            }

            var statusMessage = new StatusBarNotification
            {
                Message = text,
                Type = notificationType
            };
            _eventAggregator?.GetEvent<AddNotificationEvent>().Publish(statusMessage);
        }

        #endregion TestFieldComputation

        #region EventHandler/Handler connected to UI

        /// <summary>
        /// Converts screen pixel coordinates to world coordinates.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="pointIn">point in screen pixel coordinates</param>
        /// <returns>point in world coordinates</returns>
        internal Point ControlImageViewer_ToWorld(object sender, Point pointIn)
        {
            var point = new Point(pointIn.X, pointIn.Y);
            var imagePointOffset = Camera.CenterOffsetPixel;

            // The image offset is removed first so the point is relative to the uncorrected image
            // origin.
            point.Offset(-imagePointOffset.x, -imagePointOffset.y);

            var containerRect = Camera.GetLastScanHeadPositionFieldRectPixel();
            // Shifting the last scan-head field rectangle by the point makes its top-left corner
            // that rectangle's origin plus the point, which is then converted to world
            // coordinates.
            containerRect.Offset(point.X, point.Y);

            return Camera.ConvertScanFieldPixelToWorld(containerRect.TopLeft.ToDvec2()).ToPoint();
        }

        internal void ShowSettingUI()
        {
            // The dialog edits a Copy of the settings, so cancelling leaves _settings unchanged.
            var settings = new ClickAndTeachSettingsView(_settings.Copy())
            {
                Owner = System.Windows.Application.Current.MainWindow
            };
            // DoApply lets the dialog apply and save settings while it stays open; the handler is
            // removed after the modal dialog closes so repeated calls do not stack subscriptions.
            settings.DoApply += Settings_DoApply;
            if (settings.ShowDialog() == true)
            {
                _settings = settings.Model;
                ApplySettings(_settings);
                SaveSettings();
            }

            settings.DoApply -= Settings_DoApply;
            IsSettingEnabled = false;
        }

        private void Settings_DoApply(ClickAndTeachSettings obj)
        {
            // Stores the result of Copy rather than the dialog's own object, then applies and
            // persists it just as the OK path does.
            _settings = obj.Copy();
            ApplySettings(_settings);
            SaveSettings();
        }

        #endregion

        #region Interface

        private Mat TakeTestFieldRecognitionImage(bool rectify, bool save, double size, double thickness, Color color, double resolution = 0)
        {
            // resolution is passed straight to the camera; CalcImage uses 1, the same mode it
            // requested when switching to the maximum field size.
            return Camera.TakePictureMat(rectify, save, size, thickness, color, resolution);
        }

        /// <summary>
        /// Subscribing and unsubscribing happen without a lock. Each attempt builds a new delegate
        /// from the value just read and stores it only if the field still holds that value;
        /// otherwise it retries with the newer value. Because delegates are immutable, concurrent
        /// subscribers cannot overwrite each other.
        /// </summary>
        public event UpdatePreviewPoint PreviewPoint
        {
            add
            {
                UpdatePreviewPoint current = _updatePreviewPoint;
                UpdatePreviewPoint previous;
                do
                {
                    previous = current;
                    var combined = (UpdatePreviewPoint) Delegate.Combine(previous, value);
                    current = Interlocked.CompareExchange(ref _updatePreviewPoint, combined, previous);
                } while (current != previous);
            }
            remove
            {
                UpdatePreviewPoint current = _updatePreviewPoint;
                UpdatePreviewPoint previous;
                do
                {
                    previous = current;
                    var reduced = (UpdatePreviewPoint) Delegate.Remove(previous, value);
                    current = Interlocked.CompareExchange(ref _updatePreviewPoint, reduced, previous);
                } while (current != previous);
            }
        }

        /// <summary>
        /// A null job element is ignored; otherwise only the job element is passed on, with null
        /// sender and null view.
        /// </summary>
        internal void InitializeGUIEvent(BaseJobElement jobElement, bool addHandler)
        {
            if (jobElement != null)
            {
                ConnectClickAndTeachRequests((null, jobElement, null), addHandler);
            }
        }

        /// <summary>
        /// Same compare-and-swap subscription pattern as PreviewPoint, applied to the
        /// _selectionRectangleCalculated field.
        /// </summary>
        private event EventHandler<ClickAndTeachSelectionRectangleCalculatedArgument>
            SelectionRectangleCalculated
        {
            add
            {
                var current = _selectionRectangleCalculated;
                EventHandler<ClickAndTeachSelectionRectangleCalculatedArgument> previous;
                do
                {
                    previous = current;
                    var combined =
                        (EventHandler<ClickAndTeachSelectionRectangleCalculatedArgument>)
                        Delegate.Combine(previous, value);
                    current = Interlocked.CompareExchange(ref _selectionRectangleCalculated, combined, previous);
                } while (current != previous);
            }
            remove
            {
                var current = _selectionRectangleCalculated;
                EventHandler<ClickAndTeachSelectionRectangleCalculatedArgument> previous;
                do
                {
                    previous = current;
                    var reduced =
                        (EventHandler<ClickAndTeachSelectionRectangleCalculatedArgument>)
                        Delegate.Remove(previous, value);
                    current = Interlocked.CompareExchange(ref _selectionRectangleCalculated, reduced, previous);
                } while (current != previous);
            }
        }

        /// <summary>
        /// Same compare-and-swap subscription pattern, applied to the _workspaceRendered field.
        /// </summary>
        private event EventHandler<ClickAndTeachWorkspaceRenderedArgument> WorkspaceRendered
        {
            add
            {
                var current = _workspaceRendered;
                EventHandler<ClickAndTeachWorkspaceRenderedArgument> previous;
                do
                {
                    previous = current;
                    var combined =
                        (EventHandler<ClickAndTeachWorkspaceRenderedArgument>) Delegate.Combine(previous, value);
                    current = Interlocked.CompareExchange(ref _workspaceRendered, combined, previous);
                } while (current != previous);
            }
            remove
            {
                var current = _workspaceRendered;
                EventHandler<ClickAndTeachWorkspaceRenderedArgument> previous;
                do
                {
                    previous = current;
                    var reduced =
                        (EventHandler<ClickAndTeachWorkspaceRenderedArgument>) Delegate.Remove(previous, value);
                    current = Interlocked.CompareExchange(ref _workspaceRendered, reduced, previous);
                } while (current != previous);
            }
        }

        /// <summary>
        /// Both handlers take the whole (sender, job element, view) tuple and differ only in the
        /// add flag passed to ConnectClickAndTeachRequests.
        /// </summary>
        private void AddGuiEvent((object sender, BaseJobElement jobElement, BaseBindableView ui) arg)
        {
            ConnectClickAndTeachRequests(arg, true);
        }

        private void RemoveGuiEvent((object sender, BaseJobElement jobElement, BaseBindableView ui) arg)
        {
            ConnectClickAndTeachRequests(arg, false);
        }

        #endregion Interface

        #endregion Methods
    }
}
