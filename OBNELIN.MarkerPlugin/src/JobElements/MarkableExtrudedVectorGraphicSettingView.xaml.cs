/*
 * Code-behind for the WPF settings view of an extruded vector graphic job element. It exposes
 * depth, processing order, slice count, start offset and two chamfers as properties for the XAML
 * to bind to, and gives IHelpView a fixed help key. Four of these values live in backing fields
 * and are written through the base class's SetProperty. The two chamfer properties are plain
 * auto-properties that skip it.
 */
using System.Windows;
using System.Windows.Controls;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Common.GUI;
using OBNELIN.Marker.JobElement;

namespace OBNELIN.MarkerPlugin.JobElements
{
    /// <summary>
    /// Interaction logic for MarkableExtrudedVectorGraphicSettingView.xaml
    /// </summary>
    public partial class MarkableExtrudedVectorGraphicSettingView : BaseSettingsView, IHelpView
    {
        #region IHelpView Implementation
        public string GetHelpID()
        {
            // Constant key, so every call returns the same value whatever the view's state.
            return "nameddest_Chapter_Extruded-vector-graphic";
        }
        #endregion

        private double _deltaZ;
        public double DeltaZ
        {
            get
            {
                return _deltaZ;
            }
            set
            {
                this.SetProperty(ref this._deltaZ, value);
            }
        }

        private ProcessingOrder _processingOrder;
        public ProcessingOrder ProcessingOrder
        {
            get
            {
                return _processingOrder;
            }

            set
            {
                SetProperty(ref _processingOrder, value);
            }
        }

        private int _sliceCount;
        public int SliceCount
        {
            get
            {
                return _sliceCount;
            }

            set
            {
                SetProperty(ref _sliceCount, value);
            }
        }

        private double _startOffset;
        public double StartOffset
        {
            get
            {
                return _startOffset;
            }

            set
            {
                SetProperty(ref _startOffset, value);
            }
        }
        /// <summary>
        /// These setters store the value directly, without SetProperty, so assigning a new Chamfer
        /// does not pass through the base class's handling the other properties use.
        /// </summary>
        public BaseMarkableExtrudedVectorGraphic.Chamfer TopChamfer { get; set; }
        public BaseMarkableExtrudedVectorGraphic.Chamfer BottomChamfer { get; set; }

        public MarkableExtrudedVectorGraphicSettingView()
        {
            // Loads the XAML-defined content; until set, the fields hold 0 for the numbers, the
            // enum's zero value for ProcessingOrder and null for both chamfers.
            InitializeComponent();
        }
    }
}
