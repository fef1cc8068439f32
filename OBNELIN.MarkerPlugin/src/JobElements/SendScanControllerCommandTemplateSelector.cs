using System.Windows;

namespace OBNELIN.MarkerPlugin.JobElements;

/// <summary>
/// Returns the correct datatemplate based on the <see cref="BaseScanControllerCommandViewModel"/>
/// </summary>
public class SendScanControllerCommandTemplateSelector : System.Windows.Controls.DataTemplateSelector
{
	public DataTemplate SetTraceLabelTemplate { get; set; }

	/// <summary>
	/// Picks the label template for SetTraceLabelViewModel and falls back to the base selection for
	/// any other item.
	/// </summary>
	public override DataTemplate SelectTemplate(object item, DependencyObject container)
	{
		return item switch
		{
			SetTraceLabelViewModel => SetTraceLabelTemplate,
			_ => base.SelectTemplate(item, container)
		};
	}
}
