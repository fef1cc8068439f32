using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Emgu.CV;
using GlmSharp;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.GUI.Common.Interactivity;
using OBNELIN.Marker.GUI.Common.JobItems;
using OBNELIN.Marker.GUI.Common.Properties;
using OBNELIN.Marker.GUI.Events;
using OBNELIN.Marker.GUI.Renderer2D.Views;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;
using SkiaSharp;

namespace OBNELIN.Marker.CamerasPlugin.Views
{
    public partial class ClickAndTeachViewModel : BindableBase
    {
        /// <summary>
        /// jumps, if needed, to the new point in scan field wrld and
        /// sets giving point.
        /// </summary>
        /// <param name="sc"></param>
        /// <param name="trafo"></param>
        /// <param name="wantedPointWrld"></param>
        /// <param name="setPointWrld"></param>
        private bool SetMirrorPositions(BaseScanController sc, dmat4 trafo, dvec3 wantedPointWrld, out dvec3 setPointWrld)
        {
            _lastWantedPointWrld = wantedPointWrld;
            setPointWrld = dvec3.Zero;
            if (sc == null)
            {
                ShowMessage(GUIResources.ClickAndTeachConfigurationError, GUIResources.ClickAndTeachNoScanControllerFound);
                // Without a scan controller, setPointWrld stays zero.
                return false;
            }
            // A running execution is aborted and given 500 ms before the jump is sent.
            if (sc.IsExecutionInProgress())
            {
                sc.AbortExecution(true);
                System.Threading.Thread.Sleep(500);
            }
            // The field check and the jump use the wavelength-scaled point, while
            // _lastWantedPointWrld keeps the unscaled one.
            wantedPointWrld.x *= _camera.CorrectedWaveLengthScaleFactor.x;
            wantedPointWrld.y *= _camera.CorrectedWaveLengthScaleFactor.y;
            // A NaN z stands for no height given and takes _zCoordinate instead.
            wantedPointWrld.z = double.IsNaN(wantedPointWrld.z) ? _zCoordinate : wantedPointWrld.z;
            bool isInside = CheckOnInsideOfField(wantedPointWrld, sc.FieldSize, trafo, out setPointWrld);
            // The camera gets the reachable point: the scaled wanted point when inside, the
            // clamped one when outside.
            _camera.ScanHeadPosition = setPointWrld;
            // In the emulator no jump is sent, but the delay and the return value are the same.
            if (!_camera.IsEmulator)
            {
                if (isInside)
                {
                    sc.GoToXYZ(wantedPointWrld, _jumpSpeed, false);
                }
                else
                {
                    _logger.Debug("SetMirrorPositions(): wantedPointWrld: " + wantedPointWrld);
                    _logger.Debug("SetMirrorPositions():    setPointWrld: " + setPointWrld);
                    sc.GoToXYZ(setPointWrld, _jumpSpeed, false);
                }
            }
            // This delay runs after every call, also in the emulator.
            System.Threading.Thread.Sleep((int)JumpDelay);
            // false means the point was clamped, and setPointWrld then holds where the mirrors
            // went.
            return isInside;
        }

