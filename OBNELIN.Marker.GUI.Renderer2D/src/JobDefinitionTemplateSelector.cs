/*
 * Picks the WPF data template for each row of the job definition tree. The choice depends on the
 * view model's type and, for job elements, on the type of the wrapped element. The tests run in a
 * fixed order and the first match wins.
 */
using System.Windows;
using System.Windows.Controls;
using OBNELIN.Marker.GUI.Renderer2D.Views;
using OBNELIN.Marker.JobElement;

namespace OBNELIN.Marker.GUI.Renderer2D
{
	public class JobDefinitionTemplateSelector : DataTemplateSelector
	{
		public DataTemplate MarkableJobElementTemplate { get; set; }

		public DataTemplate PersistentVectorGraphicTemplate { get; set; }

		public DataTemplate MarkableVectorGraphicTemplate { get; set; }

		public DataTemplate AutomationJobElementTemplate { get; set; }

		public DataTemplate FlowJobElementTemplate { get; set; }

		public DataTemplate OtherJobElementTemplate { get; set; }

		public DataTemplate LayerTemplate { get; set; }

		public DataTemplate PathTemplate { get; set; }

		public DataTemplate MetafileCommandTemplate { get; set; }

		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			if (item is JobElementHolderViewModel jobElementHolderViewModel)
			{
				var jobElement = jobElementHolderViewModel.JobElementHolder.JobElement;
				// Vector graphics are tested before the broader job element kinds, so a vector
				// graphic always gets one of the two vector templates.
				if (jobElement is BaseMarkableVectorGraphic baseMarkableVectorGraphic)
				{
					// A vector graphic whose PersistVectorGraphic flag is set gets the persistent
					// template; otherwise it gets the markable one.
					return baseMarkableVectorGraphic.PersistVectorGraphic ? PersistentVectorGraphicTemplate : MarkableVectorGraphicTemplate;
				}

				if (jobElement is BaseMarkableJobElement)
				{
					return MarkableJobElementTemplate;
				}

				if (jobElement is BaseFlowJobElement)
				{
					return FlowJobElementTemplate;
				}

				if (jobElement is BaseAutomationJobElement)
				{
					return AutomationJobElementTemplate;
				}

				// Any job element that matches none of the kinds above gets this template.
				return OtherJobElementTemplate;
			}

			if (item is LayerViewModel)
			{
				return LayerTemplate;
			}

			if (item is PathViewModel)
			{
				return PathTemplate;
			}

			if (item is MetafileCommandViewModel)
			{
				return MetafileCommandTemplate;
			}

			// Items that are neither job elements, layers, paths nor metafile commands fall back
			// to the default selector, which gives no template.
			return base.SelectTemplate(item, container);
		}
	}
}
