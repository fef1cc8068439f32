/*
 * Exposes click-and-teach tiling and calibration of a view model as a small API. The tiling
 * settings are properties that forward to the view model. Each tiling call sets modes on the view
 * model, lets it tile, and then reads the camera's ScanFieldImage, converting it to an SKBitmap
 * wrapped in a BitmapHolder. When the camera has no scan field image after tiling, an empty holder
 * is returned. Only the point-based Tile also fills in a resolution.
 */
using GlmSharp;
using OBNELIN.Marker.CamerasPlugin;
using OBNELIN.Marker.Common;
using DeviceBaseCamera = OBNELIN.Marker.Device.Camera.BaseCamera;
using SkiaSharp;
using SkiaSharp.Views.WPF;
#pragma warning disable CS1591

namespace OBNELIN.Marker.ClickAndTeachPlugin
{
    public class ClickAndTeach
    {
        private readonly MarkerAPI markerApi;
        private readonly ClickAndTeachViewModel viewModel;

        /// <summary>
        /// Every property below only forwards to the view model, so values set here live in the
        /// view model and not in this class.
        /// </summary>
        public BasePluginCamera Camera
        {
            get { return viewModel.Camera; }
            set { viewModel.Camera = value; }
        }

        public double JumpSpeed
        {
            get { return viewModel.JumpSpeed; }
            set { viewModel.JumpSpeed = value; }
        }

        public double JumpDelay
        {
            get { return viewModel.JumpDelay; }
            set { viewModel.JumpDelay = value; }
        }

        public double OverlappingFactor
        {
            get { return viewModel.OverlappingFactor; }
            set { viewModel.OverlappingFactor = value; }
        }

        public bool IsRectify
        {
            get { return viewModel.IsRectify; }
            set { viewModel.IsRectify = value; }
        }

        public bool AreCrossHairs
        {
            get { return viewModel.AreCrossHairsChecked; }
            set { viewModel.AreCrossHairsChecked = value; }
        }

        public double CrossHairsSize
        {
            get { return viewModel.CrossHairsSize; }
            set { viewModel.CrossHairsSize = value; }
        }

        public double CrossHairsThickness
        {
            get { return viewModel.CrossHairsThickness; }
            set { viewModel.CrossHairsThickness = value; }
        }

        public ClickAndTeach(MarkerAPI markerAPI, BasePluginCamera camera)
        {
            markerApi = markerAPI;
            // The camera is marked as not used by the GUI before the view model is created from
            // it.
            camera.IsUsedByGUI = false;
            viewModel = new ClickAndTeachViewModel(markerApi, camera);
        }

        public BitmapHolder TileAll()
        {
            BitmapHolder res = new BitmapHolder();
            viewModel.TileAll();
            if (Camera.ScanFieldImage != null)
            {
                SKBitmap bitmap = BasePluginCamera.CreateBitmapSourceFromMat(Camera.ScanFieldImage).ToSKBitmap();
                res.Bitmap = bitmap;
            }
            return res;
        }

        public BitmapHolder Tile(dvec3 pointWorld, TilingSize tilingSize)
        {
            BitmapHolder res = new BitmapHolder();
            ClickAndTeachViewModel.TilePickingMode pickingMode = ToPickingMode(tilingSize);
            // Both modes are set before OnMouseClicked, so the simulated click at the world point
            // tiles with the background kept and the picking mode chosen from tilingSize.
            viewModel.ClearingMode = (int)ClearingModeType.PreserveBackground;
            viewModel.PickingMode = (int)pickingMode;
            viewModel.OnMouseClicked(pointWorld);

            if (Camera.ScanFieldImage != null)
            {
                res = CreateBitmapHolderWithResolution();
            }
            return res;
        }

        private BitmapHolder CreateBitmapHolderWithResolution()
        {
            SKBitmap bitmap = BasePluginCamera.CreateBitmapSourceFromMat(Camera.ScanFieldImage).ToSKBitmap();
            BitmapHolder res = new BitmapHolder();
            // Image width times 25400, divided by the scan head's field width. For example, 2000
            // pixels over a field width of 100000 gives 2000 * 25400 / 100000 = 508. The float
            // cast drops precision before the value is widened back to double. The cast to
            // DeviceBaseCamera throws InvalidCastException if the camera is not of that type.
            double resolution = (float)(Camera.ScanFieldImage.Width * 2.54 * 10000 / ((DeviceBaseCamera)Camera).ScanHead.FieldSize.x);
            res.Bitmap = bitmap;
            // The same value is used for both axes, because only the field width enters the
            // formula.
            res.Resolution = new dvec2(resolution, resolution);
            return res;
        }

        /// <summary>
        /// Any TilingSize not listed in the switch keeps the initial mode a.
        /// </summary>
        private ClickAndTeachViewModel.TilePickingMode ToPickingMode(TilingSize tilingSize)
        {
            ClickAndTeachViewModel.TilePickingMode pickingMode = ClickAndTeachViewModel.TilePickingMode.a;
            switch (tilingSize)
            {
                case TilingSize.Size3x3:
                    pickingMode = ClickAndTeachViewModel.TilePickingMode.B;
                    break;
                case TilingSize.Size5x5:
                    pickingMode = ClickAndTeachViewModel.TilePickingMode.b;
                    break;
                case TilingSize.Size10x10:
                    pickingMode = ClickAndTeachViewModel.TilePickingMode.C;
                    break;
                case TilingSize.Size25x25:
                    pickingMode = ClickAndTeachViewModel.TilePickingMode.c;
                    break;
                case TilingSize.Size50x50:
                    pickingMode = ClickAndTeachViewModel.TilePickingMode.D;
                    break;
            }
            return pickingMode;
        }

        public BitmapHolder Tile(dvec2 upperLeftCorner, dvec2 lowerRightCorner)
        {
            BitmapHolder res = new BitmapHolder();

            // The 2D corners are lifted to world points with z = 0.
            dvec3 upperWorldLeftCorner = new dvec3(upperLeftCorner, 0);
            dvec3 lowerWorldRightCorner = new dvec3(lowerRightCorner, 0);

            // The clearing mode must be set before SetTilingRect and TileRectangle so that the
            // tiling keeps the background. Unlike the point-based Tile, no resolution is set on
            // the result.
            viewModel.ClearingMode = (int)ClearingModeType.PreserveBackground;
            viewModel.SetTilingRect(upperWorldLeftCorner, lowerWorldRightCorner);
            viewModel.TileRectangle(true);

            if (Camera.ScanFieldImage != null)
            {
                SKBitmap bitmap = BasePluginCamera.CreateBitmapSourceFromMat(Camera.ScanFieldImage).ToSKBitmap();
                res.Bitmap = bitmap;
            }
            return res;
        }

        public void ClearImage()
        {
            viewModel.Clear();
        }

        /// <summary>
        /// The view model is passed to its own StartAutoCalibration. The result is whatever
        /// _autoCalibrationSucceeded holds right after that call returns.
        /// </summary>
        public bool AutoCalibrate(bool arePicturesToSave)
        {
            viewModel.StartAutoCalibration(viewModel, arePicturesToSave);
            return viewModel._autoCalibrationSucceeded;
        }
    }
}