        /// <summary>
        /// checks if point pntWrld is inside of the cuboid defined by fieldSize, which transformed by
        /// a give trafo and returns set point newPntWrld and a boolean as result.
        /// </summary>
        /// <param name="pntWrld"></param>
        /// <param name="fieldSizeWrld"></param>
        /// <param name="trafo"></param>
        /// <param name="newPntWrld"></param>
        /// <returns></returns>
        private bool CheckOnInsideOfField(dvec3 pntWrld, dvec3 fieldSizeWrld, dmat4 trafo, out dvec3 newPntWrld)
        {
            newPntWrld = pntWrld;
            var inv = trafo.Inverse;
            dvec4 pntSF = trafo * new dvec4(pntWrld, 1.0);
            double xmi = -fieldSizeWrld.x / 2d, xma = fieldSizeWrld.x / 2d;
            double ymi = -fieldSizeWrld.y / 2d, yma = fieldSizeWrld.y / 2d;
            double zmi = -fieldSizeWrld.z / 2d, zma = fieldSizeWrld.z / 2d;
            double x = Math.Max(pntSF.x, xmi);
            double y = Math.Max(pntSF.y, ymi);
            double z = Math.Max(pntSF.z, zmi);
            // A point exactly on a border counts as inside and is not moved.
            bool isOutside = pntSF.x < xmi || pntSF.x > xma || pntSF.y < ymi || pntSF.y > yma || pntSF.z < zmi || pntSF.z > zma;
            if (isOutside)
            {
                // A point outside the field is clamped back in. x and y stop 25 units short of
                // each border, and z stops at the border itself. Example: a field 100000 wide
                // (±50000) with field x 60000 gives 49975. Min runs before Max, so in a field
                // under 50 wide the lower bound wins.
                x = Math.Min(x, xma - 25d);
                y = Math.Min(y, yma - 25d);
                z = Math.Min(z, zma);
                x = Math.Max(x, xmi + 25d);
                y = Math.Max(y, ymi + 25d);
                z = Math.Max(z, zmi);
                dvec4 pntModified = new dvec4(x, y, z, 1d);
                pntModified = inv * pntModified;
                newPntWrld = pntModified.xyz;
            }
            return !isOutside;
        }

        /// <summary>
        /// transforms a given rectangle, which denotes a mirror field a given transformation
        /// matrices.
        /// </summary>
        /// <param name="mx"></param>
        /// <param name="my"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="fieldTrafoMat"></param>
        /// <param name="processTrafoMat"></param>
        /// <returns></returns>
        private (dvec2, dvec2, dvec2, dvec2) TransformRectangle(double mx, double my, double width, double height,
            dmat4 fieldTrafoMat, dmat4 processTrafoMat)
        {
            Utils.GetScaleAbsRotation(fieldTrafoMat, out dvec2 scale0, out double rot0);
            Utils.GetScaleAbsRotation(processTrafoMat, out dvec2 scale1, out double rot1);
            // A zero scale component gives infinite coordinates here.
            dvec3 s0 = new dvec3(1 / scale0.x, 1 / scale0.y, 1);
            double r0 = rot0;
            dmat4 m0 = dmat4.Scale(s0);
            dmat4 r0m = dmat4.RotateZ(r0);
            dmat4 mr0 = m0 * r0m;
            dvec3 s1 = new dvec3(1 / scale1.x, 1 / scale1.y, 1);
            double r1 = rot1;
            dmat4 m1 = dmat4.Scale(s1);
            dmat4 r1m = dmat4.RotateZ(r1);
            // Matrices act right to left, so each vertex gets R0, then S0, then R1, then S1. In
            // each matrix the scale is divided out and the rotation is applied as returned.
            dmat4 mr1 = m1 * r1m * mr0;
            double wh = width / 2d;
            double hh = height / 2d;
            // Corners are built around the origin so that rotation and scaling act about the
            // rectangle centre. mx and my are added only afterwards.
            dvec4 llV = new dvec4(-wh, -hh, 0, 1);
            dvec4 lrV = new dvec4(wh, -hh, 0, 1);
            dvec4 trV = new dvec4(wh, hh, 0, 1);
            dvec4 tlV = new dvec4(-wh, hh, 0, 1);
            var llVp = mr1 * llV;
            var lrVp = mr1 * lrV;
            var trVp = mr1 * trV;
            var tlVp = mr1 * tlV;
            dvec2 ll = new dvec2(mx + llVp.x, my + llVp.y);
            dvec2 lr = new dvec2(mx + lrVp.x, my + lrVp.y);
            dvec2 tr = new dvec2(mx + trVp.x, my + trVp.y);
            dvec2 tl = new dvec2(mx + tlVp.x, my + tlVp.y);
            return (ll, lr, tr, tl);
        }

