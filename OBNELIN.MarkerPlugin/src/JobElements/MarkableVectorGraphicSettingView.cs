/*
 * Holds a vector graphic element's import settings for its settings view, whose content is a
 * StackPanel that can host one extra control. Load copies an ImportSettings and the stored
 * defaults into plain properties that raise no change notifications, so it has to run before the
 * view is bound or shown. Of the values Load sets, only ScaleSize and OptimizationsExpanded come
 * from the defaults.
 */
using System.Windows.Controls;
using OBNELIN.Marker.Common.GUI;
using OBNELIN.Marker.VectorGraphicElement;

namespace OBNELIN.MarkerPlugin.JobElements
{
    /// <summary>
    /// Import settings of the vector graphic elements (file, scaling, flips, optimizations). An
    /// element with more settings of its own hosts them as ChildControl.
    /// </summary>
    public class MarkableVectorGraphicSettingView : BaseSettingsView
    {
        private Control _childControl;

        public MarkableVectorGraphicSettingView()
        {
            // ChildControl casts Content back to this panel, so Content must stay a StackPanel.
            Content = new StackPanel();
        }

        public Control ChildControl
        {
            get => _childControl;
            // The old control is removed first so the panel never holds two, and setting null only
            // removes it. Setting the same control again moves it to the end of the panel.
            set
            {
                var panel = (StackPanel)Content;
                if (_childControl != null) panel.Children.Remove(_childControl);
                _childControl = value;
                if (value != null) panel.Children.Add(value);
            }
        }

        public string Path { get; set; }
        /// <summary>
        /// File name without its folder or extension, e.g. a path ending in logo.svg gives logo; a
        /// null Path gives null.
        /// </summary>
        public string VectorGraphicName => System.IO.Path.GetFileNameWithoutExtension(Path);
        public bool IsEmpty { get; set; }
        public bool AutomaticReload { get; set; }
        public bool Scale { get; set; }
        public double ScaleSize { get; set; }
        public double UnitScale { get; set; } = 1;
        public double Unit { get; set; } = 1000;
        public bool Center { get; set; }
        public ZRefereceMode ZAlignment { get; set; }
        public double ZReference { get; set; }
        public bool FlipHorizontally { get; set; }
        public bool FlipVertically { get; set; }
        public bool FlipZ { get; set; }
        public bool OverwritePens { get; set; }
        public bool SinglePen { get; set; }
        public bool ImportHiddenElements { get; set; }
        public bool TextAsVectors { get; set; } = true;
        public bool SortVectors { get; set; }
        public bool ClosePaths { get; set; }
        public bool CloseGaps { get; set; }
        public bool ChangeOrientation { get; set; }
        public bool SetZCoordinatesToZero { get; set; }
        public bool RemoveDrills { get; set; }
        public bool RemoveDuplicates { get; set; }
        public bool RemoveStraightPoints { get; set; }
        public bool ReplaceStraightCurvesByLines { get; set; }
        public bool ReplaceArcsByCubicCurves { get; set; }
        public bool ConcatenateStraightLines { get; set; }
        public bool ConcatenateSimilarArcs { get; set; }
        public bool JoinLayers { get; set; }
        public bool GroupPathsByPen { get; set; }
        public bool JoinTouchingPaths { get; set; }
        public bool OptimizationsExpanded { get; set; }

        /// <summary>
        /// Fills the view from import settings and the stored defaults.
        /// </summary>
        public void Load(ImportSettings settings, PluginConfiguration.VectorGraphicDefaults defaults, double unit)
        {
            Path = settings.FilePath;
            // A path of only whitespace also counts as empty.
            IsEmpty = string.IsNullOrWhiteSpace(settings.FilePath);
            // A stored ScaleSize means scale-to-size is on; without one, the default size is shown
            // so that switching scaling on has a value ready.
            Scale = settings.ScaleSize.HasValue;
            ScaleSize = settings.ScaleSize ?? defaults.ScaleSize;
            Unit = unit;
            // With scaling on the factor is fixed at 1; otherwise it is the stored factor relative
            // to the given unit, e.g. UnitScale 1 with unit 1000 gives 0.001.
            UnitScale = Scale ? 1 : settings.UnitScale / unit;
            Center = settings.Center;
            ZAlignment = settings.ZAlignment;
            ZReference = settings.ZReference;
            FlipHorizontally = settings.FlipHorizontally;
            FlipVertically = settings.FlipVertically;
            FlipZ = settings.FlipZ;
            OverwritePens = settings.OverwritePens;
            SinglePen = settings.SinglePen;
            ImportHiddenElements = settings.ImportHiddenElements;
            TextAsVectors = settings.TextAsVectors;
            var o = settings.OptimizationSettings;
            // Sorting is shown as one flag, taken only from the sort's jump-length minimization.
            SortVectors = o.Sort.MinimizeJumpLength;
            ClosePaths = o.ClosePaths;
            CloseGaps = o.CloseGaps;
            ChangeOrientation = o.ChangeOrientation;
            SetZCoordinatesToZero = o.ForceZCoordinatesToZero;
            RemoveDrills = o.RemoveDrills;
            RemoveDuplicates = o.RemoveDuplicates;
            RemoveStraightPoints = o.RemoveStraightPoints;
            ReplaceStraightCurvesByLines = o.ReplaceStraightCurvesByLines;
            ReplaceArcsByCubicCurves = o.ReplaceArcsByCubicCurves;
            ConcatenateStraightLines = o.ConcatenateStraightLines;
            ConcatenateSimilarArcs = o.ConcatenateSimilarArcs;
            JoinLayers = o.JoinLayers;
            GroupPathsByPen = o.GroupPathsByPen;
            JoinTouchingPaths = o.JoinTouchingPaths;
            // Taken from the defaults, not from the element's settings.
            OptimizationsExpanded = defaults.OptimizationsExpanded;
        }
    }
}
