/*
 * Settings panel for a circle's radius that serves as its own data context. Radius is nullable and
 * stored through the masked-property helpers keyed by this view's type.
 */
using System.Windows;
using OBNELIN.Marker.Common.GUI;

namespace OBNELIN.MarkerPlugin.JobElements
{
	/// <summary>
	/// Interaction logic for MarkableCircleSettingView.xaml
	/// </summary>
	public partial class MarkableCircleSettingView : BaseSettingsView, IHelpView
	{
		private double? _radius = null;

		public double? Radius
		{
			get => GetMaskedProperty(_radius, GetType());
			set => SetMaskedProperty(ref _radius, value, GetType());
		}

		public MarkableCircleSettingView()
		{
			DataContext = this;
			InitializeComponent();
		}

		public string GetHelpID() => "nameddest_Chapter_Basic-Marking-Objects";
    }
}
