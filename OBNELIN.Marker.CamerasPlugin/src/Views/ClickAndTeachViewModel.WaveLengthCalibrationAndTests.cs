using DALSA.SaperaLT.SapClassBasic;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using GlmSharp;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using OBNELIN.Marker.CamerasPlugin.Camera;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Events;
using OBNELIN.Marker.GUI.Renderer2D;
using OBNELIN.Marker.GUI.Renderer2D.Views;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.VectorGraphicElement;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace OBNELIN.Marker.CamerasPlugin.Views
{
    public partial class ClickAndTeachViewModel : BindableBase
    {
        // ClearingModeEnum defines whether the canvas background is cleared or preserved
        internal enum ClearingModeEnum
        {
            ClearBackground,
            PreserveBackground
        }

        // PickingModeEnum is used to define the picking procedures
        // Off: no action - the position marking cross changes to Off mode, mouse clicks on the canvas have no effect
        // Size1x1 ... Size50x50: the clicked pixels neighbourhood with given size are sent to the scanner 
        // Selection: it is expected that one element is clicked, the marking canvas shows a green rectangle around the field of view
        internal enum PickingModeEnum
        {
            Off,
            Size1x1,
            Size3x3,
            Size5x5,
            Size10x10,
            Size25x25,
            Size50x50,
            Selection,
            Contour,
            Rectangle,
        }

        #region Class Methods

        #region Public Methods
        //--------------------------------------------------------------------------------------------------------
        // AutoCalibrateWaveLengthCorrection: Searches for predefined chessboard patters to calibrate the scanner 
        // dependent on the deviations measured. It is expected that the following preparations are done:
        //--------------------------------------------------------------------------------------------------------
        // recalibrate scanner and camera
        // call scanner with camera pixelsize = laserstrahlspotsize (1px resolution!) 
        // if not dark on white, create inverse picture !!!
        // > The picture template is projected onto a uniform surface
        // > Quadratic pattern size is defined by center pattern position (user) and distance percentage (initialized by ctor)
        // > Pattern distance is measured center to center. It is assumed that 25% has to go on each side from border
        // > to center, so "innere 50%" of picture have to be projected. 
        // > Corner positions are given and marker pixel positions are taken after centering at common center
        // --------------------------------------------------------------------------------------------------------
        private bool AutoCalibrateWaveLengthCorrection(int templateSizePxl, bool isBlackBackground,
            bool arePicturesToSave)
        {
            // World units here are thousandths of a millimetre, since every status message divides
            // by 1000 to print mm.
            dvec3 offsetWrld = new dvec3(_camera.CenterOffsetWorld, 0);

            dvec2 ULPosition, LRPosition;
            string message;
            GlmSharp.dmat4 mp;
            Mat MCTemplate;

            GlmSharp.dmat4 mi;
            GlmSharp.dmat4 mf;
            // Only a missing field or process transformation sets AbortCalib. Failing to find a
            // corner just returns false and leaves the camera state untouched.
            if (!GetFieldAndProcessTrafo(out mi, out mp, out mf))
            {
                _camera.CameraState = BasePluginCamera.State.AbortCalib;
                return false;
            }

            // Prepare template --------------------------------------------------------------------------------
            MCTemplate = CreateTemplate(templateSizePxl, isBlackBackground);

            // Reset the wave length scale factor before measuring
            _camera.WaveLengthScaleFactor = new dvec2(1.0, 1.0);

            // Analyse distances for equidistant centered wave length calibration pattern
            GetDistancesWrld(_camera.StandardMeasure, _waveLengthPatternDistPercentage,
                out double ImagingRange_mm, out double PatternDistanceWorld_mm, out dvec2 ULPosWrld, out dvec2 LRPosWrld);

            message = "AutoCalibrateWaveLengthCorrection: Upper left corner pattern should be found at (" +
                (ULPosWrld.x / 1000.0) + " mm, " + (ULPosWrld.y / 1000.0) + " mm)";
            var statusMessage = new StatusBarNotification()
            {
                Message = message,
                Type = StatusBarNotification.NotificationType.Info
            };
            _eventAggregator?.GetEvent<AddNotificationEvent>().Publish(statusMessage);

            message = "AutoCalibrateWaveLengthCorrection:Lower right corner pattern should be found at (" +
                (LRPosWrld.x / 1000.0) + " mm, " + (LRPosWrld.y / 1000.0) + " mm)";
            statusMessage = new StatusBarNotification()
            {
                Message = message,
                Type = StatusBarNotification.NotificationType.Info
            };
            _eventAggregator?.GetEvent<AddNotificationEvent>().Publish(statusMessage);

            // The expected corner is shifted by the camera center offset and passed through mi
            // before the mirrors are moved there.
            dvec3 ULPositionCam = new dvec3(ULPosWrld + _camera.CenterOffsetWorld, 0);
            dvec3 ULPositionWrld = (mi * new dvec4(ULPositionCam, 1)).xyz;
            List<GlmSharp.dvec2> ULPointList = FindMatchingPositions(ULPositionWrld, offsetWrld,
                MCTemplate, true, arePicturesToSave ? "ClickAndTeachFoundULCorner.png" : "");
            // Exactly one match is required. Zero matches and several matches above the threshold
            // both count as failure.
            if (ULPointList.Count == 1)
            {
                ULPosition = ULPointList[0];
                message = "AutoCalibrateWaveLengthCorrection: Upper left corner pattern found at (" + ULPosition + ")";
                statusMessage = new StatusBarNotification()
                {
                    Message = message,
                    Type = StatusBarNotification.NotificationType.Info
                };
                _eventAggregator?.GetEvent<AddNotificationEvent>().Publish(statusMessage);
            }
            else
            {
                message = "AutoCalibrateWaveLengthCorrection: Upper left corner pattern not found - CALIBRATION FAILED!";
                statusMessage = new StatusBarNotification()
                {
                    Message = message,
                    Type = StatusBarNotification.NotificationType.Info
                };
                _eventAggregator?.GetEvent<AddNotificationEvent>().Publish(statusMessage);
                return false;
            }

            dvec3 LRPositionCam = new dvec3(LRPosWrld + _camera.CenterOffsetWorld, 0);
            dvec3 LRPositionWld = (mi * new dvec4(LRPositionCam, 1)).xyz;
            var LRPointList = FindMatchingPositions(LRPositionWld, offsetWrld,
                MCTemplate, true, arePicturesToSave ? "ClickAndTeachFoundLRCorner.png" : "");
            if (LRPointList.Count == 1)
            {
                LRPosition = LRPointList[0];
                message = "AutoCalibrateWaveLengthCorrection: Lower right corner pattern found at (" + LRPosition + ")";
                statusMessage = new StatusBarNotification()
                {
                    Message = message,
                    Type = StatusBarNotification.NotificationType.Info
                };
                _eventAggregator?.GetEvent<AddNotificationEvent>().Publish(statusMessage);

                // pixel numbers for found positions (supposed, that distance calculation is given)
                double halfWidthPxl = _camera.FieldWidthPixel / 2;
                double halfHeightPxl = _camera.FieldHeightPixel / 2;

                // Offsets are taken from the image center. A zero offset means the pattern
                // appeared exactly where it was expected.
                double ULXpixelRel = ULPosition.x - halfWidthPxl;
                double ULYpixelRel = ULPosition.y - halfHeightPxl;
                double LRXpixelRel = LRPosition.x - halfWidthPxl;
                double LRYpixelRel = LRPosition.y - halfHeightPxl;

                double ULXposWrld = ULXpixelRel * _camera.PixelWidthWorld;
                // The sign is flipped because image rows grow downward, while the world y of the
                // upper left corner is taken as larger than that of the lower right one.
                double ULYposWrld = -ULYpixelRel * _camera.PixelHeightWorld;
                double LRXposWrld = LRXpixelRel * _camera.PixelWidthWorld;
                double LRYposWrld = -LRYpixelRel * _camera.PixelHeightWorld;

                dvec2 ULFoundPosWrld = new dvec2((ULPosWrld.x + ULXposWrld), (ULPosWrld.y + ULYposWrld));
                dvec2 LRFoundPosWrld = new dvec2((LRPosWrld.x + LRXposWrld), (LRPosWrld.y + LRYposWrld));

                message = "AutoCalibrateWaveLengthCorrection: Upper left corner pattern found at (" +
                    (ULFoundPosWrld.x / 1000.0) + " mm, " + (ULFoundPosWrld.y / 1000.0) + " mm)";
                statusMessage = new StatusBarNotification()
                {
                    Message = message,
                    Type = StatusBarNotification.NotificationType.Info
                };
                _eventAggregator?.GetEvent<AddNotificationEvent>().Publish(statusMessage);

                message = "AutoCalibrateWaveLengthCorrection: Lower right corner pattern found at (" +
                    (LRFoundPosWrld.x / 1000.0) + " mm, " + (LRFoundPosWrld.y / 1000.0) + " mm)";
                statusMessage = new StatusBarNotification()
                {
                    Message = message,
                    Type = StatusBarNotification.NotificationType.Info
                };
                _eventAggregator?.GetEvent<AddNotificationEvent>().Publish(statusMessage);

                // Calculate the distance between the two points
                double intendedWideMM = LRPosWrld.x - ULPosWrld.x;
                // Both intended distances have to be nonzero. The corners must differ in x and in
                // y, or the factors below divide by zero.
                double intendedHighMM = ULPosWrld.y - LRPosWrld.y;
                double distWide = LRFoundPosWrld.x - ULFoundPosWrld.x;
                double distHigh = ULFoundPosWrld.y - LRFoundPosWrld.y;

                // Example: intended width 40000 with offsets -100 and +100 gives a measured width
                // of 40200 and a factor of 1.005.
                double xFacor = distWide / intendedWideMM;
                double yFacor = distHigh / intendedHighMM;

                // Second pass: the pixel offsets are scaled by the first factor and the distance
                // is measured again. In the example the offsets become -100.5 and +100.5, the
                // width becomes 40201, and the factor becomes 1.005025.
                ULXposWrld *= xFacor;
                ULYposWrld *= yFacor;
                LRXposWrld *= xFacor;
                LRYposWrld *= yFacor;

                ULFoundPosWrld = new dvec2((ULPosWrld.x + ULXposWrld), (ULPosWrld.y + ULYposWrld));
                LRFoundPosWrld = new dvec2((LRPosWrld.x + LRXposWrld), (LRPosWrld.y + LRYposWrld));

                distWide = LRFoundPosWrld.x - ULFoundPosWrld.x;
                distHigh = ULFoundPosWrld.y - LRFoundPosWrld.y;

                xFacor = distWide / intendedWideMM;
                yFacor = distHigh / intendedHighMM;
                 
                _camera.WaveLengthScaleFactor = new dvec2(xFacor, yFacor);
                // Marks the camera settings as changed so the new factor is picked up as modified
                // state.
                _camera.IsDirty = true;
            }
            else
            {
                message = "AutoCalibrateWaveLengthCorrection: Lower right corner pattern not found - CALIBRATION FAILED!";
                statusMessage = new StatusBarNotification()
                {
                    Message = message,
                    Type = StatusBarNotification.NotificationType.Info
                };
                _eventAggregator?.GetEvent<AddNotificationEvent>().Publish(statusMessage);
                return false;
            }

            return true;
        }
        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Moves the scanner to the given world position, takes a picture and searches it for the template
        /// </summary>
        /// <param name="pointWrld"></param>
        /// <param name="offsetWrld"></param>
        /// <param name="templMat"></param>
        /// <param name="isToRefine"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        private List<dvec2> FindMatchingPositions(dvec3 pointWrld, dvec3 offsetWrld, Mat templMat,
            bool isToRefine, string fileName)
        {
            // Returns the match centers in image pixels. The list is empty when the
            // transformation, the camera resize or the picture fails.
            List<dvec2> foundPoints = new List<dvec2>();
            bool wasLiveActive = _camera.IsStreaming;
            BaseScanController msc = GetUsedScanController(_camera);

            GlmSharp.dmat4 mi;
            Mat image;
            GlmSharp.dmat4 mp;
            GlmSharp.dmat4 mf;
            if (!GetFieldAndProcessTrafo(out mi, out mp, out mf))
                return foundPoints;

            // The image size is set to the maximum to ensure best resolution
            if (!_camera.SetCameraWidthAndHeight(_camera.FieldWidthMaxPixel, _camera.FieldHeightMaxPixel))
            {
                var errorMessage = "Camera field size could not be set to " + _camera.FieldWidthMaxPixel + " x " + _camera.FieldHeightMaxPixel + " pixel.";
                ShowMessage("Click&Teach error", errorMessage);
                return foundPoints;
            }

            // If no live is active the task is enabled here and disabled in the part after taking a picture
            if (!wasLiveActive)
                StartStopLiveImage();

            dvec3 _;
            SetMirrorPositions(msc, mi, pointWrld, out _);

            image = _camera.TakePictureMat(false, _crossHairsSize, _crossHairsThickness, _crossHairsColor);

            if (image == null) { return foundPoints; }

            // The image is converted to gray in place because MatchTemplate needs the image and
            // the template to have the same channel count.
            if (image.NumberOfChannels > 1) { CvInvoke.CvtColor(image, image, ColorConversion.Bgr2Gray); }

            // create an empty mat
            var result = new Mat(
                rows: image.Rows - templMat.Rows + 1,
                cols: image.Cols - templMat.Cols + 1,
                type: DepthType.Cv32F,
                channels: 1);

            // try to find the template
            var sw = new Stopwatch();
            sw.Start();
            CvInvoke.MatchTemplate(image, templMat, result, TemplateMatchingType.CcoeffNormed);
            // Scores below 0.8 are set to zero, so the search loop ends once no remaining peak
            // reaches the threshold.
            CvInvoke.Threshold(result, result, 0.8, 1.0, ThresholdType.ToZero);

            double threshold = 0.8, minVal = 0, maxVal = 0;
            System.Drawing.Point minLoc = new System.Drawing.Point(); System.Drawing.Point maxLoc = new System.Drawing.Point();

            // Each pass takes the best remaining peak. The flood fill must push that peak region
            // below the threshold, or the same maximum would be found on the next pass.
            while (true)
            {
                // Simply find single max value
                CvInvoke.MinMaxLoc(result, ref minVal, ref maxVal, ref minLoc, ref maxLoc);

                // get the max values. do nothing if found one bigger than threshold after exiting if statement
                if (maxVal < threshold)
                    break;

                // Otherwise get the best match rectangle out of mask and store it
                Rectangle k_rectangle = new Rectangle(maxLoc.X, maxLoc.Y, templMat.Width, templMat.Height);

                // The match center is the top left of the match plus half the template size, using
                // integer halves. For a 41 pixel template the offset is 20.
                var found = new dvec2(k_rectangle.Left + k_rectangle.Width / 2, k_rectangle.Top + k_rectangle.Height / 2);
                foundPoints.Add(found);

                // Change everything in picture to exclude other match patterns nearby
                CreateColors(out MCvScalar valueToCheck, out MCvScalar valueToSearch, out MCvScalar valueToDrawRect);

                // draw bitmpap to show the best match
                CvInvoke.Rectangle(image, k_rectangle, valueToDrawRect, 7);

                // FloodFill requires a mask two pixels wider and higher than the filled image.
                Mat mask = new Mat(result.Height + 2, result.Width + 2, DepthType.Cv8U, 1);
                mask.SetTo(new MCvScalar(0));

                // Floodfill in result Mat
                CvInvoke.FloodFill(result, mask, maxLoc, valueToCheck, out var _, new MCvScalar(0.1), new MCvScalar(1.0));
            }

            // An empty file name skips saving. Otherwise the annotated image is shrunk by
            // DownscaleFactor and written to the temp folder.
            if (!string.IsNullOrEmpty(fileName))
            {
                Mat img2 = new Mat();
                string pathname = Environment.ExpandEnvironmentVariables("%temp%\\\\" + fileName);
                var newSize = new System.Drawing.Size(
                    (int)(image.Cols * _camera.DownscaleFactor),
                    (int)(image.Rows * _camera.DownscaleFactor));
                CvInvoke.Resize(image, img2, newSize, 0, 0, Inter.Linear);
                img2.Save(pathname);
            }

            // stop the image taking task again, only if no live was active before
            if (!wasLiveActive)
                StartStopLiveImage();

            // Refinement runs on the same image the match rectangles were drawn into.
            if (isToRefine && foundPoints.Count > 0)
            {
                foundPoints = RefineToSubPix(image, foundPoints);
            }

            //Move single half pixel to left upper position
            for (int i = 0; i < foundPoints.Count; i++)
            {
                dvec2 point = foundPoints[i];
                point.x += templMat.Cols / 2;
                point.y += templMat.Rows / 2;
            }

            return foundPoints;
        }

        /// <summary>
        /// Replaces the points in place with sub-pixel positions in the same order. The list passed
        /// in is also the one returned.
        /// </summary>
        private List<dvec2> RefineToSubPix(Mat image, List<dvec2> foundPoints)
        {
            // A half size of 10 gives a 21 by 21 pixel search window around each point.
            System.Drawing.Size winSize = new System.Drawing.Size(10, 10); // Search window size
            System.Drawing.Size zeroZone = new System.Drawing.Size(-1, -1); // No dead zone
            // Convert list of points to PointF array
            PointF[] pointFArray = new PointF[foundPoints.Count];
            for (int i = 0; i < foundPoints.Count; i++)
            {
                dvec2 point = foundPoints[i];
                pointFArray[i] = new PointF((float)point.x, (float)point.y);
            }
            VectorOfPointF corners = new VectorOfPointF(pointFArray);
            // Refinement stops after 1000 iterations or once a point moves less than 0.001 pixel.
            MCvTermCriteria criteria = new MCvTermCriteria(1000, 0.001);
            CvInvoke.CornerSubPix(image, corners, winSize, zeroZone, criteria);
            foundPoints.Clear();

            for (int i = 0; i < corners.Size; i++)
            {
                PointF corner = corners[i];
                foundPoints.Add(new dvec2(corner.X, corner.Y));
            }

            return foundPoints;
        }

        #region not needed
        /// <summary>
        /// Clearing both images makes them get rebuilt with the new channel count. Nothing happens
        /// when the counts are equal or there is no camera.
        /// </summary>
        private void AdjustNumberOfChannelsInCamera(int oldNumOfChannels, int newNumOfChannels)
        {
            if (oldNumOfChannels != newNumOfChannels)
            {
                // Force adjusting the number of channels to image data when image data is already available
                if (_camera != null)
                {
                    _camera.ScanFieldImage = null;
                    _camera.TransformedScanFieldImage = null;
                    _camera.NumberOfChannels = newNumOfChannels;
                }
            }
        }
        #endregion not needed

        #region Testing
        private void ExecTestA()
        {
            // Testing 1
            Notify("ExecTestA invoked ...");
        }
        private void ExecTestB()
        {
            // Testing 2
        }

        private void Notify(string message)
        {
            var statusMessage = new StatusBarNotification()
            {
                Message = message,
                Type = StatusBarNotification.NotificationType.Info
            };
            _eventAggregator.GetEvent<AddNotificationEvent>().Publish(statusMessage);
        }

        /// <summary>
        /// The arrays must hold at least 3 by 3 matrix entries and 5 distortion coefficients, or
        /// the loops go out of range.
        /// </summary>
        private void PrintCalibrationData(double[,] cameraMatrix, double[] distortionCoefficients,
            double reprojectionError, long elapsedTime)
        {
            Debug.WriteLine("Camera Matrix:");
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    Debug.Write($"{cameraMatrix[i, j]:F6} ");
                }
                Debug.WriteLine("");
            }
            Debug.WriteLine("Distortion Coefficients:");
            for (int i = 0; i < 5; i++)
            {
                Debug.Write($"{distortionCoefficients[i]:F6} ");
            }
            Debug.WriteLine("");
            Debug.WriteLine($"Reprojection Error: {reprojectionError:F6}");
            ShowTime("CalcLensParams:", elapsedTime);
        }

        /// <summary>
        /// Prints the four rows in order, each value separated by spaces.
        /// </summary>
        private void PrintMatrix(string name, dmat4 m)
        {
            Debug.WriteLine(name + ":");

            void PrintMatrixRow(dvec4 row)
            {
                for (int i = 0; i < 4; i++)
                {
                    Debug.Write("  " + row[i] + "  ");
                }

                Debug.WriteLine("");
            }
            PrintMatrixRow(m.Row0);
            PrintMatrixRow(m.Row1);
            PrintMatrixRow(m.Row2);
            PrintMatrixRow(m.Row3);

        }

        /// <summary>
        /// Calculates the angle of the position vector related to laser position as zero point
        /// </summary>
        /// <param name="pointWrld"></param>
        /// <returns></returns>       
        private double GetPositionAngle(dvec3 pointWrld)
        {
            //algorithm is divided in 4 quadrants based on quadratic borders

            //This is ALSO the transformation from CARTESIAN to POLAR COORDINATES (focussed on angle only)

            var x = pointWrld.x;
            var y = pointWrld.y;
            double angle;

            // When |x| >= |y|, the angle comes directly from Atan2(y, x). Otherwise it is computed
            // as pi/2 minus the angle measured from the y axis, which is the same angle for y > 0.
            if (Math.Abs(x) >= Math.Abs(y))
                angle = Math.Atan2(y, x);
            else
                angle = (Math.PI / 2) - Math.Atan2(x, y);

            // Points below the x axis are shifted by 2 pi, so the angle counts counter-clockwise
            // from +x past pi. For example (1, -1) gives -pi/4 + 2 pi = 7 pi/4.
            if (y < 0 && Math.Abs(x) >= Math.Abs(y))
                angle += Math.PI * 2;
            else if (y < 0 && x > 0)
                angle += Math.PI * 2;

            return angle;
        }
        #endregion Testing

        #endregion Private Methods
        #endregion Class Methods
    }
}

namespace OBNELIN.Marker.CamerasPlugin
{
    /// <summary>
    /// The entries have the same names and order as the Size entries of PickingModeEnum.
    /// </summary>
    public enum TilingSize { Size1x1, Size3x3, Size5x5, Size10x10, Size25x25, Size50x50 };
}