        /// <summary>
        /// calculates size and offset in world coordinates of scan head
        /// </summary>
        /// <param name="sizeWrld"></param>
        /// <param name="offsetWrld"></param>
        private void GetScanHeadFieldsizeAndOffsetWrld(out dvec3 sizeWrld, out dvec3 offsetWrld)
        {
            JobDefinition jd = _isUsedByGUI ? _jobDefinitionService.ActiveJobDefinition : null;
            OBNELIN.Marker.Configuration.WorkspaceConfiguration workspaceConfig = GetWorkspaceConfiguration();
            offsetWrld = dvec3.Zero;
            // A workspace configuration entry whose name equals the scan controller's short label
            // overrides both size and offset. Without such an entry the offset is zero and the
            // size comes from the active job, or from the scan head when no job is available.
            sizeWrld = jd == null ? _camera.ScanHead.FieldSize : jd.Workspace;
            if (workspaceConfig != null)
            {
                BaseScanController scanController = GetUsedScanController(_camera);
                foreach (OBNELIN.Marker.Configuration.WorkspaceConfiguration.ScanControllerSettings item in workspaceConfig.ScanControllers)
                {
                    if (item.Name == scanController.PluginMetadata.ShortLabel)
                    {
                        sizeWrld = item.FieldSize;
                        offsetWrld = item.Offset;
                        // The first matching entry wins.
                        break;
                    }
                }
            }
        }        

        private Mat CheckOnMaxPixelSizeAndTransformScanFieldImage()
        {
            if (CheckOnMaxPixelSize())
            {
                return _camera.TransformScanFieldImage();
            }
            return null;
        }

        private bool CheckOnMaxPixelSize()
        {
            dvec2 scanFieldPix = _camera.GetScanFieldSizePixel();
            // Either edge over the limit is enough. The image is then not transformed and the
            // caller gets null.
            if (scanFieldPix.x > _maxPixelSize || scanFieldPix.y > _maxPixelSize)
            {
                ShowResolutionWarningDialog(_maxPixelSize);
                return false;
            }
            return true;
        }

        /// <summary>
        /// displays a warning dialog and calculates a suitable downscale factor.
        /// </summary>
        /// <param name="maxPixelSize"></param>
        private void ShowResolutionWarningDialog(int maxPixelSize)
        {
            dvec2 scanFieldPix = _camera.GetScanFieldSizePixel();
            int maxEdge = (int)Math.Max(scanFieldPix.x, scanFieldPix.y);
            double maxFactor = maxEdge / (double)_camera.DownscaleFactor;
            // maxFactor is the edge length at downscale factor 1, so this is the factor, in
            // percent, that brings the longest edge down to maxPixelSize. Example: edge 20000 at
            // factor 0.5 gives 40000, and limit 16000 gives 40, offered as 0.4. The int cast
            // rounds down, which keeps the result at or under the limit.
            int maxDownscaleFactor = (int)((maxPixelSize / maxFactor) * 100.0);
            string content = string.Format(GUIResources.ClickAndTeachImageSizeWarningText, maxEdge, maxPixelSize, maxDownscaleFactor);
            DialogParameters param = new DialogParameters
            {
                { "InternalTitle", GUIResources.ClickAndTeachImageSizeWarningTitle },
                { "Content", content },
                { "ConfirmationType", ConfirmationType.YesNoOption } // To use Yes/No dialog
            };

            _dialogService.ShowDialog("GeneralDialog", param, x =>
            {
                // Index 0 is the first button, the Yes option.
                x.Parameters.TryGetValue("SelectedActionIndex", out int index);
                if (index == 0)
                {
                    _camera.DownscaleFactor = maxDownscaleFactor / 100.0;
                    _camera.IsDirty = true;
                }
            });
        }

        /// <summary>
        /// Sets scan field images as a background to the js renderer. A list of tuples of three consist of
        /// adress of the pixel data (image data), a tuple of an optional world coordinate of the picked
        /// position and two doubles containing cross hair size and cross hair thickness.
        /// </summary>
        internal void SetCanvasBackground(dvec2? crossPosWrld = null)
        {
            // The list follows the sequence order, so the current camera is always last.
            AddCurrentCameraToSequence();
            List<((string, int, int, int, IntPtr), (dvec3?, double, double, SKColor))> ptrList = CreateIntPtrList();
            _eventAggregator.GetEvent<SetWorkspaceBackgroundMapEvent>().Publish(ptrList);
        }

