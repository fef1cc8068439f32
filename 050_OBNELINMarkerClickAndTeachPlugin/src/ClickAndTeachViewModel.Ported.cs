using System.Collections.Generic;
using System.Linq;
using GlmSharp;
using SkiaSharp;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using OBNELIN.Marker.CamerasPlugin;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.Job;

namespace OBNELIN.Marker.ClickAndTeachPlugin
{
    /// <summary>
    /// Members the view model calls that its pieces do not hold: ported from the older click &amp; teach
    /// (049 src/Views/ClickAndTeachViewModel.5.cs), or joined to the member that does the same under another name.
    /// </summary>
    public partial class ClickAndTeachViewModel
    {
        // State the pieces set and read, declared in none of them.
        private double _hatchZoffset;
        private double _markingLaserDistance;
        private bool _isZAdjustmentPossible;
        private bool _isCalibrationByMarkerPluginAtMarkerSoftware;
        private bool _isCalibrationViaTangoPlugin;
        private bool _isKeyCheckBlockedForValueCalibration;
        private bool _isSettingUpApplicationSettings;
        private bool _isTilingAborted;
        private ref bool _isPreviewing => ref _isPreviewRunning;
        private JobDefinition _activeJobDefinition;
        // The selection rectangle is the rectangle TileRectangle tiles.
        private ref dvec3 _selectionRectangleStartPointWrld => ref _tilingUpperLeftCorner;
        private ref dvec3 _selectionRectangleEndPointWrld => ref _tilingLowerRightCorner;

        /// <summary>The name the click &amp; teach settings are stored under (as in the older click &amp; teach).</summary>
        private const string PluginIdentifier = nameof(ClickAndTeachSettings);

        private BaseScanController GetScanControllerByCamera(BasePluginCamera camera) => GetScanController(camera);

        private void ShowStatusMessage(string message, StatusBarNotification.NotificationType notificationType) =>
            ShowMessage(message, notificationType);

        /// <summary>The workspace configuration of the active job, matched by name; null when there is no job or no match.</summary>
        private WorkspaceConfiguration GetCurrentWorkspaceConfiguration()
        {
            JobDefinition jd = _jobDefinitionService?.ActiveJobDefinition;
            if (jd == null)
            {
                return null;
            }
            return _markerAPI.ConfigurationManager
                .LoadConfiguration<List<WorkspaceConfiguration>>(nameof(WorkspaceConfiguration), ConfigurationLevel.User, null, true)
                ?.FirstOrDefault(x => x.Name == jd.WorkspaceConfiguration);
        }

        private WorkspaceConfiguration GetActiveWorkspace() => GetCurrentWorkspaceConfiguration();

        /// <summary>The offset the workspace configuration gives the camera's scan controller (first name match); zero without one.</summary>
        private dvec3 GetScanHeadOffsetWorld()
        {
            WorkspaceConfiguration wrkSpcCnfg = GetCurrentWorkspaceConfiguration();
            dvec3 offset = dvec3.Zero;
            if (wrkSpcCnfg == null)
            {
                return offset;
            }
            BaseScanController scanController = GetScanController(Camera);
            if (scanController == null)
            {
                return offset;
            }
            foreach (var scSettings in wrkSpcCnfg.ScanControllers)
            {
                if (scSettings.Name == scanController.PluginMetadata.ShortLabel)
                {
                    offset = scSettings.Offset;
                    break;
                }
            }
            return offset;
        }

        /// <summary>Zooms the workspace view to the camera tiles of the picking mode around the scan head
        /// (multiples of the camera field, or fixed sizes), or to the selected job items.</summary>
        internal void ZoomToTiles()
        {
            dvec3 center = GetPointInScanfield(Camera.ScanHeadPosition, true);
            var sizeX = Camera.FieldWidthWorld;
            var sizeY = Camera.FieldHeightWorld;
            switch ((PickingModeType)PickingMode)
            {
                case PickingModeType.Size3x3:
                    sizeX *= 3;
                    sizeY *= 3;
                    break;
                case PickingModeType.Size5x5:
                    sizeX *= 5;
                    sizeY *= 5;
                    break;
                case PickingModeType.Size10x10:
                    sizeX = sizeY = 10000;
                    break;
                case PickingModeType.Size25x25:
                    sizeX = sizeY = 25000;
                    break;
                case PickingModeType.Size50x50:
                    sizeX = sizeY = 50000;
                    break;
                case PickingModeType.Selection:
                case PickingModeType.Contour:
                    var items = _jobDefinitionService.SelectedItems.OfType<BaseSelectedJobItem>().ToList();
                    if (items.Count <= 0)
                    {
                        return;
                    }
                    var cube = new Cuboid();
                    for (int i = 0; i < items.Count; i++)
                    {
                        var cmp = items[i].JobElementHolder.GetBoundingBox(true);
                        if (i == 0)
                        {
                            cube.CopyFrom(cmp);
                        }
                        cube = cube.UnionWith(cmp);
                    }
                    center = cube.Center;
                    sizeX = cube.SizeX;
                    sizeY = cube.SizeY;
                    break;
            }
            var rect = new System.Windows.Rect(center.x - sizeX / 2D, center.y - sizeY / 2D, sizeX, sizeY);
            hf.GetEvent<ZoomToRectangleEvent>().Publish(rect);
        }

