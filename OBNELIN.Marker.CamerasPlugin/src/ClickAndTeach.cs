/*
 * Wraps a ClickAndTeachViewModel so that callers outside the view can drive tiling and calibration
 * in code. Every property reads and writes straight through to the view model. Each public
 * operation sets the view model's modes, runs its tiling or calibration routine, then converts
 * Camera.ScanFieldImage to an SKBitmap inside a BitmapHolder. The class keeps no tiling state of
 * its own, so the image returned is whatever the view model leaves in ScanFieldImage; when that is
 * null the holder is returned empty rather than null.
 */
using System.Windows;
using GlmSharp;
using OBNELIN.Marker.CamerasPlugin.Views;
using OBNELIN.Marker.Common;
using SkiaSharp.Views.WPF;


namespace OBNELIN.Marker.CamerasPlugin
{
    public class ClickAndTeach
    {
        #region Properties (7)


        public BasePluginCamera Camera
        {
            get => _clickAndTeachViewModel.Camera;
            set => _clickAndTeachViewModel.Camera = value;
        }


        public double JumpSpeed
        {
            get => _clickAndTeachViewModel.JumpSpeed;
            set => _clickAndTeachViewModel.JumpSpeed = value;
        }
        public double JumpDelay
        {
            get => _clickAndTeachViewModel.JumpDelay;
            set => _clickAndTeachViewModel.JumpDelay = value;
        }
        public double OverlappingFactor
        {
            get => _clickAndTeachViewModel.OverlappingFactor;
            set => _clickAndTeachViewModel.OverlappingFactor = value;
        }
        public bool AreCrossHairs
        {
            get => _clickAndTeachViewModel.AreCrossHairsChecked;
            set => _clickAndTeachViewModel.AreCrossHairsChecked = value;
        }
        public double CrossHairsSize
        {
            get => _clickAndTeachViewModel.CrossHairsSize;
            set => _clickAndTeachViewModel.CrossHairsSize = value;
        }
        public int CrossHairsThickness
        {
            get => _clickAndTeachViewModel.CrossHairsThickness;
            set => _clickAndTeachViewModel.CrossHairsThickness = value;
        }
        #endregion Properties

        #region Fields (2)



        private MarkerAPI _markerAPI;
        /// <summary>
        /// Holds all the state behind the properties and operations; it is created once in the
        /// constructor and never replaced.
        /// </summary>
        private ClickAndTeachViewModel _clickAndTeachViewModel;
        #endregion Fields

        #region Constructors (1)

        public ClickAndTeach(MarkerAPI markerAPI, BasePluginCamera camera)
        {
            _markerAPI = markerAPI;
            _clickAndTeachViewModel = new ClickAndTeachViewModel(_markerAPI, camera);
        }

        #endregion Constructors

        #region Methods (8)



        /// <summary>
        /// Tiles through the view model's TileAll and returns the resulting scan-field image;
        /// unlike the point overload, no Resolution is set on the holder and ClearingMode is left
        /// as it was.
        /// </summary>
        public BitmapHolder TileAll()
        {
            BitmapHolder bh = new BitmapHolder();
            _clickAndTeachViewModel.TileAll();
            if (Camera.ScanFieldImage != null)
            {
                var bitmap = BasePluginCamera.CreateBitmapSourceFromMat(Camera.ScanFieldImage).ToSKBitmap();
                bh.Bitmap = bitmap;
            }
            return bh;
        }

        public BitmapHolder Tile(dvec3 pointWorld, TilingSize tilingSize)
        {
            BitmapHolder bh = new BitmapHolder();
            var picMode = ConvertTilingSizeToPickingMode(tilingSize);
            // Clearing is forced to Auto and the picking size is set before OnMouseClicked, so
            // both are already in place when the simulated click at pointWorld is handled.
            _clickAndTeachViewModel.ClearingMode = (int)ClickAndTeachViewModel.ClearingModeEnum.Auto;
            _clickAndTeachViewModel.PickingMode = (int)picMode;
            _clickAndTeachViewModel.OnMouseClicked(pointWorld);
            if (Camera.ScanFieldImage != null)
            {
                bh = CreateBitmapHolderFromScanFieldImage();
            }
            return bh;
        }