        /// <summary>
        /// Adds current camera to sequence as last element. If there is already
        /// this camera is sequence it is removed from former position and put to the end
        /// of the sequence.
        /// </summary>
        private void AddCurrentCameraToSequence()
        {
            if (_camera == null) return;
            // Removing first keeps each camera in the sequence only once.
            if (_sequenceOfUsedCameras.Contains(_camera))
            {
                _sequenceOfUsedCameras.Remove(_camera);
            }
            _sequenceOfUsedCameras.Add(_camera);
        }

        private List<((string, int, int, int, IntPtr), (dvec3?, double, double, SKColor))> CreateIntPtrList()
        {
            List<((string, int, int, int, IntPtr), (dvec3?, double, double, SKColor))> ptrList =
                new List<((string, int, int, int, IntPtr), (dvec3?, double, double, SKColor))>();
            foreach (BasePluginCamera camera in _sequenceOfUsedCameras)
            {
                // Cameras that are disconnected, have no scan controller or have no transformed
                // image are left out without notice.
                if (!camera.IsConnected) continue; 
                BaseScanController scanController = GetUsedScanController(camera);
                if (scanController == null) continue;
                string compLab = scanController.PluginMetadata.ShortLabel;                
                if (camera.TransformedScanFieldImage != null)
                {
                    int width = camera.TransformedScanFieldImage.Width;
                    int height = camera.TransformedScanFieldImage.Height;
                    int numChannels = camera.TransformedScanFieldImage.NumberOfChannels;
                    // This is a raw pointer into camera-owned image data. The image must stay
                    // alive and unchanged while the receiver reads it.
                    IntPtr ptr = camera.TransformedScanFieldImage.DataPointer;
                    dvec3? pos = AreCrossHairsChecked ? camera.LastPickedPointWorld : (dvec3?)null;
                    // Half the configured size, times 1000. Example: size 2 gives 1000.
                    double crossHairsSize = CrossHairsSize * 1000.0 / 2.0;
                    // The thickness is given in pixels and converted to world units.
                    double crossHairsThickness = camera.PixelWidthWorld * CrossHairsThickness;
                    // The colour is fully opaque; the alpha of CrossHairsColor is not used.
                    SKColor color = new SKColor(CrossHairsColor.R, CrossHairsColor.G, CrossHairsColor.B);
                    ptrList.Add(((compLab, width, height, numChannels, ptr), (pos, crossHairsSize, crossHairsThickness, color)));
                }
            }
            return ptrList;
        }

