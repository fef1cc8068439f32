using System;
using GlmSharp;
using Prism.Events;
using OBNELIN.Marker.CamerasPlugin;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.ClickAndTeachPlugin.JobElements;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Events;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.GUI.Renderer2D.Events;
using OBNELIN.Marker.JobElement;
using OBNELIN.Shared.GUI;
using slf4net;

namespace OBNELIN.Marker.ClickAndTeachPlugin
{
    /// <summary>Picking modes of a click on the workspace: the size of the tile block taken around the clicked point.</summary>
    public enum PickingModeType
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
        Rectangle
    }

    /// <summary>Whether the scan field background is cleared before new tiles are taken.</summary>
    public enum ClearingModeType
    {
        ClearBackground,
        PreserveBackground
    }

    /// <summary>Tile block sizes a caller outside the GUI asks for.</summary>
    public enum TilingSize { Size1x1, Size3x3, Size5x5, Size10x10, Size25x25, Size50x50 }

    /// <summary>The PickingMode values the view model sets and tests.</summary>
    public static class ClickAndTeachSelectionMode
    {
        public const int None = (int)PickingModeType.Off;
        public const int TileWithRectangle = (int)PickingModeType.Rectangle;
    }

    /// <summary>Hands the centre pixel of the live view to the view, which keeps it visible.</summary>
    public delegate void UpdatePreviewPoint(System.Windows.Point point);

    /// <summary>
    /// The hidden-string getters the view model calls (dc.ee.name()). Their texts are hidden from a
    /// reader and are not recovered here: each returns string.Empty (status messages lose their
    /// labels; cX, the file path the calibration test picture is saved under, is empty too).
    /// </summary>
    internal sealed class dc
    {
        internal static readonly dc ee = new dc();

        internal string b() => string.Empty;
        internal string Cc() => string.Empty;
        internal string cs() => string.Empty;
        internal string cS() => string.Empty;
        internal string ct() => string.Empty;
        internal string cT() => string.Empty;
        internal string cu() => string.Empty;
        internal string cU() => string.Empty;
        internal string cv() => string.Empty;
        internal string cV() => string.Empty;
        internal string cw() => string.Empty;
        internal string cW() => string.Empty;
        internal string cx() => string.Empty;
        internal string cX() => string.Empty;
        internal string cy() => string.Empty;
        internal string cY() => string.Empty;
        internal string cz() => string.Empty;
        internal string cZ() => string.Empty;
        internal string Da() => string.Empty;
        internal string DA() => string.Empty;
        internal string Db() => string.Empty;
        internal string DB() => string.Empty;
        internal string Dc() => string.Empty;
        internal string DC() => string.Empty;
        internal string Dd() => string.Empty;
        internal string DD() => string.Empty;
    }

    /// <summary>
    /// The members the pieces of the view model share, and the handlers that connect job element views
    /// (IClickAndTeach*) with the view model.
    /// </summary>
    public partial class ClickAndTeachViewModel
    {
        /// <summary>Picking modes under the names ClickAndTeach uses; the values are PickingModeType's.</summary>
        internal enum TilePickingMode
        {
            a = PickingModeType.Size1x1,
            B = PickingModeType.Size3x3,
            b = PickingModeType.Size5x5,
            C = PickingModeType.Size10x10,
            c = PickingModeType.Size25x25,
            D = PickingModeType.Size50x50
        }

        /// <summary>Set when the automatic calibration ran through.</summary>
        internal bool _autoCalibrationSucceeded;

        /// <summary>The id of the workspace image asked for last; the rendered bytes answer it.</summary>
        private Guid _pendingWorkspaceImageId;

        /// <summary>The channels of the camera picture (1 grey, 3 colour, 4 with alpha).</summary>
        private int GetNumberOfChannels() => Camera.NumberOfChannels;

        /// <summary>The part of the scan field the calibration test pattern covers.</summary>
        private readonly double _testPatternFieldPortion = 0.8;

        /// <summary>
        /// Connects (add) or disconnects the click &amp; teach requests of a job element and of its
        /// settings view with this view model.
        /// </summary>
        private void ConnectClickAndTeachRequests((object sender, BaseJobElement jobElement, BaseBindableView ui) arg, bool add)
        {
            foreach (object part in new object[] { arg.jobElement, arg.ui })
            {
                if (part is IClickAndTeachSelectionRectangleCalculated selection)
                {
                    if (add) SelectionRectangleCalculated += selection.OnClickAndTeachSelectionRectangleCalculated;
                    else SelectionRectangleCalculated -= selection.OnClickAndTeachSelectionRectangleCalculated;
                }
                if (part is IClickAndTeachRenderWorkspaceToImage render)
                {
                    render.RenderWorkspaceToImage -= OnRenderWorkspaceToImage;
                    WorkspaceRendered -= render.OnClickAndTeachWorkspaceToImageRendered;
                    if (add)
                    {
                        render.RenderWorkspaceToImage += OnRenderWorkspaceToImage;
                        WorkspaceRendered += render.OnClickAndTeachWorkspaceToImageRendered;
                    }
                }
                if (part is IClickAndTeachCanStartSelectionMode start)
                {
                    start.StartSelectionMode -= OnStartSelectionMode;
                    if (add) start.StartSelectionMode += OnStartSelectionMode;
                }
                if (part is IClickAndTeachShowRegionOfInterestOnWorkspace show)
                {
                    show.ShowRegionOfInterestOnWorkspace -= OnShowRegionOfInterestOnWorkspace;
                    if (add) show.ShowRegionOfInterestOnWorkspace += OnShowRegionOfInterestOnWorkspace;
                }
            }
        }

        /// <summary>Shows a message in the status bar.</summary>
        private void ShowMessage(string message, StatusBarNotification.NotificationType notificationType)
        {
            _eventAggregator?.GetEvent<AddNotificationEvent>().Publish(new StatusBarNotification { Message = message, Type = notificationType });
        }

        private void JobElementUICreated((object Owner, BaseBindableView View) e) => AddGuiEvent((e.Owner, null, e.View));

        private void JobElementUIClosed((object Owner, BaseBindableView View) e) => RemoveGuiEvent((e.Owner, null, e.View));

        private void OnStartSelectionMode(object sender, ClickAndTeachSelectionModeArgument arg)
        {
            PickingMode = arg.NewMode == RectangleSelectionMode.Single ? ClickAndTeachSelectionMode.TileWithRectangle : ClickAndTeachSelectionMode.None;
        }

        private void OnShowRegionOfInterestOnWorkspace(object sender, ClickAndTeachShowWorkspaceRegionArgument arg)
        {
            _eventAggregator.GetEvent<ShowRegionOfInterests>().Publish((arg.Regions, true));
        }

        private void OnRenderWorkspaceToImage(object sender, ClickAndTeachRenderWorkspaceToImageArgument arg)
        {
            _pendingWorkspaceImageId = arg.ImageId;
            _eventAggregator.GetEvent<RenderAsBitmapEvent>().Publish((null, Math.Max(arg.ImageSize.Width, arg.ImageSize.Height)));
        }

        private void HandleByteArrayRendering(byte[] imageBytes)
        {
            _workspaceRendered?.Invoke(this, new ClickAndTeachWorkspaceRenderedArgument
            {
                Success = imageBytes != null && imageBytes.Length > 0,
                ImageId = _pendingWorkspaceImageId,
                ImageBytes = imageBytes
            });
        }
    }
}

namespace OBNELIN.Marker.ClickAndTeachPlugin
{
    /// <summary>The process transformation (offset, scale, rotation in degrees) that was applied.</summary>
    public class ProcessTransformationEventArgs : EventArgs
    {
        public (GlmSharp.dvec3 offset, GlmSharp.dvec3 scale, double rotation) ProcessTransformation { get; set; }
    }
}
