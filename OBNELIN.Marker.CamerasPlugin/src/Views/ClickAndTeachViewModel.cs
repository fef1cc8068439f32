/*
 * Two property bags with no logic, one for click-and-teach settings and one for calibration
 * values. A new instance carries the initializers shown, and properties without one start at zero,
 * false or null.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Emgu.CV;
using Emgu.CV.Structure;
using Emgu.CV.CvEnum;
using SkiaSharp;

using OBNELIN.Marker.Common;
using OBNELIN.Marker.JobElement;
using GlmSharp;
using OBNELIN.MarkerPlugin;

using LDCdistortion = Emgu.CV.Mat;
using LDCmatrix = System.Drawing.PointF[][];
using Point2D = System.Windows.Point;
using Point3D = GlmSharp.dvec3;
using OBNELIN.Interfaces;
using OBNELIN.Marker.VectorGraphicElement;
using Newtonsoft.Json;
using System.Dynamic;
using System.Windows.Interop;
using System.Windows.Threading;
using SkiaSharp.Views.WPF;
using Point = System.Drawing.Point;
using Emgu.CV.Util;
using Telerik.Windows.Controls.JumpList;
using Rect = System.Windows.Rect;

using static OBNELIN.Marker.Common.VectorGraphicElementHelper;
using Microsoft.WindowsAPICodePack.Shell;
using Telerik.Windows.Charting;
using Telerik.Windows.Controls.Carousel;
using Telerik.Windows.Controls.Diagrams;
using OBNELIN.Shared.Extensions;
using OBNELIN.Shared.IO;
using OBNELIN.Shared.GUI.Events;
using OBNELIN.Marker.CamerasPlugin.Images;
using Newtonsoft.Json.Linq;
using OBNELIN.Shared;

namespace OBNELIN.Marker.CamerasPlugin.Views
{
    internal class ClickAndTeachSettings
    {
        #region Properties (24)

        public int ClearingMode { get; set; }
        public double JumpDelay { get; set; }
        public Double JumpSpeed { get; set; } = 10;

        public bool IsAutoZoom { get; set; } = false;
        public bool IsPreviewEndless { get; set; } = false;
        public bool AreTileOffsetsToRectify { get; set; }
        public bool IsDistortionToRectify {get;set;}
        public int LiveViewRotation {get;set;}
        public float FocalLengthX {get;set;}
        public float FocalLengthY {get;set;}
        public float CenterX {get;set;}
        public float CenterY {get;set;}

        /// <summary>
        /// K1, K2, K3, P1 and P2 share their names with the radial and tangential coefficients of
        /// the OpenCV lens distortion model and sit beside the focal length and centre values; all
        /// start at zero.
        /// </summary>
        public float K1 {get;set;}
        public float K2 {get;set;}
        public float K3 {get;set;}
        public float P1 {get;set;}
        public float P2 {get;set;}

        public double OverlappingFactor { get; set; } = 1.02;
        public double CrossHairsSize { get; set; } = 4;
        public Int32 CrossHairsThickness { get; set; } = 2;
        public Color CrossHairsColor { get; set; } = Colors.Red;
        /// <summary>
        /// Starts in the middle of the 0 to 100 range that the view's mouse-wheel handler keeps
        /// this value within.
        /// </summary>
        public int AlignmentLinePosition { get; set; } = 50;
        public double PreviewSpeed { get; set; } = -5;
        public string LastUsedBackgroundFile { get; set; } = "";

        #endregion Properties
    }
    internal class ClickAndTeachCalibrationData
    {
        #region Properties (5)

        /// <summary>
        /// Other defaults here are a 13000 by 10000 field, a zero CenterOffset and a
        /// WaveLengthScaleFactor of one on both axes.
        /// </summary>
        public double StandardMeasure { get; set; } = 12000;
        public double FieldWidthWorld { get; set; } = 13000;
        public double FieldHeightWorld { get; set; } = 10000;
        public dvec2 CenterOffset { get; set; } = new dvec2(0,0);
        public dvec2 WaveLengthScaleFactor { get; set; } = new dvec2(1, 1);


        #endregion Properties
    }

}