        private void PickSeveralTiles(dvec3 pointWrld)
        {
            // Modifier keys are read only under the GUI. API runs behave as if none is pressed.
            bool isLeftShiftDown = _isUsedByGUI ? Keyboard.IsKeyDown(Key.LeftShift) : false;
            bool isLeftCtrlDown = _isUsedByGUI ? Keyboard.IsKeyDown(Key.LeftCtrl) : false;
            bool isLeftAltDown = _isUsedByGUI ? Keyboard.IsKeyDown(Key.LeftAlt) : false;
            object[] parameters = null;
            List<dvec3> makers;
            switch (PickingMode)
            {
                case 2:
                    makers = CreateListOfTileMidpoints(pointWrld, true, 3, 3, true);
                    parameters = new object[] { this, pointWrld, makers, false, isLeftShiftDown, isLeftCtrlDown, isLeftAltDown };
                    break;
                case 3:
                    makers = CreateListOfTileMidpoints(pointWrld, true, 5, 5, true);
                    parameters = new object[] { this, pointWrld, makers, false, false, isLeftShiftDown, isLeftCtrlDown, isLeftAltDown };
                    break;
                case 4:
                case 5:
                case 6:
                    int cols;
                    int rows;
                    if (PickingMode == 4)
                    {
                        // Enough tiles to cover 10000 in each direction, rounded up. Example:
                        // field width 3000 gives 4 columns, which the grid builder widens to five.
                        cols = (int)Math.Ceiling(10000d / _camera.FieldWidthWorld);
                        rows = (int)Math.Ceiling(10000d / _camera.FieldHeightWorld);
                    }
                    else if (PickingMode == 5)
                    {
                        cols = (int)Math.Ceiling(25000d / _camera.FieldWidthWorld);
                        rows = (int)Math.Ceiling(25000d / _camera.FieldHeightWorld);
                    }
                    else
                    {
                        cols = (int)Math.Ceiling(50000d / _camera.FieldWidthWorld);
                        rows = (int)Math.Ceiling(50000d / _camera.FieldHeightWorld);
                    }
                    makers = CreateListOfTileMidpoints(pointWrld, true, rows, cols, true);
                    parameters = new object[] { this, pointWrld, makers, false, isLeftShiftDown, isLeftCtrlDown, isLeftAltDown };
                    break;
                case 7:
                    makers = CreateListOfSelectionTileMidpoints();
                    parameters = new object[] { this, pointWrld, makers, true, isLeftShiftDown, isLeftCtrlDown, isLeftAltDown };
                    break;
                case 8:
                    makers = CreateListOfContourTileMidpoints();
                    parameters = new object[] { this, pointWrld, makers, true, isLeftShiftDown, isLeftCtrlDown, isLeftAltDown };
                    break;
            }
            // Under the GUI, picking runs on its own thread; otherwise it runs synchronously on
            // the caller's thread.
            if (_isUsedByGUI)
            {
                StartPickingThread(parameters);
            }
            else
            {
                PickingThread(parameters);
            }
        }

        private List<dvec3> CreateListOfDistTileMidpoints(dvec3 pointWrld, int rows, int cols)
        {
            GetFieldAndProcessTrafo(out dmat4 fieldTrafo, out dmat4 processTrafo, out dmat4 preTrafo);
            var fieldInv = preTrafo.Inverse;
            /*Vektor in Feldkoordinaten und zurück in Weltkoordinaten, Vektor der um einen Pixel verschoben ist, in Feldkoordinaten.
            Maker-Positionen im Feld berechen und wieder nach Weltkoordinaten ausrechnen. restriktion: nur im scanhead-feld, nicht auf der Probe.*/
            dvec3 pointSF = (preTrafo * new dvec4(pointWrld, 1.0)).xyz;
            dvec3 newWrld = (fieldInv * new dvec4(pointWrld, 1.0)).xyz;
            List<dvec3> makers = new List<dvec3>();
            // A fixed grid in field coordinates, stepping 6 from -56 to 52 (56 itself is not
            // reached), 19 by 19 points, scaled by 1000.
            for (int r = -56; r <= 56; r += 6)
            {
                for (int c = -56; c <= 56; c += 6)
                {
                    dvec3 makerInSf = new dvec3(c * 1000.0, r * 1000.0, 0.0);
                    dvec3 makerInWorld = (fieldInv * new dvec4(makerInSf, 1.0)).xyz;
                    makers.Add(makerInWorld);
                }
            }
            return makers;
        }        

