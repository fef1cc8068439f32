/*
 * Computes scan-head field geometry for the click-and-teach view model. One method maps a field
 * rectangle to world corners using the inverse scale and rotation of two transforms. Another picks
 * the field size and offset for the camera's scan head, preferring a matching workspace
 * scan-controller entry over job or scan-head defaults. The last builds a fixed grid of marker
 * positions in field coordinates and maps it into world coordinates.
 */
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
            // Only scale and rotation are taken from each matrix; any translation is ignored, and
            // the rectangle is positioned only by the (mx, my) offset added at the end.
            Utils.GetScaleAbsRotation(fieldTrafoMat, out dvec2 scale0, out double rot0);
            Utils.GetScaleAbsRotation(processTrafoMat, out dvec2 scale1, out double rot1);
            dvec3 s0 = new dvec3(1 / scale0.x, 1 / scale0.y, 1);
            double r0 = rot0;
            dmat4 m0 = dmat4.Scale(s0);
            dmat4 r0m = dmat4.RotateZ(r0);
            // With column vectors the rightmost factor acts first, so a corner is rotated by rot0,
            // divided by scale0, rotated by rot1 and then divided by scale1.
            dmat4 mr0 = m0 * r0m;
            dvec3 s1 = new dvec3(1 / scale1.x, 1 / scale1.y, 1);
            double r1 = rot1;
            dmat4 m1 = dmat4.Scale(s1);
            dmat4 r1m = dmat4.RotateZ(r1);
            dmat4 mr1 = m1 * r1m * mr0;
            // Corners are built around the origin so that rotation and scaling pivot on the
            // rectangle's centre.
            double wh = width / 2d;
            double hh = height / 2d;
            dvec4 llV = new dvec4(-wh, -hh, 0, 1);
            dvec4 lrV = new dvec4(wh, -hh, 0, 1);
            dvec4 trV = new dvec4(wh, hh, 0, 1);
            dvec4 tlV = new dvec4(-wh, hh, 0, 1);
            var llVp = mr1 * llV;
            var lrVp = mr1 * lrV;
            var trVp = mr1 * trV;
            var tlVp = mr1 * tlV;
            // Example: both scales (2, 2), both rotations 0, width 100, height 50, centre (10,
            // 20): (-50, -25) is halved twice to (-12.5, -6.25), so ll is (-2.5, 13.75).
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
            // The job definition is consulted only when the view model runs inside the GUI;
            // otherwise the scan head's own field size is the default.
            JobDefinition jd = _isUsedByGUI ? _jobDefinitionService.ActiveJobDefinition : null;
            OBNELIN.Marker.Configuration.WorkspaceConfiguration workspaceConfig = GetWorkspaceConfiguration();
            offsetWrld = dvec3.Zero;
            sizeWrld = jd == null ? _camera.ScanHead.FieldSize : jd.Workspace;
            // Without a workspace configuration the offset stays zero and the default size is
            // kept.
            if (workspaceConfig != null)
            {
                BaseScanController scanController = GetUsedScanController(_camera);
                foreach (OBNELIN.Marker.Configuration.WorkspaceConfiguration.ScanControllerSettings item in workspaceConfig.ScanControllers)
                {
                    // The first entry whose name equals the scan controller's short label
                    // overrides both size and offset; if no scan controller is found, nothing
                    // matches and the defaults stay.
                    if (scanController != null && item.Name == scanController.PluginMetadata.ShortLabel)
                    {
                        sizeWrld = item.FieldSize;
                        offsetWrld = item.Offset;
                        break;
                    }
                }
            }
        }        

        private List<dvec3> CreateListOfDistTileMidpoints(dvec3 pointWrld, int rows, int cols)
        {
            GetFieldAndProcessTrafo(out dmat4 fieldTrafo, out dmat4 processTrafo, out dmat4 preTrafo);
            // The grid is mapped with the inverse of preTrafo, not of fieldTrafo or processTrafo.
            var fieldInv = preTrafo.Inverse;
            /*Vektor in Feldkoordinaten und zurück in Weltkoordinaten, Vektor der um einen Pixel verschoben ist, in Feldkoordinaten.
            Maker-Positionen im Feld berechen und wieder nach Weltkoordinaten ausrechnen. restriktion: nur im scanhead-feld, nicht auf der Probe.*/
            dvec3 pointSF = (preTrafo * new dvec4(pointWrld, 1.0)).xyz;
            dvec3 newWrld = (fieldInv * new dvec4(pointWrld, 1.0)).xyz;
            List<dvec3> makers = new List<dvec3>();
            // r and c step by 6 from -56 up to 52, giving 19 values each and 361 markers, added
            // row by row with c varying fastest.
            for (int r = -56; r <= 56; r += 6)
            {
                for (int c = -56; c <= 56; c += 6)
                {
                    // Grid indices are multiplied by 1000 to get field coordinates, e.g. r = -56,
                    // c = 52 gives (52000, -56000, 0) before mapping to world.
                    dvec3 makerInSf = new dvec3(c * 1000.0, r * 1000.0, 0.0);
                    dvec3 makerInWorld = (fieldInv * new dvec4(makerInSf, 1.0)).xyz;
                    makers.Add(makerInWorld);
                }
            }
            return makers;
        }        

    }
}
