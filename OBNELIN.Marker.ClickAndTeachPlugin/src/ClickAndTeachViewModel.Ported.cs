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
    /// Members the view model calls that its pieces do not hold, joined to the member that does the same
    /// under another name (several moved from the older click &amp; teach into ClickAndTeachViewModel.Tiling.cs).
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

        private WorkspaceConfiguration GetCurrentWorkspaceConfiguration() => GetWorkspaceConfiguration();

        private WorkspaceConfiguration GetActiveWorkspace() => GetWorkspaceConfiguration();

        private dvec3 GetScanHeadOffsetWorld() => GetScanHeadOffsetWrld();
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
