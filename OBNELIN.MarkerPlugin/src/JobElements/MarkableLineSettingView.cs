/*
 * Settings view for a line that binds to its own properties. Length and Centered are nullable
 * values routed through the base class masked-property helpers.
 */
using System.Windows.Controls;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Common.GUI;

namespace OBNELIN.MarkerPlugin.JobElements
{
    public partial class MarkableLineSettingView : BaseSettingsView, IHelpView
    {
        /// <summary>
        /// Nullable, so a missing value is possible; MarkableLine then keeps its own field value.
        /// </summary>
        private double? _length;
        
        public double? Length { 
            get => GetMaskedProperty(_length, GetType(), nameof(Length));
            set => SetMaskedProperty(ref _length, value, GetType(), nameof(Length));
        }
        
        private bool? _centered;
        public bool? Centered { 
            get => GetMaskedProperty(_centered, GetType(), nameof(Centered));
            set => SetMaskedProperty(ref _centered, value, GetType(), nameof(Centered));
        }
        
        
        public MarkableLineSettingView()
        {
            // Makes the view its own binding source before the component tree is created.
            this.DataContext = this;
            this.InitializeComponent();
        }

        public string GetHelpID()
        {
            return "nameddest_Chapter_Basic-Marking-Objects";
        }
    }
}
