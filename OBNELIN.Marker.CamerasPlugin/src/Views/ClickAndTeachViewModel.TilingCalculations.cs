/*
 * Works out the click-and-teach tiling: how many rows and columns of camera fields cover an area,
 * how a mouse click in world coordinates is checked and passed on to single-tile or multi-tile
 * picking, and which scan controller drives the camera's scan head. The row and column count and
 * the click path both depend on the scan-controller lookup, and the click path uses the scan-field
 * range in world units. Picks are ignored while tiling runs, during calibration, or when the
 * camera is not connected or not calibrated.
 */
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using GlmSharp;
using Microsoft.WindowsAPICodePack.Dialogs;
using Newtonsoft.Json;
using Prism;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using OBNELIN.Marker.CamerasPlugin.Commands.CalibrateCamera;
using OBNELIN.Marker.CamerasPlugin.Views.ClickAndTeach;
using OBNELIN.Marker.CamerasPlugin.Views.FieldCalibration;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device;
using OBNELIN.Marker.Device.Camera;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Device.ScanHead;
using OBNELIN.Marker.GUI.Common;
using OBNELIN.Marker.GUI.Common.Controls.FileDialog;
using OBNELIN.Marker.GUI.Common.Events;
using OBNELIN.Marker.GUI.Common.Events.Enums;
using OBNELIN.Marker.GUI.Common.Events.ViewController;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Common.Interfaces;
using OBNELIN.Marker.GUI.Common.Properties;
using OBNELIN.Marker.GUI.Common.Services;
using OBNELIN.Marker.GUI.Common.Services.Settings;
using OBNELIN.Marker.GUI.Common.Utils;
using OBNELIN.Marker.GUI.Common.Views;
using OBNELIN.Marker.GUI.Common.Views.RegionNames;
using OBNELIN.Marker.GUI.Renderer2D.Events;
using OBNELIN.Marker.GUI.Renderer2D.Interfaces;
using OBNELIN.Marker.GUI.Renderer2D.Services;
using OBNELIN.Marker.GUI.StatusBar;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.Plugin.Renderer2D.Events.EventArgs;
using OBNELIN.Marker.Plugin.Renderer2D.Services;
using OBNELIN.Marker.Plugin.Toolbar;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Shared;
using SkiaSharp;
using slf4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;

using SkiaSharp.Views.WPF;
using Telerik.Windows.Controls;

namespace OBNELIN.Marker.CamerasPlugin.Views
{
    public partial class ClickAndTeachViewModel : BindableBase
    {
        #region Calculations



        /// <summary>
        /// Returns (0, 0) when no scan controller or camera is available, so callers get an empty
        /// grid rather than an exception. Otherwise scales the requested world size by the galvo
        /// transform, overlap factor and optional wavelength correction, widens it for rotation,
        /// and divides by one camera field to get odd row and column counts.
        /// </summary>
        private (int neededRows, int neededCols) CalcNeededRowAndColNum(double widthWrld, double heightWrld, bool isTileAll)
        {
            if (GetUsedScanController(_camera) == null || _camera == null)
            {
                return (0, 0);
            }

            dmat4 fieldAndProcessTrafo, processTrafo, fieldTrafo;
            GetFieldAndProcessTrafo(out processTrafo, out fieldTrafo, out fieldAndProcessTrafo);

            dvec2 galvoWldSize = new dvec2();
            double galvoWldRtt = 0;
            // Splits the combined field and process transform into its absolute scale and
            // rotation; the rotation is negated before use.
            Utils.GetScaleAbsRotation(fieldAndProcessTrafo, ref galvoWldSize, ref galvoWldRtt);
            double rottAngle = -galvoWldRtt;

            // With isTileAll the correction factor is 1, so only the transform scale and overlap
            // apply.
            double corrFctrX = isTileAll ? 1d : _camera.CorrectedWaveLengthScaleFactor.x;
            double corrFctrY = isTileAll ? 1d : _camera.CorrectedWaveLengthScaleFactor.y;

            double widthNeededWithOvl = widthWrld * galvoWldSize.x * _overlappingFactor * corrFctrX;
            double heightNeededWithOvl = heightWrld * galvoWldSize.y * _overlappingFactor * corrFctrY;
            double fieldWidthWorld = _camera.FieldWidthWorld;
            double fieldHeightWorld = _camera.FieldHeightWorld;

            // The needed size is widened by the factor (1 + |sin angle|), except when |sin| is
            // exactly 1, where no widening is added.
            double sinRotAngle = Math.Abs(Math.Sin(rottAngle));
            bool isRotation = sinRotAngle < 1;

            double widthExpanded = widthNeededWithOvl + (isRotation ? (widthNeededWithOvl * sinRotAngle) : 0);
            // Example: a needed height of 10 with |sin| 0.5 gives 15; with a field height of 4
            // that is ceil(3.75) = 4 rows.
            int neededRows = (int)Math.Ceiling((heightNeededWithOvl + (isRotation ? (heightNeededWithOvl * sinRotAngle) : 0)) / fieldHeightWorld);
            int neededCols = (int)Math.Ceiling((widthExpanded) / fieldWidthWorld);

            // Even counts are raised by one, so 4 becomes 5, which gives the grid a middle row and
            // column.
            int neededRowsUnpair = neededRows % 2 == 0 ? neededRows + 1 : neededRows;
            int neededColsUnpair = neededCols % 2 == 0 ? neededCols + 1 : neededCols;

            return (neededRowsUnpair, neededColsUnpair);
        }