        /// <summary>The cameras whose pictures form the workspace background, the current one last.</summary>
        private readonly List<BasePluginCamera> _sequenceOfUsedCameras = new List<BasePluginCamera>();

        /// <summary>
        /// Sets the scan field images of the used cameras as the renderer's background: per camera its
        /// pixel data (label, width, height, channels, address) and the cross hairs (picked point, size,
        /// thickness, colour). The older click &amp; teach publishes at once in every case: it has no
        /// displayBackgroundMatImmediately, and nothing tells what that flag holds back, so it is not read.
        /// </summary>
        internal void SetCanvasBackground(dvec2? crossPosWrld = null, bool displayBackgroundMatImmediately = true)
        {
            if (Camera != null)
            {
                _sequenceOfUsedCameras.Remove(Camera);
                _sequenceOfUsedCameras.Add(Camera);
            }
            var ptrList = new List<((string, int, int, int, IntPtr), (dvec3?, double, double, SKColor))>();
            foreach (BasePluginCamera camera in _sequenceOfUsedCameras)
            {
                if (!camera.IsConnected) continue;
                BaseScanController scanController = GetScanController(camera);
                if (scanController == null || camera.TransformedScanFieldImage == null) continue;
                var image = camera.TransformedScanFieldImage;
                dvec3? pos = AreCrossHairsChecked ? camera.LastPickedPointWorld : (dvec3?)null;
                double crossHairsSize = CrossHairsSize * 1000.0 / 2.0;
                double crossHairsThickness = camera.PixelWidthWorld * CrossHairsThickness;
                SKColor color = new SKColor(CrossHairsColor.R, CrossHairsColor.G, CrossHairsColor.B);
                ptrList.Add(((scanController.PluginMetadata.ShortLabel, image.Width, image.Height, image.NumberOfChannels, image.DataPointer),
                    (pos, crossHairsSize, crossHairsThickness, color)));
            }
            hf?.GetEvent<SetWorkspaceBackgroundMapEvent>().Publish(ptrList);
        }

        /// <summary>Clears the background: the camera's transformed and scan field images become black images of their former size.</summary>
        internal void Clear()
        {
            if (Camera?.TransformedScanFieldImage != null)
            {
                var width = Camera.TransformedScanFieldImage.Width;
                var height = Camera.TransformedScanFieldImage.Height;
                Camera.TransformedScanFieldImage.Dispose();
                Camera.TransformedScanFieldImage = new Mat(height, width, DepthType.Cv8U, A());
                Camera.TransformedScanFieldImage.SetTo(new MCvScalar(0));
                if (Camera.ScanFieldImage != null)
                {
                    width = Camera.ScanFieldImage.Width;
                    height = Camera.ScanFieldImage.Height;
                    Camera.ScanFieldImage.Dispose();
                }
                Camera.ScanFieldImage = new Mat(height, width, DepthType.Cv8U, A());
                // Four channels get alpha 255, so the cleared background is opaque black.
                Camera.ScanFieldImage.SetTo(Camera.ScanFieldImage.NumberOfChannels == 4 ? new MCvScalar(0, 0, 0, 255) : new MCvScalar(0));
            }
            SetCanvasBackground(null);
        }

        /// <summary>The point relative to the scan head (inverse: the head offset added back).</summary>
        private dvec3 GetPointInScanfield(dvec3 pointWrld, bool inverse)
        {
            dvec3 scanHeadOfs = GetScanHeadOffsetWorld();
            return inverse ? pointWrld + scanHeadOfs : pointWrld - scanHeadOfs;
        }
    }

    /// <summary>The general dialog's name and parameter keys, as the older click &amp; teach (049) and the GUI plug-in (058) pass them.</summary>
    internal static class HelpMessageDialog
    {
        internal const string DialogName = "GeneralDialog";
        internal const string TitleKey = "InternalTitle";
        internal const string MessageKey = "Content";
        internal const string TypeKey = "ConfirmationType";
        internal const string ActionsKey = "Actions";
    }
}
