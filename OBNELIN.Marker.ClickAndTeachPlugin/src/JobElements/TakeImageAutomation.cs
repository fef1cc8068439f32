/*
 * Captures a region of a camera image, optionally blends it with a rendering of the workspace, and
 * writes it to a file whose name carries the time and the region centre. Execute picks the camera,
 * may resize the camera field, places the region (following a matrix or cluster copy parent) and
 * captures it through CreateRoiImage into shared fields. With the overlay off it starts the save
 * at once; with it on it raises RenderWorkspaceToImage and leaves the save to
 * OnClickAndTeachWorkspaceToImageRendered. The two halves share the cached image, crop rectangle,
 * centre and request id, and meet at m_finishedEvent, on which Execute waits.
 */
using Emgu.CV;
using Emgu.CV.Structure;
using GlmSharp;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using OBNELIN.Marker.CamerasPlugin;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Plugin.GUI;
using OBNELIN.Marker.VectorGraphicElement;
using static OBNELIN.Marker.CamerasPlugin.BasePluginCamera;
using slf4net;
using static System.Linq.Enumerable;
using Size = System.Drawing.Size;
using Rectangle = System.Drawing.Rectangle;

namespace OBNELIN.Marker.ClickAndTeachPlugin.JobElements
{
    /// <summary>
    /// The bool result is what Execute returns: false when the configured camera is not found or
    /// the finished signal does not arrive within the timeout.
    /// </summary>
    [OBNELIN.Marker.Plugin.PluginMetadataAttribute("Acquire and save Image", "Take image and save to file", "")]
    public class TakeImageAutomation : BaseAutomationJobElement<bool>
                                     , IClickAndTeachRenderWorkspaceToImage
                                     , IMarkableConfigurationExecutor
                                     , ICustomRenderableJobElement
    {
        /// <summary>
        /// Width in pixels above which GetMaxImageSize scales the overlay image down; for example
        /// an 8000 pixel wide region is halved.
        /// </summary>
        private const int MaxImageHelperWidth = 4000;

        private string m_cameraDevice;
        private bool m_bReduceCameraImageSize;
        private string m_imageFileDirectory;
        private string m_imageFileName;
        /// <summary>
        /// In SaveImage, ".fff" is appended to this format when the first file name already exists.
        /// </summary>
        private string m_dateFormat = "yyyy-MM-dd_HH-mm-ss"; /* see: https://learn.microsoft.com/en-us/dotnet/standard/base-types/custom-date-and-time-format-strings */
        private bool m_workspaceOverlayEnabled = true;
        /// <summary>
        /// Weight of the rendered workspace in OverlayWorkspace; 0 combined with a four-channel
        /// rendering switches from blending to DrawTransparency.
        /// </summary>
        private double m_workspaceOverlayAlpha;
        /// <summary>
        /// When true the render request gets a null ForegroundColor, otherwise ObjectColor.
        /// </summary>
        private bool m_usePenColor = true;
        private System.Windows.Media.Color m_objectColor = System.Windows.Media.Colors.Red;
        /// <summary>
        /// Execute and GetAOIs work on copies of this region, so a copy parent's transform never
        /// changes the stored settings.
        /// </summary>
        private WorkspaceRegion m_roi = new WorkspaceRegion();
        private double m_thickness = 1;
        public string CameraDevice { get => m_cameraDevice; set => m_cameraDevice = value; }
        public bool ReduceCameraImageSize { get => m_bReduceCameraImageSize; set => m_bReduceCameraImageSize = value; }
        public string ImageFileDirectory { get => m_imageFileDirectory; set => m_imageFileDirectory = value; }
        public string ImageFileName { get => m_imageFileName; set => m_imageFileName = value; }
        public string DateFormat { get => m_dateFormat; set => m_dateFormat = value; }

        public bool WorkspaceOverlayEnabled { get => m_workspaceOverlayEnabled; set => m_workspaceOverlayEnabled = value; }
        public double WorkspaceOverlayAlpha { get => m_workspaceOverlayAlpha; set => m_workspaceOverlayAlpha = value; }
        public bool UsePenColor { get => m_usePenColor; set => m_usePenColor = value; }
        public System.Windows.Media.Color ObjectColor { get => m_objectColor; set => m_objectColor = value; }
        public WorkspaceRegion Roi { get => m_roi; set => m_roi = value; }
        public double WorkspaceOverlayLineThickness { get => m_thickness; set => m_thickness = value; }

        /// <summary>
        /// Reset at the start of Execute and set either right after the direct save is started or
        /// in the render callback; Execute blocks on it.
        /// </summary>
        private readonly ManualResetEvent m_finishedEvent = new ManualResetEvent(false);
        /// <summary>
        /// If the event is not set within this many milliseconds, Execute returns false.
        /// </summary>
        private readonly int m_millisecondsTimeout = 5000; // timeout for the worst case: camera crash
        /// <summary>
        /// Camera image from the last Execute, possibly resized; it is saved directly or used as
        /// the background in the render callback.
        /// </summary>
        private Mat _cachedMatOverlay;
        /// <summary>
        /// Crop rectangle, scaled by the same factor as the cached image, applied to the rendered
        /// workspace bitmap.
        /// </summary>
        private Rectangle _imageRoiPixel;
        /// <summary>
        /// Id of the last render request; a callback carrying another id saves nothing but still
        /// releases Execute.
        /// </summary>
        private Guid _requestId = Guid.Empty;
        /// <summary>
        /// Size sent in the render request, taken from CreateRoiImage.
        /// </summary>
        private Size _imageSize;
        /// <summary>
        /// Region centre in workspace world coordinates, used for the X/Y part of the file name.
        /// </summary>
        private dvec3 _center;
        #region Events
        public event RenderWorkspaceToImageEventHandler RenderWorkspaceToImage;
        #endregion

        /// <summary>
        /// Splits at every character the platform forbids in file names and joins with underscores,
        /// so "a/b" becomes "a_b" and two adjacent invalid characters give two underscores.
        /// </summary>
        internal static string GetValidFilename(string filename)
        {
            return string.Join("_", filename.Split(Path.GetInvalidFileNameChars()));
        }

#region UI
        /// <summary>
        /// Chooses the camera matching CameraDevice, else the first one, else null; the default
        /// file name comes from the plugin short label and the default folder from the user picture
        /// folder.
        /// </summary>
        protected override Control DoShowUI(JobElementHolder jobElementHolder, string id)
        {
            var cameras = DeviceManager.Devices.OfType<BasePluginCamera>().ToArray();
            var cam = cameras.FirstOrDefault(cam => cam.CameraID == CameraDevice) ?? (cameras.Length > 0 ? cameras.First() : null);

            var filename = GetValidFilename(string.IsNullOrEmpty(ImageFileName) ? PluginMetadata.ShortLabel : ImageFileName);
            var filepath = Path.Combine(string.IsNullOrEmpty(ImageFileDirectory) ? TakeImageAutomationSettingsView.UserPictureFolder : ImageFileDirectory, filename);
            // An empty region is set to the full camera field here, before the user confirms the
            // dialog.
            if (cam != null && Roi.SizeWorld == dvec3.Zero)
            {
                Roi.SizeWorld = new dvec3(cam.FieldWidthWorld, cam.FieldHeightWorld, 0);
            }
            return new TakeImageAutomationSettingsView
            {
                CameraDevices = new System.Collections.ObjectModel.ObservableCollection<BasePluginCamera>(cameras),
                ScanController = DeviceManager.Devices.OfType<BaseScanController>().ToArray(),
                DateFormat = DateFormat,
                ImageFileName = filename,
                ImageFilePath = filepath,
                CameraDeviceSelected = cam,
                CenterInScanfieldWorld = Roi.CenterInScanFieldWorld,
                WorkspaceOverlayEnabled = WorkspaceOverlayEnabled,
                WorkspaceOverlayAlpha = WorkspaceOverlayAlpha,
                UsePenColor = UsePenColor,
                ObjectColor = ObjectColor,
                WorkspaceOverlayLineThickness = WorkspaceOverlayLineThickness,
                RoiCenterX = Roi.CenterInWorkspaceWorld.x,
                RoiCenterY = Roi.CenterInWorkspaceWorld.y,
                RoiCenterZ = Roi.CenterInWorkspaceWorld.z,
                RoiWidth = Roi.SizeWorld.x,
                RoiHeight = Roi.SizeWorld.y,
                ReduceCameraImageSize = ReduceCameraImageSize
            };
        }

        private bool CameraDeviceSelected(BasePluginCamera cam)
        {
            return cam.CameraID == CameraDevice;
        }

        /// <summary>
        /// Copies every edited value back and then reapplies the camera field size, so a size
        /// reduction takes effect as soon as the settings are accepted.
        /// </summary>
        protected override void DoShowUICallback(JobElementHolder jobElementHolder, PluginSettingsView settingsView)
        {
            var newValues = (TakeImageAutomationSettingsView)settingsView.CustomSettingsView;
            DateFormat = newValues.DateFormat;
            ImageFileName = newValues.ImageFileName;
            ImageFileDirectory = newValues.ImageFileDirectory;
            // Becomes null when no camera is selected in the view.
            CameraDevice = newValues.CameraDeviceSelected?.CameraID;
            WorkspaceOverlayEnabled = newValues.WorkspaceOverlayEnabled;
            WorkspaceOverlayAlpha = newValues.WorkspaceOverlayAlpha;
            WorkspaceOverlayLineThickness = newValues.WorkspaceOverlayLineThickness;
            UsePenColor = newValues.UsePenColor;
            ObjectColor = newValues.ObjectColor;
            Roi.CenterInWorkspaceWorld = new dvec3(newValues.RoiCenterX, newValues.RoiCenterY, newValues.RoiCenterZ);
            Roi.WorkspaceScanfieldOffset = newValues.WorkspaceScanfieldOffset;
            Roi.SizeWorld = new dvec3(newValues.RoiWidth, newValues.RoiHeight, 0);
            ReduceCameraImageSize = newValues.ReduceCameraImageSize;
            // to activate the scan area on the user interface
            var cameras = DeviceManager.Devices.OfType<BasePluginCamera>().ToArray();
            var cam = cameras.FirstOrDefault(CameraDeviceSelected) ?? (cameras.Length > 0 ? cameras.First() : null);
            WhenCameraIsSelected(cam);
        }

        /// <summary>
        /// Only acts with ReduceCameraImageSize set: it converts the region's tiling rectangle to
        /// camera pixels and, if that differs from the current field, queues SetCameraFieldSize on
        /// the UI dispatcher. The call is not awaited, and its result is discarded.
        /// </summary>
        private void WhenCameraIsSelected(BasePluginCamera cam)
        {
            if (ReduceCameraImageSize && cam != null)
            {
                var (upperLeftWorld, lowerRightWorld) = Roi.GetTilingRectangle();
                var cameraFieldSize = CalcCameraFieldSize(cam, upperLeftWorld, lowerRightWorld);
                if (cameraFieldSize.Width != cam.FieldWidthPixel || cameraFieldSize.Height != cam.FieldHeightPixel)
                {
                    Application.Current.Dispatcher?.BeginInvoke(new Action(() =>
                    {
                        using var stopWatch = new AutoStopWatch(Logger.Debug, "Switch camera mode");
                        _ = cam.SetCameraFieldSize(cameraFieldSize.Width, cameraFieldSize.Height, 0);
                    }));
                }
            }
        }

        /// <summary>
        /// Scale is calibrated world width per maximum pixel width; with 100 over 2000 pixels one
        /// pixel spans 0.05, so 30 world units give 600 pixels, truncated toward zero. The same
        /// scale serves both axes.
        /// </summary>
        internal static int ConvertWorldToPixel(BasePluginCamera myCamera, double lengthWorld)
        {
            var ScaleFactor = myCamera.FieldWidthWorldFromCalib / myCamera.FieldWidthMaxPixel;
            var lengthPixel = lengthWorld / ScaleFactor;
            return (int)lengthPixel;
        }

        /// <summary>
        /// The width and height are first clamped to the sensor maximum and then rounded by the
        /// camera itself. The offsets it computes are dropped.
        /// </summary>
        internal static Size CalcCameraFieldSize(BasePluginCamera myCamera, dvec3 upperLeftWrld, dvec3 lowerRightWrld)
        {
            var diff = lowerRightWrld.xy - upperLeftWrld.xy;
            var widthPixel = ConvertWorldToPixel(myCamera, diff.x);
            var heightPixel = ConvertWorldToPixel(myCamera, -diff.y); //Neg, because of direction y-axis
            var reducedWidthPixel = Math.Min(widthPixel, myCamera.FieldWidthMaxPixel);
            var reducedHeightPixel = Math.Min(heightPixel, myCamera.FieldHeightMaxPixel);

            myCamera.CalcReducedWidthHeightAndOffsets(reducedWidthPixel, reducedHeightPixel, out var roundedFieldWidthPixel, out var roundedFieldHeightPixel, out var _, out var _);
            return new Size(roundedFieldWidthPixel, roundedFieldHeightPixel);
        }

        /// <summary>
        /// Under the limit the inputs come back unchanged with factor 1. Otherwise, for an
        /// 8000x6000 size with a 2000x1000 roi, the result is 4000x3000, roi 1000x500 and factor
        /// 0.5. All results are truncated to whole pixels.
        /// </summary>
        internal static (Size clippedRoiPixel, Size reducedRoiPixel, double reducedRoiPixelFactor) GetMaxImageSize(Size workSpaceSize, Size roi)
        {
            if (workSpaceSize.Width <= MaxImageHelperWidth)
            {
                return (workSpaceSize, roi, 1);
            }

            var aspectratio = workSpaceSize.Width / (double)workSpaceSize.Height;
            var factor = MaxImageHelperWidth / (double)workSpaceSize.Width;
            var size = new Size()
            {
                Width = MaxImageHelperWidth
            };
            size.Height = (int)(size.Width / aspectratio);

            var reducedRoi = new Size()
            {
                Height = (int)(roi.Height * factor),
                Width = (int)(roi.Width * factor),
            };

            return (size, reducedRoi, factor);
        }

        /// <summary>
        /// The unclipped region rectangle drives the size limit and the camera image is resized to
        /// the reduced size; without overlay the factor is 1 and nothing is resized. The returned
        /// rectangle is the clipped region, scaled by the same factor.
        /// </summary>
        public static (Rectangle imageRoi, Mat imageMat, Size imageSize) CreateRoiImage(BasePluginCamera camera, WorkspaceRegion roi, bool doOverlay)
        {
            var imageRoi = camera.GetRegionInPixel(roi, false).firstRect;
            var imageMat = camera.GetRegionMat(roi);

            var (clippedRoiPixel, reducedRoiPixel, reducedRoiPixelFactor) = doOverlay ? GetMaxImageSize(imageRoi.Size, imageMat.Size) : (imageRoi.Size, imageMat.Size, 1.0);

            // Resizing writes into a new Mat that replaces the reference to the camera image.
            if (reducedRoiPixelFactor != 1)
            {
                var im = new Mat();
                CvInvoke.Resize(imageMat, im, reducedRoiPixel, 0, 0, Emgu.CV.CvEnum.Inter.Linear);
                imageMat = im;
            }

            // Each component is multiplied by the factor and truncated, so the crop lines up with
            // the resized image.
            var imageRoiPixel = camera.GetRegionInPixel(roi, true).firstRect;
            imageRoiPixel = new Rectangle()
            {
                X = (int)(imageRoiPixel.X * reducedRoiPixelFactor),
                Y = (int)(imageRoiPixel.Y * reducedRoiPixelFactor),
                Width = (int)(imageRoiPixel.Width * reducedRoiPixelFactor),
                Height = (int)(imageRoiPixel.Height * reducedRoiPixelFactor)
            };
            return (imageRoiPixel, imageMat, clippedRoiPixel);
        }
#endregion
        #region Execution
        public bool Execute(JobElementHolder jobElementHolder, MarkableConfiguration markableConfiguration)
        {
            var cam = (BasePluginCamera)DeviceManager.Devices
                                    .OfType<BasePluginCamera>()
                                    .FirstOrDefault(cam => cam.CameraID == CameraDevice);
            // Without the camera nothing is captured, the event is not touched and the result is
            // false.
            if (cam == null)
            {
                Logger.Error($"Camera device {CameraDevice} not Found");
                return false;
            }
            WhenCameraIsSelected(cam);

            _cachedMatOverlay = null;
            // Resetting first keeps a signal left from an earlier run from releasing this wait at
            // once.
            m_finishedEvent.Reset();
            var roi = Roi.Copy();

            // The centre comes from the translation column of the parent's matrix times this
            // element's own matrix, and the angle from the z rotation.
            if (markableConfiguration != null && jobElementHolder.Parent?.JobElement is MarkerPlugin.JobElements.MatrixCopy or MarkerPlugin.JobElements.ClusterCopy)
            {
                //If we are a copy, we need to perform the same transformation as our parent
                roi.CenterInWorkspaceWorld = (markableConfiguration.ModelMatrix * jobElementHolder.MarkableConfiguration.ModelMatrix).Column3.xyz;
                roi.Angle = markableConfiguration.Rotation.z;
            }
            var (upperLeftWorld, lowerRightWorld) = roi.GetTilingRectangle();
            // Stored before capture so the file name uses the transformed centre.
            _center = roi.CenterInWorkspaceWorld;
            ClickAndTeachViewModel.Instance.TileRoi(upperLeftWorld, lowerRightWorld, true);
            
            var result = CreateRoiImage(cam, roi, WorkspaceOverlayEnabled);

            _imageRoiPixel = result.imageRoi;
            _cachedMatOverlay = result.imageMat;
            _imageSize = result.imageSize;

            // With overlay, the GUI event is enabled and the request id recorded before the event
            // is raised. If no handler answers, nothing sets the finished event, and Execute waits
            // the full timeout and returns false.
            if (WorkspaceOverlayEnabled)
            {
                ClickAndTeachViewModel.Instance.InitializeGUIEvent(this, true);
                var args = new ClickAndTeachRenderWorkspaceToImageArgument()
                {
                    ImageSize = _imageSize,
                    StrokeThickness = WorkspaceOverlayLineThickness,
                    ForegroundColor = UsePenColor ? null : ObjectColor
                };
                _requestId = args.ImageId;
                this.RenderWorkspaceToImage?.Invoke(this, args);   
            } else
            {
                // The event is set right after the save task starts, so Execute returns true
                // before the file is written, and a write error does not reach the result.
                Task.Run(SaveImage);
                m_finishedEvent.Set();
            }
            return m_finishedEvent.WaitOne(m_millisecondsTimeout);
        }

        /// <summary>
        /// Without a markable configuration the copy-parent transform is skipped.
        /// </summary>
        protected override bool Execute(JobElementHolder jobElementHolder)
        {
            return Execute(jobElementHolder, null);
        }
        
        /// <summary>
        /// Saves the cached camera image under the stored centre.
        /// </summary>
        private void SaveImage()
        {
            SaveImage(_cachedMatOverlay, _center);
        }
        #endregion
        #region Rendering
        /// <summary>
        /// Call to overlay image and save
        /// </summary>
        public void OnClickAndTeachWorkspaceToImageRendered(object sender, ClickAndTeachWorkspaceRenderedArgument arg)
        {
            var cam = DeviceManager.Devices.OfType<BasePluginCamera>().ToArray().FirstOrDefault(cam => cam.CameraID == CameraDevice);

            // Only a successful rendering with the current request id is saved. The GUI event is
            // disabled and Execute released in every case.
            if (arg.Success && _requestId == arg.ImageId)
            {
                // The constructor taking a Mat and a Rectangle restricts the rendered image to
                // _imageRoiPixel, the captured area.
                Mat image = new Mat(arg.ImageBytes.CreateFromByteArray(), _imageRoiPixel);
                //Take snapshot of image (to prevent new rendering)
                var background = OverlayWorkspace(_cachedMatOverlay, image, WorkspaceOverlayAlpha);

                // Saving runs in the background; the finished event below is set without waiting
                // for it.
                Task.Run(() =>
                {
                    SaveImage(background, _center);
                });
            }
            ClickAndTeachViewModel.Instance.InitializeGUIEvent(this, false);
            m_finishedEvent.Set();
        }

        /// <summary>
        /// A null bitmap writes nothing. The name is the configured name without extension, "_",
        /// the formatted time, then "_X" and "_Y" with the centre divided by 1000 to three
        /// decimals, then the extension. An empty configured name leaves only the location part and
        /// extension.
        /// </summary>
        private void SaveImage(Mat bitmap, dvec3 centerInWorkspaceWorld)
        {
            if (bitmap != null)
            {
                string location = string.Format(CultureInfo.InvariantCulture, $"_X{centerInWorkspaceWorld.x / 1000:0.000}_Y{centerInWorkspaceWorld.y / 1000:0.000}");
                // The extension of the configured name is appended after the location, so Mat.Save
                // derives the file format from it; names without one are saved as PNG.
                var extension = Path.GetExtension(ImageFileName);
                if (string.IsNullOrEmpty(extension))
                {
                    extension = ".png";
                }
                var imagefile = new FileInfo(Path.Combine(ImageFileDirectory, FileNameWithDate(ImageFileName, DateFormat) + location + extension));
                // On a name clash the time gets milliseconds added; if that name exists too it is
                // deleted and replaced.
                if (imagefile.Exists)
                {
                    imagefile = new FileInfo(Path.Combine(ImageFileDirectory, FileNameWithDate(ImageFileName, DateFormat + ".fff") + location + extension));
                    Logger.Warn($"Image {imagefile.FullName} already exists, file will be overwritten");
                    imagefile.Delete();
                }

                // Save image
                bitmap.Save(imagefile.FullName);
                Logger.Info("Image saved to: " + imagefile.FullName);
            }
        }

        /// <summary>
        /// Empty input gives an empty string. The extension is dropped, and "_" plus the local time
        /// in the given format is appended. The whole result is sanitised, so any character the
        /// format produces that files cannot hold becomes an underscore.
        /// </summary>
        internal static string FileNameWithDate(string filename, string dateformat)
        {
            if (string.IsNullOrEmpty(filename))
            {
                return string.Empty;
            }

            var imgFileName = Path.GetFileNameWithoutExtension(filename);
            var time = DateTime.Now.ToString(dateformat);
            var imgFileNameWithDatePart = GetValidFilename(imgFileName + "_" + time);
            return imgFileNameWithDatePart;
        }
        /// <summary>
        /// With alpha 0 and a four-channel overlay, the background is made colour and the overlay
        /// is drawn by its own transparency. Otherwise each pixel is overlay times alpha plus
        /// background times 1 minus alpha, so 0.3 gives 30% rendering and 70% camera image. The
        /// result takes the overlay's depth.
        /// </summary>
        internal static Mat OverlayWorkspace(Mat matBackground, Mat matOverlay, double alpha)
        {
            if (alpha == 0 && matOverlay.NumberOfChannels == 4)
            {
                matBackground = matBackground.ToColor();
                return matBackground.DrawTransparency(matOverlay);
            }
            var beta = 1.0 - alpha;

            // The background is converted to the overlay's channel count first.
            if (matBackground.NumberOfChannels != matOverlay.NumberOfChannels)
            {
                CvInvoke.CvtColor(matBackground, matBackground, Emgu.CV.CvEnum.ColorConversion.Bgra2Bgr, matOverlay.NumberOfChannels);
            }
            var mergedImage = new Mat();
            CvInvoke.AddWeighted(matOverlay, alpha, matBackground, beta, 0, mergedImage, matOverlay.Depth);
            return mergedImage;
        }

        /// <summary>
        /// Rotation about z by the region angle only, with unit scale and no translation.
        /// </summary>
        public dmat4 ModelMatrix => Utils.GetTransformation(dvec3.Ones, new dvec3(0, 0, Roi.Angle), dvec3.Zero);

        /// <summary>
        /// Placed at the configuration offset with the region size; the angle is not applied.
        /// </summary>
        public Cuboid GetBoundingBox(MarkableConfiguration markableConfiguration) => new Cuboid(markableConfiguration.Offset, Roi.SizeWorld); 

        /// <summary>
        /// Yields one area for the configured camera and none when it is missing. Under a copy
        /// parent the centre is the configuration offset, and the area is drawn opaque when
        /// editable, otherwise at 0.66.
        /// </summary>
        public IEnumerable<CustomJobElementData> GetAOIs(ProcessingHolder processingHolder, MarkableConfiguration markableConfiguration)
        {
            var cam = DeviceManager.Devices.OfType<BasePluginCamera>().FirstOrDefault(cam => cam.CameraID == CameraDevice);
            if (cam is not null)
            {
                var fieldAndProcessTrafo = cam.GetFieldAndProcessTrafo(false);
                var roiNew = new WorkspaceRegion(Roi.CenterInWorkspaceWorld, Roi.WorkspaceScanfieldOffset, Roi.SizeWorld, Roi.Angle);
                var parentID = processingHolder.JobElementHolder;
                if (markableConfiguration != null && parentID.Parent?.JobElement is MarkerPlugin.JobElements.MatrixCopy or MarkerPlugin.JobElements.ClusterCopy)
                {
                    roiNew.CenterInWorkspaceWorld = (markableConfiguration.Offset);
                    roiNew.Angle = markableConfiguration.Rotation.z;
                }
                
                yield return RegionOfInterestHelper.CreateAreaJobElementData(roiNew.CenterInWorkspaceWorld, roiNew.SizeWorld, roiNew.Angle, RegionOfInterestHelper.DefaultColor, processingHolder.IsEditable ? 1 : 0.66, fieldAndProcessTrafo);
            }
        }
        #endregion
    }
}