        private List<dvec3> CreateListOfTileMidpoints(dvec3 pointInSfWrld, bool useZCoordinate, int rows, int cols, bool isToTransform = true)
        {
            GetFieldAndProcessTrafo(out dmat4 fieldTrafo, out dmat4 processTrafo, out dmat4 preTrafo);
            // get scan field trafo to transform to world coordinates            
            var fieldInv = isToTransform ? preTrafo.Inverse : dmat4.Identity;
            dvec3 pointSF = (preTrafo * new dvec4(pointInSfWrld, 1.0)).xyz;
            dvec3 newWrld = (fieldInv * new dvec4(pointInSfWrld, 1.0)).xyz;
            List<dvec3> makers = new List<dvec3>();
            var pointInSf = pointSF;            
            double newX = pointInSf.x;
            double newY = pointInSf.y;
            // The tile step is the camera field divided by the wavelength factor and by
            // _overlappingFactor. A factor above 1 makes neighbouring tiles overlap. Example:
            // width 4000 with factors 1 and 1.25 gives 3200.
            double xoffs = _camera.FieldWidthWorld / _camera.CorrectedWaveLengthScaleFactor.x / _overlappingFactor;
            double yoffs = _camera.FieldHeightWorld / _camera.CorrectedWaveLengthScaleFactor.y / _overlappingFactor;
            // Integer halving keeps the grid symmetric around the point. An odd count gives that
            // many tiles and an even count gives one more: 4 gives -2..2, five tiles.
            for (int r = -(rows / 2); r <= rows / 2; r++)
            {
                for (int c = -(cols / 2); c <= cols / 2; c++)
                {
                    double curNewX = newX + c * xoffs;
                    double curNewY = newY + r * yoffs;
                    dvec3 makerInSf = new dvec3(curNewX, curNewY, 0.0);
                    // Tiles outside the intersected field are dropped, so the list may be shorter
                    // than rows × cols, or empty.
                    if (CheckOnInsideIntersectedField(makerInSf))
                    {
                        var makerInWorld = (fieldInv * new dvec4(makerInSf, 1.0)).xyz;
                        // z is _zCoordinate, or with useZCoordinate false, the z of the picked
                        // point in field coordinates.
                        makerInWorld.z = useZCoordinate ? _zCoordinate : pointInSf.z;
                        makers.Add(makerInWorld);
                    }
                }
            }
            return makers;
        }

        private bool CheckOnInsideIntersectedField(dvec3 pointInSfWrld)
        {
            OBNELIN.Marker.Configuration.WorkspaceConfiguration workspaceConfig = GetWorkspaceConfiguration();
            CalcUnifiedAndIntersectedCuboidsWrld(workspaceConfig, out Cuboid unifiedCuboidWrld,
                out Cuboid intersectedCuboidWrld, out Cuboid scanFieldRotatedCuboidWrld, out Cuboid intersectedScanFieldRotatedCuboidWrld);
            double xscale = _camera.FieldWidthWorld / _camera.CorrectedWaveLengthScaleFactor.x / _overlappingFactor;
            double yscale = _camera.FieldHeightWorld / _camera.CorrectedWaveLengthScaleFactor.y / _overlappingFactor;
            // The box size matches the step in CreateListOfTileMidpoints, so each test box is one
            // tile.
            dvec3 size = new dvec3(xscale, yscale, 0);
            Cuboid scanfieldRotatedCuboidPx = new Cuboid(GetPointInScanfield(pointInSfWrld, true), size);
            var result = intersectedScanFieldRotatedCuboidWrld.IsAnyCornerInCuboid(scanfieldRotatedCuboidPx);
            return result;
        }

        private List<dvec3> CreateListOfSelectionTileMidpoints()
        {
            var result = new List<dvec3>();
            // Under the API, selection-based lists are always empty.
            if (_isUsedByAPI) return result;
            GetFieldAndProcessTrafo(out dmat4 fieldTrafo, out dmat4 _, out dmat4 preTrafo);
            dmat4 invTra = preTrafo.Inverse;
            List<BaseSelectedJobItem> selectedItems = _jobDefinitionService.SelectedItems.OfType<BaseSelectedJobItem>().ToList();
            dmat4 transOff = dmat4.Translate(-GetScanHeadOffsetWrld());
            dvec3 halfPictureWrld = (invTra * new dvec4(_camera.CenterOffsetWorld, 0, 1)).xyz; // halber Bildschirm!
            foreach (var item in selectedItems)
            {
                List<dvec3> tempListToExtend = new List<dvec3>();
                Cuboid bb = item.JobElementHolder.GetBoundingBox(true);
                Cuboid intBoxWrld = new Cuboid(bb);
                intBoxWrld.Transform(invTra);
                (int rows, int cols) = CalcNeededRowAndColNum(intBoxWrld.SizeX, intBoxWrld.SizeY, false);
                // Items whose box needs no rows or columns add no tiles.
                if (rows == 0 || cols == 0) continue;
                // The grid is centred on the bounding box centre, shifted by half a picture, with
                // the scan head offset removed.
                dvec3 pickedNewPointSf = (transOff * new dvec4(bb.Center + halfPictureWrld, 1.0)).xyz;
                tempListToExtend.AddRange(CreateListOfTileMidpoints(pickedNewPointSf, false, rows, cols));
                List<dvec3> filteredPointsWrld = FilterDestPointList(bb, preTrafo, tempListToExtend);
                result.AddRange(filteredPointsWrld);
            }
            return result;
        }