        #endregion

        #region Tiling

        /// <summary>
        /// Drops clicks when there is no camera or scan head, when picking mode is 9 or
        /// deactivated, or while tiling is in progress.
        /// </summary>
        internal void OnMouseClicked(dvec3 pickedPointWrld)
        {
            if (_camera == null || _camera.ScanHead == null || PickingMode == 9
                || PickingMode == (int)Tiling.PickingMode.PickingDeactivated || _isTilingInProgress)
            {
                return;
            }

            // Gets the scan field's x and y ranges in world units; if this fails, the click is
            // dropped.
            if (!CalcCanvasOrScanFieldSizeInWrldAndPxl(false, false, out var xRangeWrld, out var yRangeWrld, out var sizeWrld, out var sizePxl))
            { return; }

            // Each range holds its minimum in x and its maximum in y, so a point outside either
            // range is excluded.
            bool isExcluded = pickedPointWrld.x < xRangeWrld.x || pickedPointWrld.x > xRangeWrld.y;
            isExcluded |= pickedPointWrld.y < yRangeWrld.x || pickedPointWrld.y > yRangeWrld.y;

            if (PickingMode == (int)Tiling.PickingMode.PickingDeactivated || !_camera.IsConnected
                || IsCalibrationInProgress || isExcluded || _camera == null || !_isPickingEnabled || !_camera.IsCalibrated)
            {
                return;
            }

            // The raw clicked point is stored before it is mapped into the scan field.
            Camera.LastPickedPointWorld = pickedPointWrld;
            pickedPointWrld = GetPointInScanfield(pickedPointWrld, false);

            // Every mode other than SingleTile goes to multi-tile picking.
            if (PickingMode == (int)Tiling.PickingMode.SingleTile)
            {
                PickSingleTile(pickedPointWrld);
            }
            else
            {
                PickSeveralTiles(pickedPointWrld);
            }
        }

        #region Calculation of canvas and scanfield size

        private void CreateCanvasIfNecessary(bool isCalibration)
        {
        }

        #endregion

        /// <summary>
        /// Searches every device that is a scan controller and returns the first one whose scan
        /// heads include the camera's head, compared with ==.
        /// </summary>
        private BaseScanController? GetUsedScanController(BasePluginCamera camera)
        {
            if (camera == null)
            {
                return null;
            }

            BaseScanHead sh = camera.ScanHead;
            foreach (var sc in _markerAPI.DeviceManager.Devices.Where(x => x is BaseScanController).Select(x => (BaseScanController)x).ToList())
            {
                foreach (var scanHead in sc.ScanHeads)
                {
                    if (scanHead == sh)
                    {
                        return sc;
                    }
                }
            }

            // When no controller owns the head, shows a configuration error that names the
            // camera's short label, then returns null.
            string title = GUIResources.ClickAndTeachConfigurationError;
            string text = $"{camera.PluginMetadata.ShortLabel}: \n{GUIResources.ClickAndTeachNoScanControllerFound}";

            ShowMessage(title, text);

            return null;
        }

        #endregion
    }
}