        /// <summary>
        /// Converts the current scan-field image and gives it one resolution used for both axes;
        /// callers check that ScanFieldImage is non-null first.
        /// </summary>
        private BitmapHolder CreateBitmapHolderFromScanFieldImage()
        {
            var bitmap = BasePluginCamera.CreateBitmapSourceFromMat(Camera.ScanFieldImage).ToSKBitmap();
            BitmapHolder bh = new BitmapHolder();
            // Image width in pixels times 25400 (2.54 × 10000), divided by the scan head's field
            // width. For example, 2000 px over a field width of 50000 gives 2000 × 25400 / 50000 =
            // 1016. The cast to float drops precision before the value is widened back to double.
            double resolution = (float)(Camera.ScanFieldImage.Width * 2.54 * 10000 / Camera.ScanHead.FieldSize.x);
            bh.Bitmap = bitmap;
            bh.Resolution = new dvec2(resolution, resolution);
            return bh;
        }

        /// <summary>
        /// Maps the view model's picking size to the public TilingSize; Size1x1 and any value not
        /// listed give Size1x1.
        /// </summary>
        private TilingSize ConvertPickingModeToTilingSize(ClickAndTeachViewModel.PickingModeEnum pm)
        {
            TilingSize ts = TilingSize.Size1x1;
            switch (pm)
            {
                case ClickAndTeachViewModel.PickingModeEnum.Size3x3:
                    ts = TilingSize.Size3x3;
                    break;
                case ClickAndTeachViewModel.PickingModeEnum.Size5x5:
                    ts = TilingSize.Size5x5;
                    break;
                case ClickAndTeachViewModel.PickingModeEnum.Size10x10:
                    ts = TilingSize.Size10x10;
                    break;
                case ClickAndTeachViewModel.PickingModeEnum.Size25x25:
                    ts = TilingSize.Size25x25;
                    break;
                case ClickAndTeachViewModel.PickingModeEnum.Size50x50:
                    ts = TilingSize.Size50x50;
                    break;
                default:
                    break;
            }
            return ts;
        }

        /// <summary>
        /// Inverse mapping: Size1x1 and any TilingSize not listed give PickingModeEnum.Size1x1.
        /// </summary>
        private ClickAndTeachViewModel.PickingModeEnum ConvertTilingSizeToPickingMode(TilingSize ts)
        {
            ClickAndTeachViewModel.PickingModeEnum pm = ClickAndTeachViewModel.PickingModeEnum.Size1x1;
            switch (ts)
            {
                case TilingSize.Size3x3:
                    pm = ClickAndTeachViewModel.PickingModeEnum.Size3x3;
                    break;
                case TilingSize.Size5x5:
                    pm = ClickAndTeachViewModel.PickingModeEnum.Size5x5;
                    break;
                case TilingSize.Size10x10:
                    pm = ClickAndTeachViewModel.PickingModeEnum.Size10x10;
                    break;
                case TilingSize.Size25x25:
                    pm = ClickAndTeachViewModel.PickingModeEnum.Size25x25;
                    break;
                case TilingSize.Size50x50:
                    pm = ClickAndTeachViewModel.PickingModeEnum.Size50x50;
                    break;
                default:
                    break;
            }
            return pm;
        }

        /// <summary>
        /// The corners are lifted to 3D with z = 0, and the rectangle is registered through
        /// SetTilingRect before TileRectangle runs, so the tiling uses these corners. As with
        /// TileAll, the holder gets no Resolution.
        /// </summary>
        public BitmapHolder Tile(dvec2 upperLeftCorner, dvec2 lowerRightCorner)
        {
            BitmapHolder bh = new BitmapHolder();
            dvec3 ulc = new dvec3(upperLeftCorner, 0);
            dvec3 lrc = new dvec3(lowerRightCorner, 0);
            _clickAndTeachViewModel.ClearingMode = (int)ClickAndTeachViewModel.ClearingModeEnum.Auto;
            _clickAndTeachViewModel.SetTilingRect(ulc, lrc);
            _clickAndTeachViewModel.TileRectangle();
            if (Camera.ScanFieldImage != null)
            {
                var bitmap = BasePluginCamera.CreateBitmapSourceFromMat(Camera.ScanFieldImage).ToSKBitmap();
                bh.Bitmap = bitmap;
            }
            return bh;
        }

        public void ClearImage()
        {
            _clickAndTeachViewModel.Clear();
        }

        /// <summary>
        /// Passes the view model to its own StartAutoCalibration and returns the
        /// _autoCalibrationSuccessful field as it stands once that call returns.
        /// </summary>
        public bool AutoCalibrate(bool arePicturesToSave)
        {
            _clickAndTeachViewModel.StartAutoCalibration(_clickAndTeachViewModel, arePicturesToSave);
            return _clickAndTeachViewModel._autoCalibrationSuccessful;
        }
        #endregion Methods

    }
}