        private List<dvec3> FilterDestPointList(Cuboid boundingBox, dmat4 trafo, List<dvec3> destPointList)
        {
            return destPointList;
        }

        private List<dvec3> CreateListOfContourTileMidpoints()
        {
            var result = new List<dvec3>();
            if (_isUsedByAPI) return result;
            List<BaseSelectedJobItem> selectedItems = _jobDefinitionService.SelectedItems.OfType<BaseSelectedJobItem>().ToList();
            var jobItemHolderViewModels = _jobItemHolderService.JobItemHolderMap.Values.Where(x => x.IsSelected);
            List<JobElementHolderViewModel> jobItemViewList  = jobItemHolderViewModels.OfType<JobElementHolderViewModel>().ToList();
            List<LayerViewModel> layerViewList = jobItemHolderViewModels.OfType<LayerViewModel>().ToList();
            List<PathViewModel> pathViewList = jobItemHolderViewModels.OfType<PathViewModel>().ToList();
            var paths = GetPathsFromSelection();
            double angle;
            dvec3 prevPoint;
            List<dvec3> points = new List<dvec3>();
            dmat4 trafo = dmat4.Translate(-GetScanHeadOffsetWrld());
            foreach ((VectorGraphicPath path, JobElementHolder holder) in paths)
            {
                dmat4 m = holder.MarkableConfiguration.ModelMatrix;
                PolyLineMetafileCommand firstPolyLine = null;
                foreach (var command in path.Commands)
                {
                    PolyLineMetafileCommand polyLine = command.CreatePolyline(500, 100);
                    // All commands of a path are appended into the first command's polyline, which
                    // is modified in place.
                    if (firstPolyLine == null)
                    {
                        firstPolyLine = polyLine;
                    }
                    else
                    {
                        firstPolyLine.AddPoints(polyLine.Points);
                    }
                }                
                // The model matrix is applied first, then the scan head offset is removed.
                ApplyTransformation(firstPolyLine, trafo * m);
                AddPoints(firstPolyLine);
                points.Clear();
                // The segment start goes before the points, so the walk begins there and it is
                // always the first tile point.
                points.Add(firstPolyLine.SegmentEndPointPair.Item1);
                points.AddRange(firstPolyLine.Points);
                prevPoint = points[0];
                // The stored direction starts at 0, so a first segment not pointing along +x
                // already counts as a turn.
                angle = 0;
                result.Add(prevPoint);
                for (int i = 1; i < points.Count; i++)
                {
                    dvec3 curPoint = points[i] - prevPoint;
                    double dist = curPoint.Length;
                    double actAngle = Math.Atan2(curPoint.y, curPoint.x);
                    double tolAngle = actAngle - angle;
                    // A tile point is emitted when the path runs farther than one camera field
                    // height from the last tile point, or turns more than 30 degrees from the
                    // direction stored there. The point before the current one is taken, so tile
                    // points lie on the path. Example: points every 1000 with field height 2500,
                    // starting at 0: the point at 3000 triggers and 2000 is added.
                    if (dist > _camera.FieldHeightWorld || Math.Abs(tolAngle) > Utils.ToRad(30))
                    {
                        result.Add(points[i - 1]);
                        prevPoint = points[i - 1];
                        angle = actAngle;
                    }
                }
            }
            return result;
        }
    }
}
